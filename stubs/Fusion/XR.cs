// Stand-in for Photon's Fusion XR add-ons (Fusion.XR.Shared, Fusion.XR.Shared.Rig, Fusion.XR.Zone):
// waiting for state authority, the hardware rig and hands, and voice zones; plain holders.
using System.Threading.Tasks;
using UnityEngine;

namespace Fusion.XR.Shared
{
    public static class NetworkObjectExtensions
    {
        /// <summary>Requests state authority and completes with whether it is held within maxWaitTime seconds.</summary>
        public static Task<bool> WaitForStateAuthority(this NetworkObject o, float maxWaitTime = 8)
        {
            return StandIn.Network.WaitForStateAuthority(o, maxWaitTime);
        }
    }
}

namespace Fusion.XR.Shared.Rig
{
    /// <summary>The local (non-networked) rig whose head and hands a networked rig follows.</summary>
    public class HardwareRig : MonoBehaviour
    {
    }

    /// <summary>A hand of the hardware rig.</summary>
    public class HardwareHand : MonoBehaviour
    {
    }
}

namespace Fusion.XR.Zone
{
    /// <summary>A voice zone: players inside it talk in its Photon Voice interest group.</summary>
    public class Zone : MonoBehaviour
    {
        public byte PhotonVoiceInterestGroup;
        public float size;
    }
}
