/*
 * Rule that checks the story states as they were just before each occurrence of event A, by
 * replaying the log up to that entry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StoryEvaluationSystem {
    [CreateAssetMenu(menuName = "StoryEvaluatonSystem/EvaluationRule_State_Check")]
    public class EvaluationRule_State_Check : EvaluationRule
    {
        [Header("States have to meet all those conditions when (before) the event happened. Checks all occurences.")]
        public StateCondition[] conditions;

        public StoryEvent eventType_A;
     
        public override bool? CheckCompliance(List<LogEntry> log)
        {
            bool observedA = false;
            foreach(LogEntry entry in log)
            {
                if(entry.eventType == eventType_A)
                {
                    observedA = true;
                    // Rebuilds each state's evaluationValue from its start value and the events
                    // logged before this entry. This way the conditions below see the states as
                    // they were then, not their current values.
                    FindObjectOfType<StoryEventLogger>().ReplayEvluationStatesTo(entry);
                 
                    foreach(StateCondition c in conditions)
                    {
                        // A single unmet condition at any occurrence returns false. If A never
                        // occurs, the rule does not apply.
                        if(c.mustBeTrue != c.state.evaluationValue)
                        {
                            return false;
                        }
                    }
                }
            }
         
            if (observedA)
            {
                return true;
            }
         
            return null;
        }
    }
}
