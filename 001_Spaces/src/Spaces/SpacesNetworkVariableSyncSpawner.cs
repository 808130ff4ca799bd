/*
 * Creates one variable-sync network object for each scene identity that has an
 * ISpacesNetworkVariable component, and ties it to that identity. Each new room load spawns these
 * for all such identities, inactive included, unless a variable syncer already exists. Identities
 * created later are passed to SpawnStuffDuringRuntime, which rejects null identities or ones
 * without the component and then uses the same spawn path.
 */
using Fusion;
using UnityEngine;

namespace Spaces
{
    public class SpacesNetworkVariableSyncSpawner : MonoBehaviour
    {
        public GameObject spacesNetworkVariableSyncPrefab;
        private void Start()
        {
            RoomController.instance.OnNewRoomLoaded += SpawnStuff;
        }

        private void SpawnStuff()
        {
            // if there is already a syncer skip auto spawning and rely on RuntimeSpawning
            if (FindObjectsOfType<Fusion.SpacesNetworkVariableSyncFusion>().Length > 0)
                return;

            NetworkRunner runner = FindObjectOfType<NetworkRunner>();

            // find all Identities
            Melritec.Spaces.SpacesNetworkIdentity[] identities = FindObjectsOfType<Melritec.Spaces.SpacesNetworkIdentity>(true);

            // spawn syncer for every identity
            if(identities != null)
            {
                foreach (var identity in identities)
                {
                    // Identities lacking ISpacesNetworkVariable get no syncer.
                    if (identity.GetComponent<Melritec.Spaces.ISpacesNetworkVariable>() == null)
                        continue;

                    SpawnAndConnect(runner, identity);
                }
            }
        }

        #region Spawning
        private void SpawnAndConnect(NetworkRunner runner, Melritec.Spaces.SpacesNetworkIdentity spacesNetworkIdentity)
        {
            // InitNetId binds the syncer to the identity in the before-spawn callback. The spawned
            // object is then renamed with the SYNCER prefix and the identity's name, the same
            // prefix the component syncers use.
            runner.Spawn(spacesNetworkVariableSyncPrefab, null, null, null, (a, syncer) =>
            {
                Fusion.SpacesNetworkVariableSyncFusion syncFusion = syncer.GetComponent<Fusion.SpacesNetworkVariableSyncFusion>();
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
            if (identity.GetComponent<Melritec.Spaces.ISpacesNetworkVariable>() == null)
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
