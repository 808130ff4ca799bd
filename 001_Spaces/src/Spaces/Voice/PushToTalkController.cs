/*
 * Runs push-to-talk by driving a shared mute variable. StartTalking plays a start sound and
 * unmutes after a delay, and StopTalking mutes at once and plays a stop sound after a delay.
 * Whether push-to-talk is on comes from the settings flag but is forced off for VR rigs or when no
 * rig manager exists. It is recomputed on settings or rig changes, which also writes the mute
 * state and ends any ongoing talk. Static properties and events expose the enabled, talking and
 * mic state, and the early execution order runs this setup before scripts with default order.
 */
using UnityEngine;
using Battlehub.RTEditor;
using ExitGames.Client.Photon.StructWrapping;
using Photon.Voice.Unity;
using Player;
using Spaces.Utilities;
using Spaces.SyncVars;

namespace Spaces.Voice
{
    [DefaultExecutionOrder(-1000)]
    public class PushToTalkController : Singleton<PushToTalkController>
    {
        [SerializeField] private BoolVar _muteVar;
        [SerializeField] private AudioClip _startRecSound;
        [SerializeField] private AudioClip _stopRecSound;
        [SerializeField] private float _startDelay = 0.3f;
        [SerializeField] private float _stopDelay = 0.15f;
        [SerializeField] private AudioSource _audioSource;

        private bool _pushToTalkEnabled;
        private bool _isTalking;

        private Coroutine _startRoutine;
        private Coroutine _stopRoutine;

        public static bool PushToTalkEnabled =>
            Instance != null && Instance._pushToTalkEnabled;
        public static event System.Action pushToTalkEnabledChanged;

        public static bool IsTalking =>
            Singleton<PushToTalkController>.Instance._isTalking;
        public static event System.Action IsTalkingChanged;

        /// <summary>
        /// The mic counts as enabled whenever the mute variable is false.
        /// </summary>
        public static bool MicEnabled =>
            Instance != null && !Instance._muteVar.Value;
        public static event System.Action MicEnabledChanged;

        private void OnEnable()
        {
            SettingsManager.UsePushToTalkChanged += OnPushToTalkEnabledChanged;
            // SpacesRigManager.Instance must exist at this point; OnDisable checks for it because
            // it may already be gone during teardown.
            SpacesRigManager.Instance.rigChanged += OnPlayerRigChanged;
            _muteVar.onValueChanged += OnMuteChanged;
        }

        private void OnDisable()
        {
            SettingsManager.UsePushToTalkChanged -= OnPushToTalkEnabledChanged;
            if (SpacesRigManager.Instance != null) SpacesRigManager.Instance.rigChanged -= OnPlayerRigChanged;
            _muteVar.onValueChanged -= OnMuteChanged;
        }

        private void OnPushToTalkEnabledChanged() => UpdatePushToTalkEnabled();

        private void OnPlayerRigChanged(object sender, SpacesRigManager.RigChangedEventArgs e) =>
            UpdatePushToTalkEnabled();

        private void UpdatePushToTalkEnabled()
        {
            bool wasEnabled = _pushToTalkEnabled;

            _pushToTalkEnabled = SettingsManager.UsePushToTalk;

            // VR rigs never use push-to-talk, and a missing rig manager is treated the same way.
            if (SpacesRigManager.Instance == null || SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.VR)
            {
                _pushToTalkEnabled = false;
            }

            // Enabling push-to-talk mutes the mic until the user talks, and disabling it unmutes,
            // leaving the mic open.
            _muteVar.ChangeValue(_pushToTalkEnabled);
            // Ending a talk here also cancels pending start and stop routines, so a delayed unmute
            // cannot reopen the mic after the mode changes.
            if (_isTalking)
            {
                _isTalking = false;
                StopAllCoroutines();
                IsTalkingChanged?.Invoke();
            }

            // The event fires only when the enabled state actually flips.
            if (wasEnabled != _pushToTalkEnabled)
            {
                pushToTalkEnabledChanged?.Invoke();
            }
        }

        private void OnMuteChanged(bool on)
        {
            MicEnabledChanged?.Invoke();
        }

        public static void StartTalking()
        {
            if (Instance == null)
            {
                Debug.LogError($"Push-to-talk not available. No instance of {nameof(PushToTalkController)} found.");
                return;
            }

            // Only the settings flag is checked here, not the rig-adjusted enabled state.
            if (!SettingsManager.UsePushToTalk)
            {
                Debug.LogWarning($"Push-to-talk disabled in settings");
                return;
            }

            Instance._isTalking = true;

            // Cancelling a pending stop keeps its delayed stop sound from playing during the new
            // talk.
            if (Instance._stopRoutine != null) Instance.StopCoroutine(Instance._stopRoutine);
            Instance._startRoutine = Instance.StartCoroutine(Instance.StartTalkRoutine(Instance._startDelay));

            IsTalkingChanged?.Invoke();
        }

        public static void StopTalking()
        {
            if (Instance == null)
            {
                Debug.LogError($"Push-to-talk not available. No instance of {nameof(PushToTalkController)} found.");
                return;
            }

            if (!SettingsManager.UsePushToTalk)
            {
                Debug.LogWarning($"Push-to-talk disabled in settings");
                return;
            }

            Instance._isTalking = false;

            if (Instance._startRoutine != null) Instance.StopCoroutine(Instance._startRoutine);
            // If the user lets go within the 0.3 s start delay, the mic was never unmuted, so the
            // delay is 0. Otherwise the stop sound waits _stopDelay, for example 0.15 s.
            Instance._stopRoutine = Instance.StartCoroutine(Instance.StopTalkRoutine(Instance._muteVar.Value ? 0f : Instance._stopDelay));

            IsTalkingChanged?.Invoke();
        }

        private System.Collections.IEnumerator StartTalkRoutine(float delay = 0.5f)
        {
            _audioSource.PlayOneShot(_startRecSound);
            yield return new WaitForSeconds(delay);
            _muteVar.ChangeValue(false);
        }

        private System.Collections.IEnumerator StopTalkRoutine(float delay = 0.5f)
        {
            // Muting before the wait closes the mic as soon as the user lets go, and only the
            // sound is delayed.
            Instance._muteVar.ChangeValue(true);
            yield return new WaitForSeconds(delay);
            _audioSource.PlayOneShot(_stopRecSound);
        }
    }
}
