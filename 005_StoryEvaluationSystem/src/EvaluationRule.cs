using System.Collections.Generic;
using UnityEngine;

namespace StoryEvaluationSystem {
    /// <summary>
    /// Base for one check over the event log; its outcome grades the linked achievement according
    /// to ruleType.
    /// </summary>
    public abstract class EvaluationRule : ScriptableObject
    {
        [System.Serializable]
        public struct StateCondition
        {
            public StoryState state;
            public bool mustBeTrue;
        }

        /// <summary>
        /// MUST and MUSTNOT failures give RED, SHOULD and SHOULDNOT failures give YELLOW.
        /// </summary>
        public enum RuleType {MUST, SHOULD, MUSTNOT, SHOULDNOT}
        public RuleType ruleType;

        public string messageWhenFailed;

        public Achievement achievement;

        // Returns null when rule is not applicable and returns true or false if it can be determined whether the rule applies or not.
        public abstract bool? CheckCompliance(List<LogEntry> log);
    }
}
