/*
 * Rule that is met when event A appears anywhere in the log.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StoryEvaluationSystem {
    [CreateAssetMenu(menuName = "StoryEvaluatonSystem/EvaluationRule_A_has_happened")]
    public class EvaluationRule_A_has_happened : EvaluationRule
    {
        public StoryEvent eventType_A;
     
        /// <summary>
        /// It never returns null, so it always counts toward its achievement. An empty log gives
        /// false.
        /// </summary>
        public override bool? CheckCompliance(List<LogEntry> log)
        {
            foreach (LogEntry entry in log)
            {
                if(entry.eventType == eventType_A) {
                    return true;
                }
            }
            return false;
        }
    }
}
