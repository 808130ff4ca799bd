// Stand-in for Photon Voice's Unity components (Photon.Voice.Unity): the recorder with its microphone, the voice connection that holds it, the speaker of a remote player's voice and the screen-sharing recorder; plus the UtilityScripts namespace the files import.
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Voice.Unity
{
    /// <summary>Records the local microphone.</summary>
    public class Recorder : MonoBehaviour
    {
        public enum MicType
        {
            Unity,
            Photon
        }

        sealed class StandInLogger : ILogger
        {
        }

        [SerializeField]
        private MicType microphoneType = MicType.Unity;

        public MicType MicrophoneType
        {
            get => microphoneType;
            set => microphoneType = value;
        }

        public ILogger Logger { get; } = new StandInLogger();

        /// <summary>The microphone recorded from.</summary>
        public DeviceInfo MicrophoneDevice { get; set; }
    }

    /// <summary>The microphones as Unity lists them.</summary>
    public class AudioInEnumerator : DeviceEnumerator
    {
        public AudioInEnumerator(ILogger logger) : base(logger)
        {
        }
    }

    /// <summary>The connection to the voice service; its primary recorder is the local voice.</summary>
    public class VoiceConnection : MonoBehaviour
    {
        [SerializeField]
        private Recorder primaryRecorder;

        public Recorder PrimaryRecorder
        {
            get => primaryRecorder;
            set => primaryRecorder = value;
        }
    }

    /// <summary>
    /// Plays the voice of a remote player: the player whose copy holds it (an object or parent named
    /// "Prefab(NAME)", as the Fusion stand-in names a remote player's objects) while that player
    /// transmits (the host's "voice NAME on").
    /// </summary>
    public class Speaker : MonoBehaviour
    {
        public bool IsPlaying
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    string name = t.name;
                    int open = name.LastIndexOf('(');
                    if (open < 0 || !name.EndsWith(")")) continue;
                    string player = name.Substring(open + 1, name.Length - open - 2);
                    if (StandIn.Services.Transmitting.Contains(player)) return true;
                }
                return false;
            }
        }
    }

    /// <summary>The screen-sharing add-on's recorder: captures one desktop (uWindowCapture).</summary>
    public class uWindowCaptureRecorder : MonoBehaviour
    {
        [SerializeField]
        private int desktopIndex;

        public int DesktopIndex
        {
            get => desktopIndex;
            set => desktopIndex = value;
        }
    }
}

namespace Photon.Voice.Unity.UtilityScripts
{
    /// <summary>Connects and joins on start; the namespace exists for the files' using lines.</summary>
    public class ConnectAndJoin : MonoBehaviour
    {
    }
}
