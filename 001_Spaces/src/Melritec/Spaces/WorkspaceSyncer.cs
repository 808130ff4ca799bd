using System;
using Fusion;

namespace Melritec.Spaces
{
    /// <summary>
    /// Network object of a workspace session (WorkspaceSyncerPrefab). The first client in the
    /// workspace spawns it and loads the saved state; later clients find it and take the state from
    /// the network. It also holds when the workspace was last saved (UTC, round-trip format).
    /// </summary>
    public class WorkspaceSyncer : NetworkBehaviour
    {
        [Networked] public NetworkString<_32> SavedAt { get; set; }

        public void SetSavedAt()
        {
            string now = DateTime.UtcNow.ToString("o");
            if (Object.HasStateAuthority)
            {
                SavedAt = now;
            }
            else
            {
                RPC_SetSavedAt(now);
            }
        }

        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_SetSavedAt(string savedAt)
        {
            SavedAt = savedAt;
        }
    }
}
