/*
 * Spreads network sync of active-state objects across syncer network objects, each holding up to
 * 64 states. When a new room loads and no syncer exists yet, it gathers every
 * SpacesNetworkActiveState in the scene, inactive ones included, and spawns enough syncers,
 * filling each one's fixed slot array before it is spawned. States that appear later go through
 * SpawnStuffDuringRuntime, which offers the state to existing syncers with spare capacity one at a
 * time, waiting for each answer. Only if none accepts it does it spawn a new syncer holding just
 * that state.
 */
using System.Collections;
using Fusion;
using Melritec.Spaces;
using UnityEngine;

namespace Spaces
{
    public class SpacesNetworkActiveStateSyncSpawner : MonoBehaviour
    {
        public GameObject spacesNetworkActiveStateSyncPrefab;
        /// <summary>
        /// Size of the slot array each syncer receives, and also the divisor that decides how many
        /// syncers the scene gets.
        /// </summary>
        public const int ACTIVE_STATES_PER_SYNCER = 64;

        private void Start()
        {
            RoomController.instance.OnNewRoomLoaded += SpawnStuff;
        }

        private void SpawnStuff()
        {
            // if there is already a syncer skip auto spawning and rely on RuntimeSpawning
            if (FindObjectsOfType<SpacesNetworkActiveStateSyncFusion>().Length > 0)
                return;

            NetworkRunner runner = FindObjectOfType<NetworkRunner>();

            // find all the active states and spawn syncers
            SpacesNetworkActiveState[] states = FindObjectsByType<SpacesNetworkActiveState>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (states != null)
            {
                int numSyncers = 1;
                if (states.Length > ACTIVE_STATES_PER_SYNCER)
                {
                    // Example: 100 states give 100 / 64 + 1 = 2 syncers, while 64 or fewer keep
                    // the single syncer set above, and an empty scene still spawns one syncer.
                    numSyncers = states.Length / ACTIVE_STATES_PER_SYNCER + 1;
                }
                for (int i = 0; i < numSyncers; i++)
                {
                    // The before-spawn callback hands the syncer its slice of states before the
                    // object exists on the network.
                    runner.Spawn(spacesNetworkActiveStateSyncPrefab, null, null, null, (runner, obj) => { InitializeOnBeforeSpawned(obj, states, i); });
                }
            }
        }

        private void InitializeOnBeforeSpawned(NetworkObject obj, SpacesNetworkActiveState[] spacesNetworkActiveStates, int i)
        {
            var syncer = obj.GetComponent<SpacesNetworkActiveStateSyncFusion>();
            PopulateSyncer(spacesNetworkActiveStates, i, syncer);
        }

        private static void PopulateSyncer(SpacesNetworkActiveState[] spacesNetworkActiveStates, int i, SpacesNetworkActiveStateSyncFusion syncer)
        {
            SpacesNetworkActiveState[] currentStates = new SpacesNetworkActiveState[ACTIVE_STATES_PER_SYNCER];
            for (int j = 0; j < ACTIVE_STATES_PER_SYNCER; j++)
            {
                // Syncer i reads the block starting at i * 64, so with 100 states syncer 1 copies
                // indices 64 to 99 into slots 0 to 35 and leaves slots 36 to 63 null.
                int currentStateIndex = i * ACTIVE_STATES_PER_SYNCER + j;
                if (currentStateIndex < spacesNetworkActiveStates.Length)
                {
                    currentStates[j] = spacesNetworkActiveStates[currentStateIndex];
                }
            }
            syncer.Setup(currentStates);
        }

        #region RuntimeSpawning
        /// <summary>
        /// This function is part of a callback used to spawn new stuff during runtime.
        /// </summary>
        /// <param name="newState">the new active state which need to me synced</param>
        public void SpawnStuffDuringRuntime(SpacesNetworkActiveState newState)
        {
            StartCoroutine(AddActiveStateToSyncer(newState));
        }

        private IEnumerator AddActiveStateToSyncer(SpacesNetworkActiveState newState)
        {
            // Syncers are tried in the order this lookup returns them, and only those reporting
            // capacity are asked.
            var syncers = FindObjectsOfType<SpacesNetworkActiveStateSyncFusion>();

            bool added = false;
            foreach (var syncer in syncers)
            {
                Debug.Log("Syncer " + syncer.name + " has capacity: " + syncer.hasCapacity);
                if (syncer.hasCapacity)
                {
                    // check if there is room
                    bool callbackReceived = false;

                    syncer.AddActiveState(newState, (success) =>
                    {
                        added = success;
                        callbackReceived = true;
                    });

                    // The coroutine pauses until the syncer answers through the callback whether
                    // it took the state, and a refusal moves on to the next syncer with capacity.
                    yield return new WaitUntil(() => callbackReceived);

                    if (added)
                    {
                        Debug.Log("Successfully added to existing syncer");
                        yield break;
                    }
                }
            }

            // unable to add to existing syncer, create new one
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            if (runner == null)
            {
                Debug.LogError("No NetworkRunner found. Cannot create new syncer.");
                yield break;
            }

            NetworkObject newSyncerObject = null;
            Debug.Log("Atempting to spawn new syncer.");
            runner.Spawn(spacesNetworkActiveStateSyncPrefab, null, null, null, (runner, obj) => { newSyncerObject = obj; });

            // newSyncerObject is set only inside the before-spawn callback, so the wait ends once
            // Spawn has produced the object.
            yield return new WaitUntil(() => newSyncerObject != null);
            var newSyncer = newSyncerObject.GetComponent<SpacesNetworkActiveStateSyncFusion>();
            if (newSyncer == null)
            {
                Debug.LogError("Failed to get SpacesNetworkActiveStateSyncFusion component from new syncer.");
                yield break;
            }
            
            // A syncer spawned here gets a one-slot array holding only the new state.
            SpacesNetworkActiveState[] states = new SpacesNetworkActiveState[1];
            states[0] = newState;
            
            newSyncer.Setup(states);

        }
        #endregion RuntimeSpawning
    }
}
