/*
 * Mirrors a StoryState's Value onto the attached UI Toggle's on state, refreshing it once per
 * frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace StoryEvaluationSystem
{
    [RequireComponent(typeof(Toggle))]
    public class ShowStateAsUIToggle : MonoBehaviour
    {
        public StoryState state;
        private Toggle toggle;

        private void Start()
        {
            toggle = GetComponent<Toggle>();
        }

        private void Update()
        {
            // Overwrites any user click on the next frame.
            toggle.isOn = state.Value;
        }
    }
}
