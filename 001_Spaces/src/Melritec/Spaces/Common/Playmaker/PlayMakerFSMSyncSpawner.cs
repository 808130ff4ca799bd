/*
 * Spawns, through the scene's first NetworkRunner, one sync object from playMakerFsmSyncPrefab for
 * a given identity, and names it after that identity.
 */
using Fusion;
using UnityEngine;

namespace Melritec.Spaces.Common.Playmaker
{
    /// <summary>
    /// Spawns a PlayMakerFsmSyncFusion for an identity that carries a SpacesNetworkPlayMakerFSM.
    /// </summary>
    public class PlayMakerFSMSyncSpawner : MonoBehaviour
    {
        public GameObject playMakerFsmSyncPrefab;

        public void SpawnStuffDuringRuntime(SpacesNetworkIdentity identity)
        {
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            runner.Spawn(playMakerFsmSyncPrefab, null, null, null, (a, syncer) =>
            {
                // Runs as Fusion's before-spawn callback, so NetworkId already holds the
                // identity's netId when the object's Spawned runs.
                syncer.GetComponent<PlayMakerFsmSyncFusion>().NetworkId = identity.netId;
            }).name = "FSM-SYNCER - " + identity.name;
        }
    }
}
