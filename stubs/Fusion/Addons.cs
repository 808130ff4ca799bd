// Stand-in for Photon Fusion's add-on and socket namespaces the app names (Fusion.Addons.Feedback,
// Fusion.Sockets): plain holders.
using UnityEngine;

namespace Fusion.Addons.Feedback
{
    /// <summary>The object that carries the feedback sounds' AudioSource.</summary>
    public class SoundManager : MonoBehaviour
    {
    }
}

namespace Fusion.Sockets
{
    /// <summary>A network address; the namespace exists for the files' using lines.</summary>
    public struct NetAddress
    {
    }
}
