/*
 * Rule that is met when the first B in the log comes after an A.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StoryEvaluationSystem {
    [CreateAssetMenu(menuName = "StoryEvaluatonSystem/EvaluationRule_A_before_B")]
    public class EvaluationRule_A_before_B : EvaluationRule
    {

        [SerializeField]
        [Header("If there is a B, there must be an A before that.")]
        StoryEvent eventType_A;

        [SerializeField]
        StoryEvent eventType_B;
     
        /// <summary>
        /// Stops at the first B. It returns true if an A came earlier, false if none did, and null
        /// when the log has no B. Any later B entries are never checked.
        /// </summary>
        public override bool? CheckCompliance(List<LogEntry> log)
        {
            bool observedA = false;
            foreach (LogEntry entry in log)
            {
                if(entry.eventType == eventType_A) {
                    observedA = true;
                }
                if(entry.eventType == eventType_B) {
                    return observedA;
                }
            }
            return null;
        }
    }
}
