/*
 * Mirrors runtime spawning and despawning of objects onto the network. After each room load it
 * hooks the local spawn and despawn events of the active SpacesNetworkRuntimeSpawnController
 * objects. A local spawn creates a spawnable syncer bound to the new identity. A local despawn
 * finds the syncer whose synced network id matches, takes state authority over it and despawns it,
 * and OnDestroy detaches the handlers from the controllers it can still find.
 */
using Fusion;
using System;
using System.Collections;
using UnityEngine;

namespace Spaces
{
    public class SpacesNetworkSpawnableSyncSpawner : MonoBehaviour
    {
        public GameObject spacesNetworkSpawnableSyncPrefab;
        private void Start()
        {
            // Uses OnRoomLoaded rather than OnNewRoomLoaded; only controllers found at that moment
            // get subscribed, and a repeat call (a room reload) subscribes them only once.
            RoomController.instance.OnRoomLoaded += ConnectRuntimeSpawners;
        }

        private void ConnectRuntimeSpawners(string roomName)
        {
            // FindObjectsOfType is called without the include-inactive flag, so controllers on
            // inactive objects are not hooked.
            SpacesNetworkRuntimeSpawnController[] spawners = FindObjectsOfType<SpacesNetworkRuntimeSpawnController>();
            foreach (SpacesNetworkRuntimeSpawnController spawner in spawners)
            {
                spawner.onLocallySpawned -= OnLocallySpawned;
                spawner.onLocallyDespawned -= OnLocallyDespawned;
                spawner.onLocallySpawned += OnLocallySpawned;
                spawner.onLocallyDespawned += OnLocallyDespawned;
            }
        }

        private void OnDestroy()
        {
            // Only controllers found at destroy time are unhooked, and this lookup likewise skips
            // inactive ones.
            SpacesNetworkRuntimeSpawnController[] spawners = FindObjectsOfType<SpacesNetworkRuntimeSpawnController>();
            foreach (SpacesNetworkRuntimeSpawnController spawner in spawners)
            {
                spawner.onLocallySpawned -= OnLocallySpawned;
                spawner.onLocallyDespawned -= OnLocallyDespawned;
            }
        }

        #region RuntimeSpawning
        private void OnLocallySpawned(Melritec.Spaces.SpacesNetworkIdentity identity)
        {
            if (identity == null)
            {
                Debug.LogError("Identity is null.", this);
                return;
            }

            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            // Setup binds the new syncer to the identity inside the before-spawn callback.
            runner.Spawn(spacesNetworkSpawnableSyncPrefab, null, null, null, (runner, syncer) =>
                {
                    Fusion.SpacesNetworkSpawnableSyncFusion syncFusion = syncer.GetComponent<Fusion.SpacesNetworkSpawnableSyncFusion>();
                    syncFusion.Setup(identity);
                }
            );
        }

        private void OnLocallyDespawned(Melritec.Spaces.SpacesNetworkIdentity identity)
        {
            // Despawning may have to wait several frames for state authority, so it runs as a
            // coroutine.
            StartCoroutine(OnLocallyDespawnedRoutine(identity));
        }

        private IEnumerator OnLocallyDespawnedRoutine(Melritec.Spaces.SpacesNetworkIdentity identity)
        {
            if (identity == null)
            {
                Debug.LogError("Identity is null.", this);
                yield break;
            }

            var syncers = FindObjectsByType<Fusion.SpacesNetworkSpawnableSyncFusion>(FindObjectsSortMode.None);
            foreach (var syncer in syncers)
            {
                if (syncer != null)
                {
                    // A syncer matches when its synced network id equals the identity's netId, and
                    // the first match ends the search through every exit below.
                    if (syncer.NetworkIdSync == identity.netId)
                    {
                        float waitStartTime = Time.time;

                        syncer.Object.RequestStateAuthority();
                        // Polls once per frame until authority arrives, the object disappears, or
                        // 5 seconds of Time.time pass; a request made at t = 12.0 gives up after t
                        // = 17.0.
                        while (syncer.Object != null && !syncer.Object.HasStateAuthority && Time.time - waitStartTime < 5f)
                        {
                            yield return null;
                        }

                        // A vanished network object leaves nothing to despawn.
                        if (syncer.Object == null)
                        {
                            yield break;
                        }
                        else
                        {
                            if (syncer.Object.HasStateAuthority)
                            {
                                NetworkRunner runner = FindObjectOfType<NetworkRunner>();
                                // Despawn is called only while this peer holds state authority;
                                // otherwise the failure is logged and the syncer stays.
                                runner.Despawn(syncer.Object);
                            }
                            else
                            {
                                Debug.LogError("Could not get state authority for despawning.", this);
                            }
                        }
                        yield break;
                    }
                }
            }
        }

        #endregion RuntimeSpawning
    }

}
