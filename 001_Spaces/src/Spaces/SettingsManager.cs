/*
 * Runs the settings panel: tab switching, microphone choice, push-to-talk, eight mixer volumes,
 * URP render scale and an on-screen log. Start first loads saved PlayerPrefs values into the
 * recorder, mixers, sliders, toggle and pipeline asset, and only then calls AddListener to hook
 * the UI. Because of that order, loading doesn't run the change handlers that save values. After
 * that, each UI change applies its value and writes it back to PlayerPrefs. Volumes are kept in
 * decibels in both the mixers and PlayerPrefs, while the sliders hold linear values. Push-to-talk
 * is exposed as a static flag with a static change event.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Voice;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Spaces
{
    public class SettingsManager : MonoBehaviour
    {
        /// <summary>
        /// Holds the toggles made by PopulateAudioSettingsTab, so the next population can destroy
        /// them before rebuilding.
        /// </summary>
        private List<GameObject> AllMicToggleObjs = new List<GameObject>();

        public GameObject SettingsPanelObj;

        /// <summary>
        /// Starts as the first tab's button image; TabButton then keeps it pointing at the selected
        /// tab.
        /// </summary>
        [Header("First Tab Button Image")]
        public Image PreviousButtonImage;

        [Header("Tab Object Contents")]
        public GameObject GeneralSettingsTabObj;
        public GameObject AudioSettingsTabObj;
        public GameObject VideoSettingsTabObj;
        public GameObject DebugTabObj;
        public GameObject HelpDesktop;
        public GameObject HelpVR;
        public GameObject HelpMobile;

        [Header("Audio Settings Tab")]
        public GameObject MicToggleParentObj;
        public GameObject MicTogglePrefabObj;

        /// <summary>
        /// The tab button most recently made non-interactable by TabButton.
        /// </summary>
        private Button button;

        private Recorder localRecorder = null;
        /// <summary>
        /// Lazily takes the primary recorder of the first VoiceConnection found in the scene and
        /// caches it; the search runs again only while the cache is null.
        /// </summary>
        private Recorder LocalRecorder
        {
            get
            {
                if (localRecorder == null)
                {
                    localRecorder = FindObjectOfType<VoiceConnection>().PrimaryRecorder;
                }
                return localRecorder;
            }
        }

        [SerializeField]
        private Toggle pushToTalkToggle;

        /// <summary>
        /// Static, so the flag and its change event are shared by any reader regardless of which
        /// panel instance changed them.
        /// </summary>
        public static bool UsePushToTalk;

        public static event System.Action UsePushToTalkChanged;


        [Header("Audio Mixer")]
        [Header("Volume Slider")]
        public AudioMixerGroup masterMixer;
        public AudioMixerGroup voiceMixer;
        public AudioMixerGroup spatialMixer;
        public AudioMixerGroup nonspatialMixer;
        public AudioMixerGroup ambientMixer;
        public AudioMixerGroup sfxMixer;
        public AudioMixerGroup musicMixer;
        public AudioMixerGroup uiMixer;

        public Slider masterVolumeSlider;
        public Slider voiceVolumeSlider;
        public Slider spatialVolumeSlider;
        public Slider nonspatialVolumeSlider;
        public Slider ambientVolumeSlider;
        public Slider sfxVolumeSlider;
        public Slider musicVolumeSlider;
        public Slider uiVolumeSlider;

        /// <summary>
        /// Receives the last dB value set by any volume handler, as text.
        /// </summary>
        private string volumeTooltip;

        public Button defaultVolumeButton;

        /// <summary>
        /// These defaults are linear slider values, not dB; both OnDefaultVolumeButton and
        /// LoadVolumeSettings convert them.
        /// </summary>
        [Header("Default Volume Values")]
        [SerializeField]
        private float masterVolumeDefault;

        [SerializeField]
        private float voiceVolumeDefault;

        [SerializeField]
        private float spatialVolumeDefault;

        [SerializeField]
        private float nonspatialVolumeDefault;

        [SerializeField]
        private float ambientVolumeDefault;

        [SerializeField]
        private float sfxVolumeDefault;

        [SerializeField]
        private float musicVolumeDefault;

        [SerializeField]
        private float uiVolumeDefault;

        /// <summary>
        /// Private and without SerializeField, so it isn't set from the Inspector. Start takes it
        /// from the active render pipeline, and the as-cast leaves it null when that pipeline isn't
        /// URP.
        /// </summary>
        [Tooltip("The URP asset to change the render scaling on")]
        [Header("Default Graphic Values")]
        private UniversalRenderPipelineAsset urpAsset;
        public TextMeshProUGUI renderScalingText;

        [SerializeField]
        private Button renderButtonLower;

        [SerializeField]
        private Button renderButtonHigher;

        /// <summary>
        /// Each press of a render scale button moves the scale by this much; at 0.05 that is 5
        /// percentage points.
        /// </summary>
        [SerializeField] private float scalingStep = 0.05f;

        [Header("Debug Tab")]
        public TMP_Text DebugText;

        #region PlayerPrefKeys

        /// <summary>
        /// Keys into PlayerPrefs. The volume keys are also used as exposed AudioMixer parameter
        /// names, so renaming one must be matched in the mixer.
        /// </summary>
        const string SETTINGS_MICROPHONE_ID = "MicrophoneId";
        const string SETTINGS_MICROPHONE_NAME = "MicrophoneName";
        const string SETTINGS_PUSH_TO_TALK = "UsePushToTalk";

        //Volume
        const string SETTINGS_MASTER_VOLUME = "MasterVolume";
        const string SETTINGS_VOICE_VOLUME = "VoiceVolume";
        const string SETTINGS_SPATIAL_VOLUME = "SpatialVolume";
        const string SETTINGS_NONSPATIAL_VOLUME = "NonSpatialVolume";
        const string SETTINGS_AMBIENT_VOLUME = "AmbientVolume";
        const string SETTINGS_SFX_VOLUME = "SFXVolume";
        const string SETTINGS_MUSIC_VOLUME = "MusicVolume";
        const string SETTINGS_UI_VOLUME = "UXVolume";

        //Video
        const string SETTINGS_RENDER_DISTANCE = "RenderDistance";

        #endregion

        private void Awake()
        {
        }

        /// <summary>
        /// Current scale, read back from the URP asset by LoadVideoSettings and kept within 0.5 to
        /// 2 by OnRenderScaleButton.
        /// </summary>
        private float renderScaling = 1;

        /// <summary>
        /// Set once DelayedInitRoutine finishes. Until then each OnEnable starts the routine again,
        /// because disabling the object stops a running coroutine.
        /// </summary>
        private bool delayedInitComplete = false;

        void Start()
        {
            // Must run before LoadPlayerSettings, because LoadVideoSettings writes renderScale on
            // this asset.
            urpAsset = QualitySettings.renderPipeline as UniversalRenderPipelineAsset;
            LoadPlayerSettings();
            // Listeners go on after loading, so assigning loaded values to the sliders doesn't
            // call the handlers that save them back.
            AddListener();
        }

        IEnumerator DelayedInitRoutine()
        {
            // Waits one frame, then shows the help tab for the current rig type and marks the
            // first tab button as selected.
            yield return null;
            HelpButton();
            // Passing the current button makes TabButton re-enable and then disable that same
            // button, leaving the first tab shown as selected.
            TabButton(PreviousButtonImage);

            delayedInitComplete = true;
        }

        private void OnDestroy()
        {
            RemoveListener();
        }

        private void OnEnable()
        {
            if (!delayedInitComplete)
            {
                StartCoroutine(DelayedInitRoutine());
            }
        }

        private void OnDisable() { }

        private void OnApplicationQuit()
        {
            // Resets the shared pipeline asset's scale on quit; the saved percentage still
            // restores the chosen scale in the next Start.
            if (urpAsset)
            {
                urpAsset.renderScale = 1f;
            }
        }

        void AddListener()
        {
            masterVolumeSlider.onValueChanged.AddListener(OnMasterVolumeChanged);
            voiceVolumeSlider.onValueChanged.AddListener(OnVoiceVolumeChanged);
            spatialVolumeSlider.onValueChanged.AddListener(OnSpatialVolumeChanged);
            nonspatialVolumeSlider.onValueChanged.AddListener(OnNonSpatialVolumeChanged);
            ambientVolumeSlider.onValueChanged.AddListener(OnAmbientVolumeChanged);
            sfxVolumeSlider.onValueChanged.AddListener(OnSfxVolumeChanged);
            musicVolumeSlider.onValueChanged.AddListener(OnMusicVolumeChanged);
            uiVolumeSlider.onValueChanged.AddListener(OnUiVolumeChanged);
            pushToTalkToggle.onValueChanged.AddListener(OnPushToTalkToggleChanged);

            defaultVolumeButton.onClick.AddListener(OnDefaultVolumeButton);
            // Feeds HandleLog, so each Unity log message is appended to the debug tab while this
            // component exists.
            Application.logMessageReceived += HandleLog;

            // One handler serves both buttons; the sign of the step sets the direction.
            renderButtonHigher.onClick.AddListener(() => OnRenderScaleButton(scalingStep));
            renderButtonLower.onClick.AddListener(() => OnRenderScaleButton(-scalingStep));
        }

        void RemoveListener()
        {
            masterVolumeSlider.onValueChanged.RemoveListener(OnMasterVolumeChanged);
            voiceVolumeSlider.onValueChanged.RemoveListener(OnVoiceVolumeChanged);
            spatialVolumeSlider.onValueChanged.RemoveListener(OnSpatialVolumeChanged);
            nonspatialVolumeSlider.onValueChanged.RemoveListener(OnNonSpatialVolumeChanged);
            ambientVolumeSlider.onValueChanged.RemoveListener(OnAmbientVolumeChanged);
            sfxVolumeSlider.onValueChanged.RemoveListener(OnSfxVolumeChanged);
            musicVolumeSlider.onValueChanged.RemoveListener(OnMusicVolumeChanged);
            uiVolumeSlider.onValueChanged.RemoveListener(OnUiVolumeChanged);
            pushToTalkToggle.onValueChanged.RemoveListener(OnPushToTalkToggleChanged);
            defaultVolumeButton.onClick.RemoveListener(OnDefaultVolumeButton);
            // The static log event would otherwise keep a reference to this component after it is
            // destroyed.
            Application.logMessageReceived -= HandleLog;
        }


        //------ Audio input settings ------

        private IEnumerable<DeviceInfo> GetMicrophoneDeviceInfos()
        {
            // Photon's own mic type enumerates devices through the Photon platform layer;
            // otherwise the enumerator from Photon.Voice.Unity is used. Each call asks for a new
            // enumerator, so callers see the current device list.
            if (LocalRecorder.MicrophoneType == Recorder.MicType.Photon)
            {
                return Platform.CreateAudioInEnumerator(LocalRecorder.Logger);
            }
            else
            {
                return new Photon.Voice.Unity.AudioInEnumerator(LocalRecorder.Logger);
            }
        }

        private void PopulateAudioSettingsTab()
        {
            // Toggles from the previous opening are destroyed first, so reopening the tab doesn't
            // duplicate entries.
            foreach (GameObject obj in AllMicToggleObjs)
            {
                Destroy(obj.gameObject);
            }
            AllMicToggleObjs.Clear();

            string activeMicName = PlayerPrefs.GetString(SETTINGS_MICROPHONE_NAME, string.Empty);

            // With no recorder, the tab is left empty after the old toggles are gone.
            if (LocalRecorder == null)
            {
                Debug.LogError("No recorder found");
                return;
            }

            foreach (DeviceInfo info in GetMicrophoneDeviceInfos())
            {
                GameObject MicObj = GameObject.Instantiate(MicTogglePrefabObj, AudioSettingsTabObj.transform);

                // Reparented under the toggle group's object. Resetting localScale undoes any
                // scale change SetParent made while keeping the world transform.
                MicObj.transform.SetParent(MicToggleParentObj.transform);
                MicObj.transform.localScale = Vector3.one;

                MicObj.GetComponentInChildren<TMP_Text>().text = info.Name;

                Toggle toggle = MicObj.GetComponent<Toggle>();
                toggle.group = MicToggleParentObj.GetComponent<ToggleGroup>();

                // isOn is set before the listener is added, so marking the saved mic doesn't fire
                // OnMicToggleValueChanged.
                toggle.isOn = activeMicName == info.Name;

                // The lambda ignores the new value and passes the toggle itself, whose label is
                // then used to find the device.
                toggle.onValueChanged.AddListener((bool on) => { OnMicToggleValueChanged(toggle); });
                AllMicToggleObjs.Add(MicObj);
            }

            // Reapplies the saved microphone to the recorder, matching it against the freshly
            // enumerated devices.
            LoadMicrophoneSettings();
        }

        void OnMicToggleValueChanged(Toggle toggle)
        {
            // Only the toggle being turned on acts; when the group turns the others off, their
            // calls do nothing.
            if (toggle.isOn)
            {
                if (LocalRecorder != null)
                {
                    foreach (DeviceInfo info in GetMicrophoneDeviceInfos())
                    {
                        // The match is by the label text set in PopulateAudioSettingsTab, which is
                        // the device name; the first device with that name wins.
                        if (info.Name == toggle.GetComponentInChildren<TextMeshProUGUI>().text)
                        {
                            // Saving and then loading sends the change through the same
                            // lookup-by-saved-name path used at startup.
                            SaveMicrophoneSettings(info.Name, info.IDInt);
                            LoadMicrophoneSettings();
                            return;
                        }
                    }
                }
                else
                {
                    Debug.LogWarning("Could no find local player object!");
                }
            }
        }

        void SaveMicrophoneSettings(string micName, int micID)
        {
            PlayerPrefs.SetString(SETTINGS_MICROPHONE_NAME, micName);
            PlayerPrefs.SetInt(SETTINGS_MICROPHONE_ID, micID);
            PlayerPrefs.Save();
        }

        void LoadMicrophoneSettings()
        {
            // Lookup is by saved name only. If no current device has that name, the recorder's
            // device is left unchanged.
            string activeMicName = PlayerPrefs.GetString(SETTINGS_MICROPHONE_NAME, string.Empty);

            if (LocalRecorder != null)
            {
                foreach (DeviceInfo microphoneDeviceInfo in GetMicrophoneDeviceInfos())
                {
                    if (microphoneDeviceInfo.Name == activeMicName)
                    {
                        AssignActiveMicrophone(microphoneDeviceInfo);
                        return;
                    }
                }
            }
        }

        void AssignActiveMicrophone(DeviceInfo deviceInfo)
        {
            Debug.Log("Switching microphone to: " + deviceInfo.Name);
            LocalRecorder.MicrophoneDevice = deviceInfo;
        }

        //------ Voice chat settings ------
        private void LoadVoiceChatSettings()
        {
            // Keeps the previous static value, so UsePushToTalkChanged fires only when loading
            // actually changes it; a missing key counts as off.
            bool oldPushToTalkValue = UsePushToTalk;

            pushToTalkToggle.interactable = true;

            if (PlayerPrefs.HasKey(SETTINGS_PUSH_TO_TALK))
            {
                // Any stored value other than 1 reads as off, matching SaveVoiceChatSettings
                // writing 1 or 0.
                UsePushToTalk = PlayerPrefs.GetInt(SETTINGS_PUSH_TO_TALK) == 1 ? true : false;
            }
            else
            {
                UsePushToTalk = false;
            }

            if (UsePushToTalk != oldPushToTalkValue)
            {
                UsePushToTalkChanged?.Invoke();
            }

            //In order to not change the player setting by switching off, we do it without notify
            pushToTalkToggle.SetIsOnWithoutNotify(UsePushToTalk);
        }

        private void SaveVoiceChatSettings()
        {
            PlayerPrefs.SetInt(SETTINGS_PUSH_TO_TALK, UsePushToTalk ? 1 : 0);
        }

        private void OnPushToTalkToggleChanged(bool on)
        {
            // The static flag is updated before the event fires, so listeners read the new value.
            UsePushToTalk = on;
            SaveVoiceChatSettings();
            UsePushToTalkChanged?.Invoke();
        }

        //-------- Volume settings --------
        //Master Mixer
        public void OnMasterVolumeChanged(float volume)
        {
            // Each volume handler takes a linear slider value, sets the mixer parameter of the
            // same name in dB and saves that dB value. For example, 0.5 becomes about -6.02 dB and
            // 1 becomes 0 dB.
            float db = ConvertToDB(volume);
            masterMixer.audioMixer.SetFloat(SETTINGS_MASTER_VOLUME, db);
            SaveVolumeSettings(SETTINGS_MASTER_VOLUME, db);
            volumeTooltip = db.ToString();
        }

        //Voice Mixer
        public void OnVoiceVolumeChanged(float volume)
        {
            float db = ConvertToDB(volume);
            voiceMixer.audioMixer.SetFloat(SETTINGS_VOICE_VOLUME, db);
            SaveVolumeSettings(SETTINGS_VOICE_VOLUME, db);
            volumeTooltip = db.ToString();
        }

        //Spatial Mixer
        public void OnSpatialVolumeChanged(float volume)
        {
            float db = ConvertToDB(volume);
            spatialMixer.audioMixer.SetFloat(SETTINGS_SPATIAL_VOLUME, db);
            SaveVolumeSettings(SETTINGS_SPATIAL_VOLUME, db);
            volumeTooltip = db.ToString();
        }

        //Non Spatial Mixer
        public void OnNonSpatialVolumeChanged(float volume)
        {
            float db = ConvertToDB(volume);
            nonspatialMixer.audioMixer.SetFloat(SETTINGS_NONSPATIAL_VOLUME, db);
            SaveVolumeSettings(SETTINGS_NONSPATIAL_VOLUME, db);
            volumeTooltip = db.ToString();
        }

        //Ambient Mixer
        public void OnAmbientVolumeChanged(float volume)
        {
            float db = ConvertToDB(volume);
            ambientMixer.audioMixer.SetFloat(SETTINGS_AMBIENT_VOLUME, db);
            SaveVolumeSettings(SETTINGS_AMBIENT_VOLUME, db);
            volumeTooltip = db.ToString();
        }

        //SFX Mixer
        public void OnSfxVolumeChanged(float volume)
        {
            float db = ConvertToDB(volume);
            sfxMixer.audioMixer.SetFloat(SETTINGS_SFX_VOLUME, db);
            SaveVolumeSettings(SETTINGS_SFX_VOLUME, db);
            volumeTooltip = db.ToString();
        }

        //Music Mixer
        public void OnMusicVolumeChanged(float volume)
        {
            float db = ConvertToDB(volume);
            musicMixer.audioMixer.SetFloat(SETTINGS_MUSIC_VOLUME, db);
            SaveVolumeSettings(SETTINGS_MUSIC_VOLUME, db);
            volumeTooltip = db.ToString();
        }

        //UI Mixer
        public void OnUiVolumeChanged(float volume)
        {
            float db = ConvertToDB(volume);
            // The UI group uses the key UXVolume, so its mixer parameter must carry that exact
            // name.
            uiMixer.audioMixer.SetFloat(SETTINGS_UI_VOLUME, db);
            SaveVolumeSettings(SETTINGS_UI_VOLUME, db);
            volumeTooltip = db.ToString();
        }

        float ConvertToDB(float volume)
        {
            // Computes 20 times log10 of the linear value: 1 gives 0 dB, 0.1 gives -20 dB and 0.5
            // gives about -6.02 dB. A value of 0 gives negative infinity.
            return Mathf.Log10(volume) * 20;
        }

        float ConvertFromDB(float volume)
        {
            // Inverse of ConvertToDB: -20 dB gives 0.1 and 0 dB gives 1, so a saved dB value maps
            // back to the slider position that produced it.
            return Mathf.Pow(10, volume / 20);
        }

        void OnDefaultVolumeButton()
        {
            // Each handler applies and saves the default first. SetValueWithoutNotify then moves
            // the slider without running the handler a second time.
            OnMasterVolumeChanged(masterVolumeDefault);
            masterVolumeSlider.SetValueWithoutNotify(masterVolumeDefault);

            OnVoiceVolumeChanged(voiceVolumeDefault);
            voiceVolumeSlider.SetValueWithoutNotify(voiceVolumeDefault);

            OnSpatialVolumeChanged(spatialVolumeDefault);
            spatialVolumeSlider.SetValueWithoutNotify(spatialVolumeDefault);

            OnNonSpatialVolumeChanged(nonspatialVolumeDefault);
            nonspatialVolumeSlider.SetValueWithoutNotify(nonspatialVolumeDefault);

            OnAmbientVolumeChanged(ambientVolumeDefault);
            ambientVolumeSlider.SetValueWithoutNotify(ambientVolumeDefault);

            OnSfxVolumeChanged(sfxVolumeDefault);
            sfxVolumeSlider.SetValueWithoutNotify(sfxVolumeDefault);

            OnMusicVolumeChanged(musicVolumeDefault);
            musicVolumeSlider.SetValueWithoutNotify(musicVolumeDefault);

            OnUiVolumeChanged(uiVolumeDefault);
            uiVolumeSlider.SetValueWithoutNotify(uiVolumeDefault);
        }

        void SaveVolumeSettings(string mixerSaveString, float volume)
        {
            // Values are stored in dB rather than as slider positions, and PlayerPrefs.Save writes
            // them out on every change.
            PlayerPrefs.SetFloat(mixerSaveString, volume);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Saved values are in dB and go straight to the mixer, and the sliders get the linear
        /// value back. Defaults are used for keys never saved, converted from slider values to dB.
        /// </summary>
        public void LoadVolumeSettings()
        {
            // A key that was never saved falls back to its linear default converted to dB. For
            // example, a master default of 0.8 gives about -1.94 dB to the mixer and 0.8 back to
            // the slider.
            float masterVol = PlayerPrefs.HasKey(SETTINGS_MASTER_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_MASTER_VOLUME) : ConvertToDB(masterVolumeDefault);
            float voiceVol = PlayerPrefs.HasKey(SETTINGS_VOICE_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_VOICE_VOLUME) : ConvertToDB(voiceVolumeDefault);
            float spatialVol = PlayerPrefs.HasKey(SETTINGS_SPATIAL_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_SPATIAL_VOLUME) : ConvertToDB(spatialVolumeDefault);
            float nonspatialVol = PlayerPrefs.HasKey(SETTINGS_NONSPATIAL_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_NONSPATIAL_VOLUME) : ConvertToDB(nonspatialVolumeDefault);
            float ambientVol = PlayerPrefs.HasKey(SETTINGS_AMBIENT_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_AMBIENT_VOLUME) : ConvertToDB(ambientVolumeDefault);
            float sfxVol = PlayerPrefs.HasKey(SETTINGS_SFX_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_SFX_VOLUME) : ConvertToDB(sfxVolumeDefault);
            float musicVol = PlayerPrefs.HasKey(SETTINGS_MUSIC_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_MUSIC_VOLUME) : ConvertToDB(musicVolumeDefault);
            float uiVol = PlayerPrefs.HasKey(SETTINGS_UI_VOLUME) ? PlayerPrefs.GetFloat(SETTINGS_UI_VOLUME) : ConvertToDB(uiVolumeDefault);

            //Setting the mixer levels
            masterMixer.audioMixer.SetFloat(SETTINGS_MASTER_VOLUME, masterVol);
            // Assigning value fires onValueChanged. From Start this runs before AddListener, but a
            // later call would make each handler save the value again.
            masterVolumeSlider.value = ConvertFromDB(masterVol);

            voiceMixer.audioMixer.SetFloat(SETTINGS_VOICE_VOLUME, voiceVol);
            voiceVolumeSlider.value = ConvertFromDB(voiceVol);

            spatialMixer.audioMixer.SetFloat(SETTINGS_SPATIAL_VOLUME, spatialVol);
            spatialVolumeSlider.value = ConvertFromDB(spatialVol);

            nonspatialMixer.audioMixer.SetFloat(SETTINGS_NONSPATIAL_VOLUME, nonspatialVol);
            nonspatialVolumeSlider.value = ConvertFromDB(nonspatialVol);

            ambientMixer.audioMixer.SetFloat(SETTINGS_AMBIENT_VOLUME, ambientVol);
            ambientVolumeSlider.value = ConvertFromDB(ambientVol);

            sfxMixer.audioMixer.SetFloat(SETTINGS_SFX_VOLUME, sfxVol);
            sfxVolumeSlider.value = ConvertFromDB(sfxVol);

            musicMixer.audioMixer.SetFloat(SETTINGS_MUSIC_VOLUME, musicVol);
            musicVolumeSlider.value = ConvertFromDB(musicVol);

            uiMixer.audioMixer.SetFloat(SETTINGS_UI_VOLUME, uiVol);
            uiVolumeSlider.value = ConvertFromDB(uiVol);
        }

        //General load method
        public void LoadPlayerSettings()
        {
            // LoadMicrophoneSettings here is the first use of LocalRecorder, so the
            // VoiceConnection lookup already happens during Start.
            LoadMicrophoneSettings();
            LoadVolumeSettings();
            LoadVoiceChatSettings();
            LoadVideoSettings();
        }

        //--------- Video Settings -----------

        public void OnRenderScaleButton(float difference)
        {
            // Clamped to 0.5 to 2 after stepping. At 1.98 plus 0.05, the result 2.03 becomes 2; at
            // 0.52 minus 0.05, it becomes 0.5.
            renderScaling += difference;

            if (renderScaling > 2)
            {
                renderScaling = 2;
            }
            else if (renderScaling < .5f)
            {
                renderScaling = .5f;
            }

            // Written straight to the active URP asset, so the new scale takes effect at once.
            urpAsset.renderScale = renderScaling;

            if (renderScalingText)
            {
                // Shown as a rounded percentage; for example, 1.05 displays as 105%.
                renderScalingText.text = Mathf.RoundToInt(renderScaling * 100) + "%";
            }

            SaveVideoSettings(renderScaling);
        }

        void SaveVideoSettings(float renderScaling)
        {
            // Saved as a whole percentage under SETTINGS_RENDER_DISTANCE, so 1.05 is stored as
            // 105; LoadVideoSettings divides by 100.
            PlayerPrefs.SetInt(SETTINGS_RENDER_DISTANCE, Mathf.RoundToInt(renderScaling * 100));
            PlayerPrefs.Save();
        }

        void LoadVideoSettings()
        {
            // Falls back to 100, a scale of 1.0, when nothing has been saved.
            int renderScale = PlayerPrefs.HasKey(SETTINGS_RENDER_DISTANCE) ? PlayerPrefs.GetInt(SETTINGS_RENDER_DISTANCE) : 100;

            urpAsset.renderScale = renderScale / 100f;
            // Read back from the asset, so the buttons step from the loaded value.
            renderScaling = urpAsset.renderScale;

            if (renderScalingText)
            {
                // The stored integer is already a percentage, so it is shown directly.
                renderScalingText.text = Mathf.RoundToInt(renderScale) + "%";
            }
        }

        void HandleLog(string logString, string stackTrace, LogType type)
        {
            // Errors and exceptions are wrapped in red rich-text color tags and warnings in
            // yellow; everything else is appended plain, one message per line.
            if (type == LogType.Error || type == LogType.Exception)
            {
                DebugText.text += $"<color=red>{logString}</color>\n";
            }
            else if (type == LogType.Warning)
            {
                DebugText.text += $"<color=yellow>{logString}</color>\n";
            }
            else
            {
                DebugText.text += $"{logString}\n";
            }
        }


        /// <summary>
        /// Re-enables the previously selected tab button and disables the new one so it reads as
        /// selected. While PreviousButtonImage is null, the new button is only recorded and no
        /// interactable state changes.
        /// </summary>
        public void TabButton(Image ButtonImage)
        {
            if (PreviousButtonImage != null)
            {
                PreviousButtonImage.GetComponent<Button>().interactable = true;

                button = ButtonImage.GetComponent<Button>();
                button.interactable = false;
            }
            PreviousButtonImage = ButtonImage;
        }

        /// <summary>
        /// Hides all seven tab contents, then activates the requested object.
        /// </summary>
        private void ShowTabObjects(GameObject Obj)
        {
            GeneralSettingsTabObj.SetActive(false);
            AudioSettingsTabObj.SetActive(false);
            VideoSettingsTabObj.SetActive(false);
            DebugTabObj.SetActive(false);
            HelpDesktop.SetActive(false);
            HelpVR.SetActive(false);
            HelpMobile.SetActive(false);
            Obj.SetActive(true);
        }

        public void GeneralSettingsButton()
        {
            ShowTabObjects(GeneralSettingsTabObj);
        }

        public void AudioSettingsTabButton()
        {
            ShowTabObjects(AudioSettingsTabObj);
            // The microphone list is rebuilt each time the audio tab opens, from a fresh device
            // enumeration.
            PopulateAudioSettingsTab();
        }

        public void VideoSettingsButton()
        {
            ShowTabObjects(VideoSettingsTabObj);
        }

        public void DebugTabButton()
        {
            ShowTabObjects(DebugTabObj);
        }

        public void HelpButton()
        {
            // Defaults to the desktop help when there is no rig manager. A rig type outside the
            // three handled leaves the current tab showing.
            SpacesPlayerRigType type = SpacesPlayerRigType.Desktop;
            if (SpacesRigManager.Instance != null)
            {
                type = SpacesRigManager.Instance.CurrentRigType;
            }

            if (type == SpacesPlayerRigType.Desktop)
            {
                ShowTabObjects(HelpDesktop);
            }
            else if (type == SpacesPlayerRigType.VR)
            {
                ShowTabObjects(HelpVR);
            }
            else if (type == SpacesPlayerRigType.Mobile)
            {
                ShowTabObjects(HelpMobile);
            }

        }
    }
}
