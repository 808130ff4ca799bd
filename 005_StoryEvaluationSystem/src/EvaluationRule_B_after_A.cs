/*
 * Rule that is met when some B follows an A in the log. It does not apply when no A was logged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StoryEvaluationSystem {
    [CreateAssetMenu(menuName = "StoryEvaluatonSystem/EvaluationRule_B_after_A")]
    public class EvaluationRule_B_after_A : EvaluationRule
    {

        [SerializeField]
        [Header("If there is an A, there must be a B afterwards.")]
        StoryEvent eventType_A;

        [SerializeField]
        StoryEvent eventType_B;
     
        /// <summary>
        /// Example: the log B, A gives false, because the B before the A is ignored. A, C, B gives
        /// true at the B. B alone gives null.
        /// </summary>
        public override bool? CheckCompliance(List<LogEntry> log)
        {
            bool observedA = false;
            foreach (LogEntry entry in log)
            {
                if(entry.eventType == eventType_A)
                {
                    observedA = true;
                }
                if(entry.eventType == eventType_B & observedA)
                {
                    return true;
                }
            }
            if (observedA)
            {
                return false;
            }
            return null;
        }
    }
}
