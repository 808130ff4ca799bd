using Fusion;

namespace Melritec.Spaces.Common.Playmaker
{
    /// <summary>
    /// The syncer of a SpacesNetworkPlayMakerFSM, bound to its identity by NetworkId.
    /// </summary>
    public class PlayMakerFsmSyncFusion : NetworkBehaviour
    {
        [Networked]
        public uint NetworkId { get; set; }
    }
}
