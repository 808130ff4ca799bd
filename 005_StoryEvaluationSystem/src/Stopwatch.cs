/*
 * Measures the seconds since StartStopwatch was last called, using Unity's scaled Time.time.
 * Before any start, startTime is zero.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StoryEvaluationSystem {
    public class Stopwatch : MonoBehaviour
    {
        float startTime;

        public float ElapsedTime
        {
            get { return Time.time - startTime; }
        }

        public void StartStopwatch()
        {
            startTime = Time.time;
        }
    }
}
