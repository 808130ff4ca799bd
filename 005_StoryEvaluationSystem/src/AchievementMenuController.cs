/*
 * On its first frame it asks the StoryEventLogger instance to evaluate the log. If no instance
 * exists, nothing happens.
 */
using UnityEngine;

namespace StoryEvaluationSystem {
    public class AchievementMenuController : MonoBehaviour
    {
        [SerializeField]
        [Header("Scenes")]
        string mainMenuSceneName = "";

        [SerializeField]
        string restartSceneName = "";

        void Awake()
        {
        }

        void Start()
        {
            StoryEventLogger.instance?.Evaluate();
        }
    }
}
