using Spaces.SyncVars;
using UnityEngine;
using UnityEngine.UI;

namespace Spaces.Voice
{
    /// <summary>
    /// The microphone toggle of a player entry, on when muted. For the local player it mirrors the
    /// shared mute flag both ways; other players' entries stop following it
    /// (DontUpdateFromMuteBoolVar), as the local flag is not theirs.
    /// </summary>
    [RequireComponent(typeof(Toggle))]
    public class MicrophoneDisplay : MonoBehaviour
    {
        public BoolVar muteBool;

        private Toggle toggle;
        private bool updateFromMuteBoolVar = true;

        private void Awake()
        {
            toggle = GetComponent<Toggle>();
            toggle.onValueChanged.AddListener(OnToggleChanged);
        }

        private void OnEnable()
        {
            if (updateFromMuteBoolVar)
            {
                muteBool.onValueChanged += OnMuteChanged;
                toggle.SetIsOnWithoutNotify(muteBool.Value);
            }
        }

        private void OnDisable()
        {
            muteBool.onValueChanged -= OnMuteChanged;
        }

        /// <summary>
        /// Detaches the toggle from the local mute flag in both directions.
        /// </summary>
        public void DontUpdateFromMuteBoolVar()
        {
            updateFromMuteBoolVar = false;
            muteBool.onValueChanged -= OnMuteChanged;
            toggle.onValueChanged.RemoveListener(OnToggleChanged);
        }

        private void OnMuteChanged(bool muted)
        {
            toggle.SetIsOnWithoutNotify(muted);
        }

        private void OnToggleChanged(bool isOn)
        {
            muteBool.ChangeValue(isOn);
        }
    }
}
