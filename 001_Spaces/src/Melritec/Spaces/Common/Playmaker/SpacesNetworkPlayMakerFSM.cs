using UnityEngine;

namespace Melritec.Spaces.Common.Playmaker
{
    /// <summary>
    /// Marks a network identity whose PlayMaker state machine is synced; a runtime spawn of such an
    /// identity asks the PlayMakerFSMSyncSpawner for its syncer.
    /// </summary>
    public class SpacesNetworkPlayMakerFSM : MonoBehaviour
    {
    }
}
