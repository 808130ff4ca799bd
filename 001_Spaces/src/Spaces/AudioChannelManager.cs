/*
 * Keeps a static instance that sends the AudioSources on each SpacesAudioSource to a group of one
 * AudioMixer. Awake registers the instance and, when no mixer is assigned in the inspector, takes
 * the first AudioMixer found among loaded objects. Start subscribes to the RoomController's
 * room-loaded and start-room-loaded events. Both events lead to ChangeAudioChannel, which turns
 * each source's audioChannel value into a string and looks up the mixer group with that name.
 */
namespace Spaces
{
    using Melritec.Spaces;
    using UnityEngine;
    using UnityEngine.Audio;

    public class AudioChannelManager : MonoBehaviour
    {
        public AudioMixer localAudioMixer;

        [HideInInspector]
        public static AudioChannelManager Instance;

        protected void Awake()
        {
            if (Instance != null)
            {
                Destroy(this.gameObject);
            }
            else
            {
                Instance = this;
            }
            
            if (!localAudioMixer)
            {
                localAudioMixer = Resources.FindObjectsOfTypeAll<AudioMixer>()[0];
            }
        }

        private void Start()
        {
            // OnRoomLoaded passes a room name that ChangeAudioChannel does not take, so it goes
            // through the small wrapper below. OnStartroomLoaded is bound to ChangeAudioChannel
            // directly.
            FindObjectOfType<RoomController>().OnRoomLoaded += OnRoomLoaded;
            FindObjectOfType<RoomController>().OnStartroomLoaded += ChangeAudioChannel;
        }

        private void OnRoomLoaded(string roomName)
        {
            ChangeAudioChannel();
        }


        public void ChangeAudioChannel()
        {
            // Passing true includes inactive objects, so sources in disabled parts of a newly
            // loaded room are also routed.
            var spacesAudioSources = FindObjectsOfType<SpacesAudioSource>(true);

            if (spacesAudioSources == null || spacesAudioSources.Length == 0)
            {
                return;
            }

            foreach (SpacesAudioSource spacesAudioSource in spacesAudioSources)
            {
                AudioSource[] audioSources = spacesAudioSource.GetComponents<AudioSource>();
                if(audioSources == null) break;

                foreach (AudioSource audioSource in audioSources)
                {
                    // Abort if no audio source attached
                    if (audioSource == null)
                    {
                        Debug.LogError("No AudioSource attached; abort.", spacesAudioSource.gameObject);
                        continue;
                    }

                    // Look, if new channel (stored in SpacesAudioSource) does exist
                    string channel = spacesAudioSource.audioChannel.ToString();
                    var newMixedGroup = FindFittingChannel(channel);

                    audioSource.outputAudioMixerGroup = newMixedGroup;
                }
            }
        }

        public AudioMixerGroup[] AllMixerGroups()
        {
            // An empty path makes the mixer return every group it has.
            var groups = localAudioMixer.FindMatchingGroups(string.Empty);
            return groups;
        }
        
        public AudioMixerGroup FindFittingChannel(string channelName)
        {
            // Precondition: the mixer has a group matching each channel name in use. The first
            // match is taken by index, so an unmatched name leaves nothing at index 0.
            var newMixedGroup = localAudioMixer.FindMatchingGroups(channelName)[0];
            return  newMixedGroup;
        }

            
    }
}
