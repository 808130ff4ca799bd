/*
 * Lets an object spawned at runtime on one peer be recreated and removed on every other peer. The
 * authority calls Setup to give the object fresh network and pooled-component IDs and to record
 * its spawnable Guid and pose in networked properties. When Fusion spawns this behaviour, the
 * authority creates the per-kind syncers for the object. Other peers use the Guid to spawn their
 * own copy at the recorded pose and register it under the same IDs. On despawn the authority
 * removes the syncers tied to those IDs, while other peers despawn their copy.
 */
using Fusion;
using Melritec.Spaces;
using Melritec.Spaces.Common.Playmaker;
using System;
using UnityEngine;

namespace Spaces.Fusion
{
    public class SpacesNetworkSpawnableSyncFusion : NetworkBehaviour
    {
        /// <summary>
        /// Set only by Setup, so it stays null on peers that never call it.
        /// </summary>
        private Spaces.SpacesNetworkSpawnable spawnable;

        public uint NetworkIdSync => networkIdSync;

        [Networked][field: SerializeField] private uint networkIdSync { get; set; }
        [Networked][field: SerializeField] private uint pooledComponentIdSync { get; set; }
        /// <summary>
        /// Identifies which prefab-table entry remote peers must spawn; the pose below is the
        /// identity's world pose at Setup and is read only by RemoteSetup.
        /// </summary>
        [Networked][field: SerializeField] private Guid spawnableIdSync { get; set; }
        [Networked] private Vector3 positionSync { get; set; }
        [Networked] private Quaternion rotationSync { get; set; }

        /// <summary>
        /// Fusion calls this once the network object exists on a peer. Peers without authority only
        /// rebuild the object and return. The authority creates the syncers, and that step relies
        /// on the network ID that Setup stored earlier.
        /// </summary>
        public override void Spawned()
        {
            if (!HasStateAuthority)
            {
                RemoteSetup();
                return;
            }
            SpawnComponentSyncers();
        }

        /// <summary>
        /// Meant to run on the authority before Spawned, so that SpawnComponentSyncers can find the
        /// identity by its new ID. Without a spawnable component it logs an error and returns
        /// before any networked property is written. A pooled-component ID is always generated and
        /// replicated, even when the identity has no pooled component to register it on.
        /// </summary>
        public void Setup(Melritec.Spaces.SpacesNetworkIdentity spacesNetworkIdentity)
        {
            spawnable = spacesNetworkIdentity.GetComponent<Spaces.SpacesNetworkSpawnable>();
            if (spawnable == null)
            {
                Debug.LogError("Spawnable is null!", this);
                return;
            }

            networkIdSync = Melritec.Spaces.SpacesNetworkIdentity.GenerateUniqueID();
            spacesNetworkIdentity.SpawnedDuringRuntime(networkIdSync);

            pooledComponentIdSync = Melritec.Spaces.SpacesNetworkPooledComponent.GenerateUniqueID();
            if (spacesNetworkIdentity.TryGetComponent(out Melritec.Spaces.SpacesNetworkPooledComponent spacesNetworkPooledComponent))
            {
                spacesNetworkPooledComponent.SpawnedDuringRuntime(pooledComponentIdSync);
            }

            spawnableIdSync = spawnable.spawnableId;
            positionSync = spacesNetworkIdentity.transform.position;
            rotationSync = spacesNetworkIdentity.transform.rotation;
        }

        /// <summary>
        /// Each component kind found on the identity is handed to its own spawner, located with
        /// FindFirstObjectByType, so that spawner has to exist in the scene whenever its kind is
        /// present. The active-state spawner receives the component itself; the other spawners
        /// receive the identity. If no identity is registered under the replicated ID, nothing is
        /// created and an error is logged.
        /// </summary>
        private void SpawnComponentSyncers()
        {
            Melritec.Spaces.SpacesNetworkIdentity targetIdentity = Melritec.Spaces.SpacesNetworkIdentity.GetByID(networkIdSync);

            if (targetIdentity != null)
            {
                gameObject.name = "Spawnable-SYNCER - " + targetIdentity.name;

                Melritec.Spaces.SpacesNetworkComponent spacesNetworkComponent = targetIdentity.GetComponent<Melritec.Spaces.SpacesNetworkComponent>();
                Melritec.Spaces.Common.Playmaker.SpacesNetworkPlayMakerFSM spacesNetworkPlayMakerFSM = targetIdentity.GetComponent<Melritec.Spaces.Common.Playmaker.SpacesNetworkPlayMakerFSM>();
                Melritec.Spaces.ISpacesNetworkVariable spacesNetworkVariable = targetIdentity.GetComponent<Melritec.Spaces.ISpacesNetworkVariable>();
                Melritec.Spaces.SpacesNetworkActiveState spacesNetworkActiveState = targetIdentity.GetComponent<Melritec.Spaces.SpacesNetworkActiveState>();
                Melritec.Spaces.ISpacesNetworkEvent spacesNetworkEvent = targetIdentity.GetComponent<Melritec.Spaces.ISpacesNetworkEvent>();

                if (spacesNetworkComponent != null)
                {
                    UnityEngine.Object.FindFirstObjectByType<Spaces.SpacesNetworkComponentSyncSpawner>().SpawnStuffDuringRuntime(targetIdentity);
                }
                if (spacesNetworkPlayMakerFSM != null)
                {
                    UnityEngine.Object.FindFirstObjectByType<PlayMakerFSMSyncSpawner>().SpawnStuffDuringRuntime(targetIdentity);
                }
                if (spacesNetworkVariable != null)
                {
                    UnityEngine.Object.FindFirstObjectByType<Spaces.SpacesNetworkVariableSyncSpawner>().SpawnStuffDuringRuntime(targetIdentity);
                }
                if (spacesNetworkActiveState != null)
                {
                    UnityEngine.Object.FindFirstObjectByType<Spaces.SpacesNetworkActiveStateSyncSpawner>().SpawnStuffDuringRuntime(spacesNetworkActiveState);
                }
                if (spacesNetworkEvent != null)
                {
                    UnityEngine.Object.FindFirstObjectByType<Spaces.SpacesNetworkEventSyncSpawner>().SpawnStuffDuringRuntime(targetIdentity);
                }
            }
            else
            {
                Debug.LogError("Identity is null! Could not find ID: " + networkIdSync, this);
            }
        }

        /// <summary>
        /// Scans every spawn controller's prefab table for the first entry whose Guid matches the
        /// replicated one. The inner break ends one table's scan, and the outer break stops at the
        /// first controller that had a match. For example, with controllers A and B where only B
        /// lists the Guid, A's scan finds nothing and B spawns the copy. With no match anywhere,
        /// nothing is spawned and the method returns without a message.
        /// </summary>
        public void RemoteSetup()
        {
            Spaces.SpacesNetworkRuntimeSpawnController[] spacesNetworkRuntimeSpawnControllers = UnityEngine.Object.FindObjectsByType<Spaces.SpacesNetworkRuntimeSpawnController>(FindObjectsSortMode.None);
            Spaces.SpacesNetworkSpawnable spawnableToSpawn = null;
            Melritec.Spaces.SpacesNetworkIdentity spawnedIdentity = null;
            foreach (var controller in spacesNetworkRuntimeSpawnControllers)
            {
                foreach (var sns in controller.prefabTable.spacesNetworkSpawnables)
                {
                    if (sns.spawnableId == spawnableIdSync)
                    {
                        spawnableToSpawn = sns;
                        break;
                    }
                }

                if (spawnableToSpawn != null)
                {
                    spawnedIdentity = controller.SpawnPrefabRemote(spawnableToSpawn, positionSync, rotationSync);
                    break;
                }
            }

            // Registering the copy under the authority's IDs rather than new ones lets both peers
            // look the object up by the same values.
            if (spawnedIdentity != null)
            {
                spawnedIdentity.SpawnedDuringRuntime(networkIdSync);
                if (spawnedIdentity.TryGetComponent(out Melritec.Spaces.SpacesNetworkPooledComponent spacesNetworkPooledComponent))
                {
                    spacesNetworkPooledComponent.SpawnedDuringRuntime(pooledComponentIdSync);
                }
            }
        }

        /// <summary>
        /// Searches the scene for every syncer of each kind and despawns those whose NetworkId
        /// equals this object's network ID. Active-state syncers are matched through the
        /// pooled-component ID instead, and each is despawned only when HoldsOnly reports true for
        /// that ID.
        /// </summary>
        private void DespawnComponentSyncers(NetworkRunner runner)
        {
            SpacesNetworkComponentSyncFusion[] spacesNetworkComponentSyncFusions = UnityEngine.Object.FindObjectsByType<SpacesNetworkComponentSyncFusion>(FindObjectsSortMode.None);

            foreach (var spacesNetworkComponentSyncFusion in spacesNetworkComponentSyncFusions)
            {
                if (spacesNetworkComponentSyncFusion.NetworkId == networkIdSync)
                {
                    runner.Despawn(spacesNetworkComponentSyncFusion.Object);
                }
            }
            PlayMakerFsmSyncFusion[] playMakerFsmSyncFusions = UnityEngine.Object.FindObjectsByType<PlayMakerFsmSyncFusion>(FindObjectsSortMode.None);

            foreach (var playMakerFsmSyncFusion in playMakerFsmSyncFusions)
            {
                if (playMakerFsmSyncFusion.NetworkId == networkIdSync)
                {
                    runner.Despawn(playMakerFsmSyncFusion.Object);
                }
            }
            SpacesNetworkVariableSyncFusion[] spacesNetworkVariableSyncFusions = UnityEngine.Object.FindObjectsByType<SpacesNetworkVariableSyncFusion>(FindObjectsSortMode.None);

            foreach (var spacesNetworkVariableSyncFusion in spacesNetworkVariableSyncFusions)
            {
                if (spacesNetworkVariableSyncFusion.NetworkId == networkIdSync)
                {
                    runner.Despawn(spacesNetworkVariableSyncFusion.Object);
                }
            }
            SpacesNetworkEventSyncFusion[] spacesNetworkEventSyncFusions = UnityEngine.Object.FindObjectsByType<SpacesNetworkEventSyncFusion>(FindObjectsSortMode.None);

            foreach (var spacesNetworkEventSyncFusion in spacesNetworkEventSyncFusions)
            {
                if (spacesNetworkEventSyncFusion.NetworkId == networkIdSync)
                {
                    runner.Despawn(spacesNetworkEventSyncFusion.Object);
                }
            }
            Melritec.Spaces.SpacesNetworkActiveStateSyncFusion[] spacesNetworkActiveStateSyncFusions = UnityEngine.Object.FindObjectsByType<Melritec.Spaces.SpacesNetworkActiveStateSyncFusion>(FindObjectsSortMode.None);

            foreach (var spacesNetworkActiveStateSyncFusion in spacesNetworkActiveStateSyncFusions)
            {
                if (spacesNetworkActiveStateSyncFusion.HoldsOnly(pooledComponentIdSync))
                {
                    runner.Despawn(spacesNetworkActiveStateSyncFusion.Object);
                }
            }
        }

        /// <summary>
        /// The authority, which created the syncers, removes them. Other peers find the controller
        /// whose prefab table holds this spawnable's Guid and have it remove their local copy,
        /// which is looked up by the replicated network ID.
        /// </summary>
        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            base.Despawned(runner, hasState);
            if (HasStateAuthority)
            {
                DespawnComponentSyncers(runner);
                return;
            }
            Spaces.SpacesNetworkRuntimeSpawnController spawnController = Spaces.SpacesNetworkRuntimeSpawnController.GetSpawnControllerForPrefab(spawnableIdSync);
            if (spawnController != null)
            {
                spawnController.DespawnSpacesNetworkSpawnableRemote(Melritec.Spaces.SpacesNetworkIdentity.GetByID(networkIdSync));
            }
            else
            {
                Debug.LogError("Spawnable not found in any prefab table referenced in any SpacesNetworkRuntimeSpawnController!", this);
            }
        }
    }

}
