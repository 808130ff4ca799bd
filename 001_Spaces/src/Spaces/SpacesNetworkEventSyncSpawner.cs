/*
 * Creates one event-sync network object for each scene identity that has an ISpacesNetworkEvent
 * component, and binds it to that identity. Each new room load spawns these for all matching
 * identities, inactive ones included, unless an event syncer is already present. Identities added
 * later come through SpawnStuffDuringRuntime, which rejects null identities and ones without the
 * component before spawning.
 */
using Fusion;
using UnityEngine;
using Melritec.Spaces;

namespace Spaces
{
    public class SpacesNetworkEventSyncSpawner : MonoBehaviour
    {
        public GameObject spacesNetworkEventSyncPrefab;
        private void Start()
        {
            RoomController.instance.OnNewRoomLoaded += SpawnStuff;
        }

        private void SpawnStuff()
        {
            // skip when there is a instance already - relying on RuntimeSpawning
            if (FindObjectsOfType<Fusion.SpacesNetworkEventSyncFusion>().Length > 0)
                return;

            NetworkRunner runner = FindObjectOfType<NetworkRunner>();

            // find all Identities
            SpacesNetworkIdentity[] identities = FindObjectsOfType<SpacesNetworkIdentity>(true);

            // spawn syncer for every identity
            if (identities != null)
            {
                foreach (var identity in identities)
                {
                    // Only identities that carry an ISpacesNetworkEvent component are synced.
                    if (identity.GetComponent<ISpacesNetworkEvent>() == null)
                        continue;

                    SpawnAndConnect(runner, identity);
                }
            }
        }

        #region Spawning
        private void SpawnAndConnect(NetworkRunner runner, SpacesNetworkIdentity spacesNetworkIdentity)
        {
            // The before-spawn callback calls InitNetId with the identity. The spawned object is
            // named with an EVENT-SYNCER prefix plus the identity's name, unlike the plain SYNCER
            // prefix used by the component and variable syncers.
            runner.Spawn(
                spacesNetworkEventSyncPrefab, 
                null, 
                null, 
                null, 
                (a, syncer) =>
                {
                    Fusion.SpacesNetworkEventSyncFusion syncFusion = syncer.GetComponent<Fusion.SpacesNetworkEventSyncFusion>();
                    syncFusion.InitNetId(spacesNetworkIdentity);
                }
            ).name = "EVENT-SYNCER - " + spacesNetworkIdentity.name;
        }

        public void SpawnStuffDuringRuntime(SpacesNetworkIdentity identity)
        {
            if (identity == null)
            {
                Debug.LogError("Identity is null!", this);
                return;
            }
            // Mirrors the room-load filter, so runtime identities must also carry an
            // ISpacesNetworkEvent component.
            if (identity.GetComponent<ISpacesNetworkEvent>() == null)
            {
                Debug.LogError("No ISpacesNetworkEvent component found!", this);
                return;
            }

            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            SpawnAndConnect(runner, identity);
        }

        #endregion Spawning
    }
}
