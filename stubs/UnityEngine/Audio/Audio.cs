// Stand-in for the Unity engine's audio (UnityEngine): sources hold their clip and settings and
// report playing while a clip plays; nothing is heard.
namespace UnityEngine
{
    /// <summary>A blank placeholder clip; its length is what the host or a test sets.</summary>
    public class AudioClip : Object
    {
        public float length { get; set; } = 1f;
    }

    public class AudioListener : Behaviour
    {
    }

    public class AudioSource : Behaviour
    {
        double playingUntil = double.NegativeInfinity;

        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public bool mute { get; set; }
        [field: SerializeField] public float spatialBlend { get; set; }
        [field: SerializeField] public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>The clips started with PlayOneShot, in order.</summary>
        public System.Collections.Generic.List<AudioClip> OneShots { get; } = new System.Collections.Generic.List<AudioClip>();

        public bool isPlaying => enabled && gameObject.activeInHierarchy && (loop && playingUntil > double.NegativeInfinity || Time.timeD < playingUntil);

        public void Play()
        {
            if (clip == null) return;
            playingUntil = Time.timeD + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch));
        }

        public void Stop() => playingUntil = double.NegativeInfinity;

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            OneShots.Add(clip);
        }
    }
}
