/*
 * Holds an achievement's traffic-light result as a ScriptableObject asset that rules set during
 * evaluation and displays read. Each outcome keeps or worsens the state, so the result is the most
 * severe outcome, with the message of the last rule that lowered it.
 */
using UnityEngine;

namespace StoryEvaluationSystem {
    [CreateAssetMenu(menuName = "StoryEvaluatonSystem/Achievement")]
    public class Achievement : ScriptableObject
    {
        public enum AchievementState {UNDEFINED, GREEN, YELLOW, RED}
        public AchievementState state;
        string achievementMessage = "";

        [SerializeField]
        [Tooltip("Status for evaluation when UNDEFINED")]
        AchievementState evaluationStateWhenUndefined = AchievementState.RED;

        public string SetAchievementMessage {
            set {achievementMessage = value;}
        }
        public string GetAchievementMessage {
            get {return achievementMessage;}
        }

        /// <summary>
        /// Only UNDEFINED or GREEN become GREEN, so a passing rule never undoes an earlier failure.
        /// </summary>
        public void Greenlight(EvaluationRule rule) {
            if(state != AchievementState.YELLOW && state != AchievementState.RED) {
                state = AchievementState.GREEN;
            }
        }

        /// <summary>
        /// RED is kept, so a soft failure never overwrites a hard failure or its message.
        /// </summary>
        public void LowerToYellow(EvaluationRule rule) {
            if(state != AchievementState.RED) {
                state = AchievementState.YELLOW;
                achievementMessage = rule.messageWhenFailed;
            }
        }

        public void ToRed(EvaluationRule rule) {
            state = AchievementState.RED;
            achievementMessage = rule.messageWhenFailed;
        }

        /// <summary>
        /// Achievements that no applicable rule touched get the configured fallback, which is RED
        /// unless changed in the inspector.
        /// </summary>
        public void Evaluate() {
            if(state == AchievementState.UNDEFINED) {
                state = evaluationStateWhenUndefined;
            }
        }

        /// <summary>
        /// Maps UNDEFINED through the same fallback without storing it, and returns null only if
        /// the fallback is also UNDEFINED.
        /// </summary>
        public string StateAsString() {
            AchievementState tempState = state;
            if(state == AchievementState.UNDEFINED) {
                tempState = evaluationStateWhenUndefined;
            }
            switch (tempState)
            {
                case AchievementState.RED:
                    return "RED";
                case AchievementState.YELLOW:
                    return "YELLOW";
                case AchievementState.GREEN:
                    return "GREEN";
                default:
                    return null;
            }
        }
    }
}
