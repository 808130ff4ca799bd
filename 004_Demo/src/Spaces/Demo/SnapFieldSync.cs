/*
 * Keeps a SnapField's snapped item in step across a Fusion session through one networked
 * NetworkId. When the local SnapField places an item this peer holds authority over, the id is
 * written once this behaviour has state authority. Fusion's change callback then runs
 * UpdateSnappedObject on every peer, which either resolves the id and snaps that object remotely
 * or, for a zero id, releases the item. A local removal clears the id directly on the state
 * authority, or asks the state authority to release through an RPC. A Raw id of 0 means that
 * nothing is snapped.
 */
using System;
using Fusion;
using Pritatec;
using Spaces.Fusion;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;
using Debug = UnityEngine.Debug;

namespace Spaces.Demo
{
    [RequireComponent(typeof(SnapField))]
    public class SnapFieldSync : NetworkBehaviour
    {
        public SnapField snapfield;

        // Serializable for Editor Significance, cant change declared type, as this is the surface used by the Networking.
        [SerializeField]
        private NetworkId _SnappedObjectSync = default;

        // Actual Property
        [Networked(OnChanged = nameof(SnappedObjectSyncChanged))]
        public NetworkId SnappedObjectSync { get; set; } // Implemented by Fusion IL Post Process

        /// <summary>
        /// Holds the object resolved from SnappedObjectSync on the last change. It is null after a
        /// release or when the lookup fails.
        /// </summary>
        [SerializeField] private NetworkObject snappedNetworkObject;

        private void OnEnable()
        {
            // We auto add the required snap field component
            snapfield = GetComponent<SnapField>();
            // These listeners are removed again in OnDisable, so a disabled behaviour sends no
            // network updates.
            snapfield.OnItemPlaced.AddListener(SyncOnItemPlaced);
            snapfield.OnItemRemoved.AddListener(SyncOnItemRemoved);

            // Hands SnapField the authority check below; OnDisable clears it again.
            snapfield.IsValidItemNetworkDelegate = IsValidNetworkItem;
        }

        private void OnDisable()
        {
            snapfield.OnItemPlaced.RemoveListener(SyncOnItemPlaced);
            snapfield.OnItemRemoved.RemoveListener(SyncOnItemRemoved);
            snapfield.IsValidItemNetworkDelegate = null;
        }

        private void SyncOnItemRemoved()
        {
            Debug.Log($"SnapFieldSync.SyncOnItemRemoved", this.gameObject);

            // A release that came from the network already carries id 0 and is not sent back.
            if (SnappedObjectSync.Raw == 0) return;

            // Only the state authority may write the networked id, so other peers route the
            // release through RPC_Release.
            if (Object.HasStateAuthority)
            {
                SyncOnItemReleased();
            }
            else
            {
                RPC_Release();
            }
        }
        
        /// <summary>
        /// Returns true only when the item carries a NetworkObject that this peer has state
        /// authority over. A null or non-networked item yields false.
        /// </summary>
        public bool IsValidNetworkItem(Snappable snappable)
        {
            if (snappable == null) return false;
            return snappable.GetComponent<NetworkObject>() != null && snappable.GetComponent<NetworkObject>().HasStateAuthority;
        }
        
        public async void SyncOnItemPlaced()
        {
            // Without a network object there is nothing to write, so the placement stays local.
            if (Object == null)
            {
                Debug.LogWarning("No NetworkObject found! Offline? Missing Component?", this);
                return;
            }

            if (IsValidNetworkItem(snapfield.snappedObject))
            {
                // Writing a networked property needs state authority on this object, so the write
                // waits until this peer has it.
                await Object.WaitForStateAuthority(8);
                
                SnappedObjectSync = snapfield.snappedObject.GetComponent<NetworkObject>().Id;
            }
        }

        // This method will be called on all clients when the _value changes
        [Preserve]
        protected static void SnappedObjectSyncChanged(Changed<SnapFieldSync> changed)
        {
            Debug.Log("Newval: "+changed.Behaviour.SnappedObjectSync.ToString());
            changed.Behaviour.UpdateSnappedObject();
        }

        private void UpdateSnappedObject()
        {
            // Zero means released: the field drops its item and the cached reference is cleared.
            if (SnappedObjectSync.Raw == 0)
            {
                snapfield.ExtReleaseObject();
                snappedNetworkObject = null;
                return;
            }
                
            // TryFindObject leaves the out value null when this peer cannot resolve the id.
            Runner.TryFindObject(SnappedObjectSync, out snappedNetworkObject);
            if (snappedNetworkObject == null)
            {
                Debug.LogWarning($"SnappedNetworkObject Reference not found!", this);
                return;
            }
                
            // This warning does not stop the remote snap below from running.
            if (snapfield.snappedObject != null)
            {
                Debug.LogWarning("Got a remote updated for the SnappedObjectSync, but there is another object being snapped already!");
            }
            
            Debug.Log($"Update snappedObject reference to {snappedNetworkObject.name}", snappedNetworkObject);
            snapfield.SnapObjectRemote(snappedNetworkObject.GetComponent<Snappable>());
        }

        public void SyncOnItemReleased()
        {
            // UpdateSnappedObject and SyncOnItemRemoved both treat a Raw value of 0 as empty.
            SnappedObjectSync = new NetworkId(){ Raw = 0 };
        }
        
        public async void StateAuthorityChanged()
        {
            Debug.Log($"State Authority Changed to: " +Object.HasStateAuthority,this);
            
            if (Object.HasStateAuthority)
            {
                if (snapfield.snappedObject != null)
                {
                }
            }
        }


        /// <summary>
        /// Any peer may call this, but Fusion executes it only on the state authority, which
        /// releases the item from its own SnapField.
        /// </summary>
        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_Release()
        {
            Debug.Log($"NetworkSnapField({name}): RPC_Release");
            snapfield.ExtReleaseObject();
        }

    }
}
