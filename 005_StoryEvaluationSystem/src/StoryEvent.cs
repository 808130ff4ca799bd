/*
 * Event asset that logs itself through the logger singleton. affectsState and valueAfter tell the
 * replay which state's evaluation value to set.
 */
using UnityEngine;

namespace StoryEvaluationSystem {
    [CreateAssetMenu(menuName = "StoryEvaluatonSystem/StoryEvent")]
    public class StoryEvent : ScriptableObject
    {
        public StoryState affectsState;
        public bool valueAfter;
    
        public void LogEvent()
        {
            StoryEventLogger.instance.LogEvent(this);
        }
    }
}
