// Stand-in for Photon Voice's Fusion integration (Photon.Voice.Fusion): the voice client that the network session carries.
using Photon.Voice.Unity;

namespace Photon.Voice.Fusion
{
    /// <summary>The voice connection that follows the Fusion session.</summary>
    public class FusionVoiceClient : VoiceConnection
    {
    }
}
