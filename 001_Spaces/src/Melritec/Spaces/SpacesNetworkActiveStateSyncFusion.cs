using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Fusion;
using Fusion.XR.Shared;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Keeps the shown or hidden state of registered scene objects in one networked dictionary
    /// keyed by netId; only the state authority writes it, everyone else sends RPCs.
    /// </summary>
    public class SpacesNetworkActiveStateSyncFusion : NetworkBehaviour
    {
        // a dictionary that links the netId of the active state to it's active or inactive state
        [Networked(OnChanged = nameof(OnActiveStatesDictionaryChanged))][Capacity(97)] private NetworkDictionary<uint, NetworkBool> ActiveStatesDictionary => default;

        /// <summary>
        /// False when the dictionary is full, so callers can check before asking to add a state.
        /// </summary>
        public bool hasCapacity => ActiveStatesDictionary.Count < ActiveStatesDictionary.Capacity;

        /// <summary>
        /// True when the state with this netId is the only one in the dictionary, as in a syncer
        /// spawned for a single runtime state.
        /// </summary>
        public bool HoldsOnly(uint netId) => ActiveStatesDictionary.Count == 1 && ActiveStatesDictionary.ContainsKey(netId);
        
        private SpacesNetworkActiveState[] activeStates;
        public override void Spawned()
        {
            base.Spawned();

            // The authority registers its states through Setup(states); other peers only bind to
            // keys already in the dictionary and apply the networked values.
            if (!HasStateAuthority)
            {
                Setup();
                ReadValuesFromNetwork();
            }
            
            Debug.Log("SpacesNetworkActiveStateSyncFusion Spawned", gameObject);
        }
        
        /// <summary>
        /// Meant for the state authority: it writes to the networked dictionary and overwrites each
        /// state's onValueChanged. A null array throws, and a repeated netId hits a key that
        /// already exists.
        /// </summary>
        public void Setup(SpacesNetworkActiveState[] states)
        {
            activeStates = states;
            foreach (var state in activeStates)
            {
                if (state == null) continue;

                ActiveStatesDictionary.Add(state.netId, state.gameObject.activeSelf);
                
                state.onValueChanged = SendUpdateToMaster;
                state.SetCurrentStateAsOriginal();
            }
        }
        
        // find active states in the scene that are contained in our dictionary, then subscribe to their changes
        private void Setup()
        {
            var activeStatesList = new List<SpacesNetworkActiveState>();
            
            // find components with this netId
            activeStates = FindObjectsByType<SpacesNetworkActiveState>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var state in activeStates)
            {
                if (state == null) continue;
            
                if (ActiveStatesDictionary.ContainsKey(state.netId))
                {
                    state.onValueChanged = SendUpdateToMaster;
                
                    state.SetCurrentStateAsOriginal();
                    activeStatesList.Add(state);
                }
            }
            
            // Only states whose netId is in the dictionary are kept, so later lookups and reads
            // never see unregistered components.
            activeStates = activeStatesList.ToArray();
        }

        // Add a state to the dictionary so it will be synced over the network
        public async void AddActiveState(SpacesNetworkActiveState state, System.Action<bool> callback)
        {
            if (state == null)
            {
                Debug.LogError("AddActiveState failed: state is null.");
                callback?.Invoke(false);
                return;
            }

            // if we have state authority, try to insert the state into the dictionary directly
            if (HasStateAuthority)
            {
                var result = AddActiveStateInternal(state);
                Debug.Log("We have authority, result: " + result);
                callback?.Invoke(result);
                return;
            }

            // if someone else has authority,
            // send a message to them, asking them to add this state to the dictionary
            if (Object.StateAuthority != PlayerRef.None)
            {
                // Keyed by netId, so a second request for the same netId before the answer
                // replaces the first callback and the first is never called.
                pendingAddRequests[state.netId] = callback;
                RPC_RequestAddActiveState(state.netId);

                Debug.Log("We don't have authority, sending RPC.");
                return;
            }

            // if nobody has authority, request it
            await Object.WaitForStateAuthority();
            if (HasStateAuthority)
            {
                // we received authority, so just add it directly
                var result = AddActiveStateInternal(state);
                Debug.Log($"We have received authority, result: {result}");
                callback?.Invoke(result);
            }
            else
            {
                Debug.LogError("AddActiveState failed: No State Authority.");
                callback?.Invoke(false);
            }
        }

        private bool AddActiveStateInternal(SpacesNetworkActiveState state)
        {
            // A duplicate netId is rejected, so a repeated request returns false instead of
            // overwriting the stored value.
            if (ActiveStatesDictionary.ContainsKey(state.netId))
            {
                Debug.LogError($"AddActiveState failed: ActiveStatesDictionary already contains key {state.netId}", gameObject);
                return false;
            }

            if (!hasCapacity)
            {
                return false;
            }

            Debug.Log($"Adding state to ActiveStatesDictionary: {state.netId}");
            // The current activeSelf becomes the starting networked value for everyone.
            ActiveStatesDictionary.Add(state.netId, state.gameObject.activeSelf);

            // add this item to the list
            var newList = new List<SpacesNetworkActiveState>(activeStates ?? new SpacesNetworkActiveState[0]);
            newList.Add(state);
            activeStates = newList.ToArray();
            state.onValueChanged = SendUpdateToMaster;
            state.SetCurrentStateAsOriginal();

            return true;
        }

        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        private void RPC_RequestAddActiveState(uint netId, RpcInfo info = default)
        {
            Debug.Log($"RPC_RequestAddActiveState: {netId} from {info.Source} to {Object.StateAuthority} on {Object}");
            var source = info.Source;
            // The state is looked up on the authority's own scene by netId, so the same netId has
            // to exist in every client's scene.
            var state = FindStateByNetId(netId);
            if (state == null)
            {
                // FindStateByNetId failed: Send error
                Debug.LogError("RPC_RequestAddActiveState failed: Could not find state with netId " + netId);
                RPC_ResponseAddActiveState(netId, false, source);
                return;
            }
            
            bool result = AddActiveStateInternal(state);
            RPC_ResponseAddActiveState(netId, result, source);
        }

        /// <summary>
        /// The RpcTarget parameter sends the answer only to the player who asked.
        /// </summary>
        [Rpc(RpcSources.StateAuthority, RpcTargets.Proxies)]
        private void RPC_ResponseAddActiveState(uint netId, bool result, [RpcTarget] PlayerRef targetPlayer, RpcInfo info = default)
        {
            Debug.Log($"RPC_ResponseAddActiveState: {netId} to {targetPlayer} on {Object}");
            if (pendingAddRequests.TryGetValue(netId, out var callback))
            {
                callback?.Invoke(result);
                pendingAddRequests.Remove(netId);
            }
        }
        
        private SpacesNetworkActiveState FindStateByNetId(uint netId)
        {
            // first check activeStates, which are visible components
            if (activeStates != null)
            {
                foreach (var state in activeStates)
                {
                    if (state != null && state.netId == netId)
                    {
                        return state;
                    }
                }
            }
            
            // second check the scene, which checks for inactive objects as well
            var allStates = FindObjectsOfType<SpacesNetworkActiveState>(true);
            foreach (var state in allStates)
            {
                if (state != null && state.netId == netId)
                {
                    return state;
                }
            }
            
            return null;
        }

        private Dictionary<uint, Action<bool>> pendingAddRequests = new Dictionary<uint, Action<bool>>();

        /// <summary>
        /// If nobody holds authority, this peer tries to take it and write the value directly;
        /// otherwise the change goes to the current authority.
        /// </summary>
        private async void SendUpdateToMaster(bool value, uint netId)
        {
            if (Object.StateAuthority == PlayerRef.None)
            {
                await Object.WaitForStateAuthority();
                if (HasStateAuthority)
                {
                    UpdateValue(value, netId);
                }
                else
                {
                    Debug.LogWarning($"Failed to get authority for {nameof(SpacesNetworkActiveStateSyncFusion)}.");
                }
            }
            else
            {
                RPC_SendUpdateToMaster(value, netId);
            }
        }

        // RPC IMPLEMENTATION
        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        private void RPC_SendUpdateToMaster(bool value, uint netId)
        {
            UpdateValue(value, netId);
        }
        // END RPC IMPLEMENTATION

        private void UpdateValue(bool value, uint id)
        {
            // Unregistered ids are logged and ignored so a change can never add a key outside
            // AddActiveStateInternal.
            if (ActiveStatesDictionary.ContainsKey(id))
            {
                ActiveStatesDictionary.Set(id, value);
            }
            else
            {
                Debug.LogError($"ActiveStatesDictionary does not contain key: {id}", gameObject);
            }
        }

        [UnityEngine.Scripting.Preserve]
        protected static void OnActiveStatesDictionaryChanged(Changed<SpacesNetworkActiveStateSyncFusion> changed)
        {
            Debug.Log($"OnActiveStatesDictionaryChanged: {changed.Behaviour.gameObject.name} {changed.Behaviour.ActiveStatesDictionary.Count} items.");
            
            // Holds the netIds that are already bound, so existing states are not subscribed or
            // reset again.
            var currentStates = new HashSet<uint>(); // Track currently subscribed states
            // build the hash of existing states
            if (changed.Behaviour.activeStates != null)
            {
                foreach (var state in changed.Behaviour.activeStates)
                {
                    if (state != null)
                    {
                        currentStates.Add(state.netId);
                    }
                }
            }

            var activeStatesList = new List<SpacesNetworkActiveState>();
            
            // find components with this netId
            var activeStates = FindObjectsByType<SpacesNetworkActiveState>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var state in activeStates)
            {
                if (state == null) continue;

                if (changed.Behaviour.ActiveStatesDictionary.ContainsKey(state.netId))
                {
                    // if a new state has a matching netId, add the subscription
                    if (!currentStates.Contains(state.netId))
                    {
                        Debug.Log($"Subscribing to state: {state.netId}");
                        state.onValueChanged = changed.Behaviour.SendUpdateToMaster;
                        state.SetCurrentStateAsOriginal();
                    }
                    
                    // add the state to the list
                    activeStatesList.Add(state);
                }
            }
            
            changed.Behaviour.activeStates = activeStatesList.ToArray();

            // apply the values after the list is created, otherwise isNetworked value will not be up to date
            changed.Behaviour.ReadValuesFromNetwork();
        }

        /// <summary>
        /// Throws if activeStates is still null; Setup or the change handler has to fill it first.
        /// </summary>
        private void ReadValuesFromNetwork()
        {
            foreach (var state in activeStates)
            {
                if (state == null)
                {
                    continue;
                }

                // Pushes the networked bool into each local state, so every peer shows the same
                // thing.
                if (ActiveStatesDictionary.TryGet(state.netId, out var value))
                {
                    state.NetworkToLocal(value);
                }
                else
                {
                    Debug.LogError($"ActiveStatesDictionary does not contain key: {state.netId}", gameObject);
                }
            }
        }
    }
}
