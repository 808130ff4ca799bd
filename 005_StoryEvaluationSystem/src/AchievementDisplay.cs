/*
 * Shows one achievement as a labelled icon. It checks the achievement's state every frame and puts
 * the matching blank, green, yellow or red sprite on the required Image.
 */
using UnityEngine;
using UnityEngine.UI;

namespace StoryEvaluationSystem {
    [RequireComponent(typeof(Image))]
    public class AchievementDisplay : MonoBehaviour
    {
        public Sprite iconBlank;
        public Sprite iconGreen;
        public Sprite iconYellow;
        public Sprite iconRed;
        public Text label;

        public Achievement achievement;

        Image image;

        void Start()
        {
            // The label shows the achievement asset's name and is set only once. The Image is
            // cached here because Update depends on it.
            label.text = achievement.name;
            image = GetComponent<Image>();
        }

        void Update()
        {
            // Because the state is checked every frame, a new evaluation shows up on the next
            // frame without any event wiring.
            switch (achievement.state)
            {
                case Achievement.AchievementState.UNDEFINED:
                    image.sprite = iconBlank;
                    break;
                case Achievement.AchievementState.GREEN:
                    image.sprite = iconGreen;
                    break;
                case Achievement.AchievementState.YELLOW:
                    image.sprite = iconYellow;
                    break;
                case Achievement.AchievementState.RED:
                    image.sprite = iconRed;
                    break;
                default:
                    break;
            }
        }
    }
}
