/*
 * Tags the required AudioSource on this object with one of four audio channels.
 */
using UnityEngine;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(AudioSource))]
    public class SpacesAudioSource : MonoBehaviour
    {
	    public enum AudioChannel
	    {
		    SFX = 0,
		    Ambient = 1,
		    Voice = 2,
            Music = 3
        }

        public AudioChannel audioChannel;
    }
}
