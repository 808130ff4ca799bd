/*
 * Shows the names of all logged events, one per line, in the required Text. The whole text is
 * rebuilt each time the logger raises OnNewEvent, and a reset empties it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace StoryEvaluationSystem {
    [RequireComponent(typeof(Text))]
    public class ShowEventLog : MonoBehaviour
    {
        Text logField;
        StoryEventLogger logger;
    
        void Start()
        {
            logger = FindObjectOfType<StoryEventLogger>();
            logField = GetComponent<Text>();
            logger.OnNewEvent += UpdateLogField;
            logField.text = "";
        }

        public void UpdateLogField() {
            string log = "";
            foreach(LogEntry entry in logger.eventLog) {
                log += entry.eventType.name + "\n";
            }
            logField.text = log;
        }
    }
}
