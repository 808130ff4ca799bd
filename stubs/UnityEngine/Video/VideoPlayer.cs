// Stand-in for the Unity engine's video player (UnityEngine.Video): it holds its settings; Prepare
// completes in the next frame for a set URL (errorReceived for none); nothing is decoded.
using System;
using System.Collections.Generic;

namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        readonly Dictionary<ushort, AudioSource> targetAudioSources = new Dictionary<ushort, AudioSource>();
        string m_Url = "";

        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;

        [field: SerializeField] public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        [field: SerializeField] public RenderTexture targetTexture { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;

        public string url
        {
            get => m_Url;
            set
            {
                if (m_Url == value) return;
                m_Url = value ?? "";
                isPrepared = false;
                isPlaying = false;
            }
        }

        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => targetAudioSources[trackIndex] = source;

        /// <summary>
        /// The URL is never opened, so any non-empty URL prepares successfully; the real player
        /// raises errorReceived for a file or address it cannot open.
        /// </summary>
        public void Prepare()
        {
            string preparing = m_Url;
            var op = new AsyncOperation();
            op.advance = o =>
            {
                if (this == null || preparing != m_Url) return true;
                if (string.IsNullOrEmpty(m_Url))
                {
                    errorReceived?.Invoke(this, "VideoPlayer cannot play url: no URL set");
                    return true;
                }
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                return true;
            };
            StandIn.Runtime.AddOperation(op);
        }

        public void Play()
        {
            if (!isPrepared) Prepare();
            isPlaying = true;
        }


        public void Stop()
        {
            isPlaying = false;
            isPrepared = false;
        }
    }
}
