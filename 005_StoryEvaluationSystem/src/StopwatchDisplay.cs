/*
 * Writes the elapsed time of the scene's Stopwatch once, at start, as minutes and seconds. Without
 * a Stopwatch it shows zero.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StoryEvaluationSystem {
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class StopwatchDisplay : MonoBehaviour
    {
        void Start()
        {
            ChangeText(GetElapsedTime());
        }

        float GetElapsedTime()
        {
            Stopwatch watch = FindObjectOfType<Stopwatch>();
            if (watch != null)
            {
                return watch.ElapsedTime;
            }

            return 0f;
        }

        void ChangeText(float elapsedTime)
        {
            // Both parts are truncated, so 125.7 seconds gives 2min 5sec.
            int minutes = (int)(elapsedTime / 60f);
            int seconds = (int)(elapsedTime % 60f);

            GetComponent<TextMeshProUGUI>().text = string.Format(
                "{0}min {1}sec",
                minutes,
                seconds);
        }
    }
}
