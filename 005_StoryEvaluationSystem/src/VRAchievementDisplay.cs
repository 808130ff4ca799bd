/*
 * Shows one achievement in VR with a TextMeshPro label, an icon and a description. It checks the
 * state every frame to pick the sprite and copy the current message.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StoryEvaluationSystem {
    public class VRAchievementDisplay : MonoBehaviour
    {
        public Sprite iconBlank;
        public Sprite iconGreen;
        public Sprite iconYellow;
        public Sprite iconRed;
        public TMP_Text label;
        public TMP_Text description;

        public Achievement achievement;

        public Image image;

        void Start()
        {
            // The Image is assigned in the inspector rather than fetched from this GameObject, so
            // it can sit anywhere.
            label.text = achievement.name;
        }

        void Update()
        {
            // After an evaluation the message is empty for GREEN achievements and for those set to
            // RED by the fallback. This is because Evaluate clears the message and only failing
            // rules set it.
            switch (achievement.state)
            {
                case Achievement.AchievementState.UNDEFINED:
                    image.sprite = iconBlank;
                    description.text = achievement.GetAchievementMessage;
                    break;
                case Achievement.AchievementState.GREEN:
                    image.sprite = iconGreen;
                    description.text = achievement.GetAchievementMessage;
                    break;
                case Achievement.AchievementState.YELLOW:
                    image.sprite = iconYellow;
                    description.text = achievement.GetAchievementMessage;
                    break;
                case Achievement.AchievementState.RED:
                    image.sprite = iconRed;
                    description.text = achievement.GetAchievementMessage;
                    break;
                default:
                    break;
            }
        }
    }
}
