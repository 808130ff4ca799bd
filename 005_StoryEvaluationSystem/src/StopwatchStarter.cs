/*
 * Restarts the scene's Stopwatch at start when invokeAtStart is set, or whenever StartStopwatch is
 * called. It does nothing if no Stopwatch exists.
 */
using UnityEngine;

namespace StoryEvaluationSystem {
    public class StopwatchStarter : MonoBehaviour
    {
        [SerializeField] bool invokeAtStart = true;

        void Start()
        {
            if (invokeAtStart)
            {
                StartStopwatch();
            }
        }

        public void StartStopwatch()
        {
            FindObjectOfType<Stopwatch>()?.StartStopwatch();
        }
    }
}
