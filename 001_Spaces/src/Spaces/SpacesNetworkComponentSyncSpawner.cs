/*
 * Creates one component-sync network object for each scene identity that carries a
 * SpacesNetworkComponent, and links it to that identity. On every new room load it spawns these
 * for all such identities, inactive ones included, unless a component syncer already exists.
 * Identities that appear later are passed to SpawnStuffDuringRuntime, which checks them and uses
 * the same spawn path.
 */
using Fusion;
using UnityEngine;

namespace Spaces
{
    public class SpacesNetworkComponentSyncSpawner : MonoBehaviour
    {
        public GameObject spacesNetworkComponentSyncPrefab;
        private void Start()
        {
            RoomController.instance.OnNewRoomLoaded += SpawnStuff;
        }

        private void SpawnStuff()
        {
            // skip when there is a instance already - relying on RuntimeSpawning
            if (FindObjectsOfType<Fusion.SpacesNetworkComponentSyncFusion>().Length > 0)
                return;

            NetworkRunner runner = FindObjectOfType<NetworkRunner>();

            // find all Identities
            Melritec.Spaces.SpacesNetworkIdentity[] identities = FindObjectsOfType<Melritec.Spaces.SpacesNetworkIdentity>(true);

            // spawn syncer for every identity
            if (identities != null)
            {
                foreach (var identity in identities)
                {
                    // Identities without a SpacesNetworkComponent get no syncer.
                    if (identity.GetComponent<Melritec.Spaces.SpacesNetworkComponent>() == null)
                        continue;

                    SpawnAndConnect(runner, identity);
                }
            }
        }

        #region Spawning
        private void SpawnAndConnect(NetworkRunner runner, Melritec.Spaces.SpacesNetworkIdentity spacesNetworkIdentity)
        {
            // InitNetId runs in the before-spawn callback, so the syncer is tied to its identity
            // before it is on the network. The returned object is then renamed with the SYNCER
            // prefix and the identity's name.
            runner.Spawn(spacesNetworkComponentSyncPrefab, null, null, null, (a, syncer) =>
            {
                Fusion.SpacesNetworkComponentSyncFusion syncFusion = syncer.GetComponent<Fusion.SpacesNetworkComponentSyncFusion>();
                syncFusion.InitNetId(spacesNetworkIdentity);
            }).name = "SYNCER - " + spacesNetworkIdentity.name;
        }

        public void SpawnStuffDuringRuntime(Melritec.Spaces.SpacesNetworkIdentity identity)
        {
            if (identity == null)
            {
                Debug.LogError("Identity is null!", this);
                return;
            }
            // Same requirement as the room-load path: an identity without a SpacesNetworkComponent
            // is logged and skipped.
            if (identity.GetComponent<Melritec.Spaces.SpacesNetworkComponent>() == null)
            {
                Debug.LogError("Component is null!", this);
                return;
            }
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            SpawnAndConnect(runner, identity);
        }

        #endregion Spawning
    }
}
