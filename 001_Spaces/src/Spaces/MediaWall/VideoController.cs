/*
 * Plays one video page. SetupVideo stores the URL, and enabling the object while it is unprepared
 * starts preparation into a 1280x720 render texture. The loading spinner hides once preparation
 * completes. Audio runs through an AudioSource, so muting is a flag that is applied whenever it
 * changes and again after each prepare.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using TMPro;

namespace Spaces.MediaWall
{
    public class VideoController : MonoBehaviour
    {
        [SerializeField] private VideoPlayer ownVC;
        [SerializeField] private RawImage videoScreen;
        private RenderTexture videoTexture;
        [SerializeField] private GameObject loadingCircle;
        [SerializeField] private Sprite errorSprite;
        private AudioSource audioSource;
        private bool isMuted;

        /// <summary>
        /// Audio is routed to the AudioSource before playback so that AudioSource.mute controls the
        /// sound. On a load error, the spinner becomes a still error icon and the player is
        /// disabled.
        /// </summary>
        private void Awake()
        {
            // Get or add audio source to this GameObject
            audioSource = GetComponentInChildren<AudioSource>();
            if (audioSource == null)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
            }

            // Configure VideoPlayer to route audio through AudioSource
            ownVC.audioOutputMode = VideoAudioOutputMode.AudioSource;
            ownVC.SetTargetAudioSource(0, audioSource);

            ownVC.prepareCompleted += OnVideoPrepared;
            ownVC.errorReceived += (vp, message) =>
            {
                Debug.LogError($"Failed to load {ownVC.url}");
                loadingCircle.GetComponent<Image>().sprite = errorSprite;
                loadingCircle.transform.localRotation = Quaternion.identity;
                loadingCircle.GetComponent<TurnImage>().enabled = false;
                loadingCircle.SetActive(true);
                ownVC.enabled = false;
            };
        }

        private void OnVideoPrepared(VideoPlayer vp)
        {
            loadingCircle.SetActive(false);
            // Reapplies the stored flag, so a mute chosen before the video was ready takes effect.
            ApplyMuteState();
        }

        /// <summary>
        /// A video that is already prepared only hides the spinner when re-enabled. Otherwise
        /// preparation starts, which needs the URL from SetupVideo to be set first.
        /// </summary>
        private void OnEnable()
        {
            if (ownVC.isPrepared)
            {
                loadingCircle.SetActive(false);
            }
            else
            {
                PrepareVideo();
            }
        }

        private void PrepareVideo()
        {
            // A fixed 1280x720 target, whatever the video's own size; an earlier texture is
            // reused.
            if (videoTexture == null) videoTexture = new RenderTexture(1280, 720, 0);
            ownVC.targetTexture = videoTexture;

            videoScreen.texture = videoTexture;
            ownVC.Prepare();
        }

        public void SetupVideo(string url)
        {
            Debug.Log("SetupVideo URL: " + url);
            ownVC.url = url;
        }

        public void MuteVideo(bool state, int index)
        {
            Debug.Log("Set Video Audio: " + (state ? "mute" : "unmute"));
            isMuted = state;
            ApplyMuteState();
        }

        private void ApplyMuteState()
        {
            if (audioSource != null)
            {
                audioSource.mute = isMuted;
                Debug.Log($"Applied mute state: {isMuted}, AudioSource mute: {audioSource.mute}");
            }
        }
    }    
}
