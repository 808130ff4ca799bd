/*
 * Keeps one log of story events for the scene and turns it into achievement results. LogEvent adds
 * timestamped entries and raises OnNewEvent. Evaluate clears every achievement, runs each rule
 * over the log, maps each applicable outcome through the rule type onto its achievement, and then
 * applies the fallback for undefined achievements. Reset clears the log, the states and the
 * achievements, at start and whenever StartScene loads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StoryEvaluationSystem {
    public class StoryEventLogger : MonoBehaviour
    {
        /// <summary>
        /// Set by the first logger to wake. Later loggers destroy their own GameObject, so instance
        /// keeps pointing at the first one.
        /// </summary>
        private static StoryEventLogger _instance;
        public static StoryEventLogger instance { get { return _instance; } }

        public event System.Action OnNewEvent;

        int[] achievementMessageIDs;
        string[] achievementMessageMessages;

        public List<LogEntry> eventLog;
        public EvaluationRule[] rules;
        public StoryState[] statesToReset;

        public Achievement[] achievements;

        private void Awake() {
            if (_instance != null)
            {
                Destroy(gameObject);
            } else {
                _instance = this;
            }
            achievementMessageIDs = new int[achievements.Length];
            achievementMessageMessages = new string[achievements.Length];

        }

        void Start()
        {
            Reset();
            // Reset runs directly above, and this handler covers any later loads of StartScene.
            SceneManager.sceneLoaded += ResetAtStartScene;
        }

        public void LogEvent(StoryEvent type)
        {
            Debug.Log("Logging event: " + type.name);
            LogEntry entry = new LogEntry();
            entry.eventType = type;
            entry.timestamp = Time.time;
            eventLog.Add(entry);
            OnNewEvent?.Invoke();
        }

        public void Evaluate()
        {
            Debug.Log("========= NEW EVALUATION =========");

            // Clearing first matters because states only get worse within one evaluation.
            // Otherwise a RED left from an earlier evaluation would block greenlighting.
            foreach (Achievement achievement in achievements)
            {
                achievement.SetAchievementMessage = "";
                achievement.state = Achievement.AchievementState.UNDEFINED;
            }
        
            // Rules run in array order. Greenlight, LowerToYellow and ToRed only keep or worsen
            // the state, so the order changes only which failure message is kept.
            foreach (EvaluationRule rule in rules)
            {
                bool? evaluation = rule.CheckCompliance(eventLog);
                // Null means the rule found nothing to judge. The achievement is left untouched,
                // and if no rule applies to it, it gets the fallback in Achievement.Evaluate.
                if(evaluation == null)
                {
                    Debug.Log("Rule " + rule.name + " is not applicable.");
                    continue;
                }
                Debug.Log("Rule " + rule.name + " evaluates to: " + evaluation);
            
                // On a pass, MUST and SHOULD greenlight, MUSTNOT turns red and SHOULDNOT lowers to
                // yellow.
                if(evaluation == true)
                {
                    Debug.Log("-- Message: " + rule.messageWhenFailed);
                    switch (rule.ruleType)
                    {
                        case EvaluationRule.RuleType.MUST:
                            rule.achievement.Greenlight(rule);
                            break;
                        case EvaluationRule.RuleType.SHOULD:
                            rule.achievement.Greenlight(rule);
                            break;
                        case EvaluationRule.RuleType.MUSTNOT:
                            rule.achievement.ToRed(rule);
                            break;
                        case EvaluationRule.RuleType.SHOULDNOT:
                            rule.achievement.LowerToYellow(rule);
                            break;
                        default:
                            break;
                        }
                }
             
                // This runs only for false, because null was skipped above. The mapping is
                // reversed: a failed MUST turns red, a failed SHOULD lowers to yellow, and both
                // negative types greenlight.
                if(!evaluation == true)
                {
                    Debug.Log("-- Message: " + rule.messageWhenFailed);
                    switch (rule.ruleType)
                    {
                        case EvaluationRule.RuleType.MUST:
                            rule.achievement.ToRed(rule);
                            break;
                        case EvaluationRule.RuleType.SHOULD:
                            rule.achievement.LowerToYellow(rule);
                            break;
                        case EvaluationRule.RuleType.MUSTNOT:
                            rule.achievement.Greenlight(rule);
                            break;
                        case EvaluationRule.RuleType.SHOULDNOT:
                            rule.achievement.Greenlight(rule);
                            break;
                        default:
                            break;
                    }
                }
            }
            string debugString = "========= ACHIEVEMENT RESULTS ===========";
            // The fallback comes after all the rules, so it only affects achievements that no
            // applicable rule reached.
            foreach(Achievement achievement in achievements) {
                achievement.Evaluate();
                debugString += "\n" + achievement.name + ": " + achievement.StateAsString();
            }

            Debug.Log(debugString);
        }

        public void Reset()
        {
            eventLog = new List<LogEntry>();
            foreach (StoryState state in statesToReset)
            {
                state.Reset();
            }

            foreach (Achievement a in achievements) {
                a.state = Achievement.AchievementState.UNDEFINED;
            }

            OnNewEvent?.Invoke();
        }

        /// <summary>
        /// Example: with log E1, E2, E3 and entry E2, the listed states are set back to their start
        /// values and then only E1's valueAfter is applied. If entry is not in the log, every event
        /// is applied.
        /// </summary>
        public void ReplayEvluationStatesTo(LogEntry entry)
        {
            foreach (StoryState state in statesToReset)
            {
                state.ResetEvaluationValue();
            }
         
            foreach(LogEntry e in eventLog)
            {
                if(e == entry)
                {
                    return;
                }
             
                if(e.eventType.affectsState != null)
                {
                    e.eventType.affectsState.evaluationValue = e.eventType.valueAfter;
                }
            }

        }

        void ResetAtStartScene(Scene scene, LoadSceneMode sceneMode)
        {
            if (scene.name == "StartScene")
            {
                Reset();
            }
        }
    }
}
