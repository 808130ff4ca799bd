/*
 * Ties network authority to grabbing. On grab it requests and holds authority for this object and
 * for each object snapped into a child snap field, and turns off their physics sync. On release it
 * restores the snapped objects, then drops and releases its own authority depending on the grab
 * type. Losing authority while grabbed releases the object from the controller.
 */
using System.Collections.Generic;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(Grabbable))]
    [RequireComponent(typeof(SpacesNetworkTransform))]
    [RequireComponent(typeof(SpacesNetworkIdentity))]
    public class SpacesNetworkGrabbable : MonoBehaviour
    {
#region auto-generated code

        private Grabbable _grabbable;
        public Grabbable grabbable
        {
            get
            {
                if (_grabbable == null)
                {
                    Setup();
                }

                return _grabbable;
            }
            private set
            {
                _grabbable = value;
            }
        }

        void Start()
        {
            Setup();
        }

#endregion


        private SpacesNetworkIdentity identity;
        private SpacesNetworkPhysicsObject physicsObject;

        private List<SpacesNetworkIdentity> snappableNetIDs;

        public void Setup()
        {
            // The cached Grabbable marks Setup as done, so the handlers are subscribed only once.
            if (_grabbable != null)
                return; // Setup already complete
            snappableNetIDs = new List<SpacesNetworkIdentity>();
            
            // Cache components
            grabbable = GetComponent<Grabbable>();

            grabbable.OnGrabbed += OnBeforeGrab;
            grabbable.OnReleased += OnReleased;

            identity = GetComponent<SpacesNetworkIdentity>();
            physicsObject = GetComponent<SpacesNetworkPhysicsObject>();

            identity.OnAuthorityChanged += OnAuthorityChanged;

        }

        public void OnAuthorityChanged()
        {
            if (grabbable == null)
            {
                Setup();
            }

            // Lets go of the object when this client no longer holds authority for it while it is
            // grabbed.
            if (!identity.HasAuthority && grabbable.IsGrabbed)
            {
                Debug.Log("NetworkGrabbable: Lost Ownership - Release from controller!");
                grabbable.ReleaseFromInteractor();
            }
        }

        private void OnBeforeGrab(SYLERIX_Controller c, Interactable i)
        {
            // Get authority of all children before grabbing, so physics calculations continue working. The authority will be released after the object is released again.
            if (!identity.HasAuthority)
            {
                Debug.Log("Trying to get Authority for this NetworkGrabbale", i);
                
                // RequestAuthority does not wait for the result. KeepAuthority below is set either
                // way, and setting it also stops any pending delayed release on the identity.
                identity.RequestAuthority();
            }

            identity.KeepAuthority = true;

            foreach (SnapField snapfield in GetComponentsInChildren<SnapField>())
            {
                SpacesNetworkIdentity snappedIdentity;
                // The assignment inside the condition fetches the snapped object's identity only
                // when a snapped object exists.
                if (snapfield != null && snapfield.snappedObject != null && (snappedIdentity = snapfield.snappedObject.GetComponent<SpacesNetworkIdentity>()) != null)
                {
                    snappedIdentity.RequestAuthority();
                    snappedIdentity.KeepAuthority = true;
                    SpacesNetworkPhysicsObject snappedPhysicsObject;
                    // Physics sync on a snapped object stays off for the whole grab and is turned
                    // back on in OnReleased.
                    if (snappedIdentity.TryGetComponent<SpacesNetworkPhysicsObject>(out snappedPhysicsObject))
                        snappedPhysicsObject.enabled = false;
                    // The identities are remembered so OnReleased restores exactly these, even if
                    // the snap fields change during the grab.
                    snappableNetIDs.Add(snappedIdentity);
                }
            }
        }

        private void OnReleased(SYLERIX_Controller c, Interactable i)
        {
            foreach (SpacesNetworkIdentity networkIdentity in snappableNetIDs)
            {
                // Only identities that still hold authority are released from KeepAuthority and
                // get physics sync back.
                if (networkIdentity != null && networkIdentity.HasAuthority)
                {
                    networkIdentity.KeepAuthority = false;

                    SpacesNetworkPhysicsObject snappedPhysicsObject;
                    if (networkIdentity.TryGetComponent<SpacesNetworkPhysicsObject>(out snappedPhysicsObject))
                        snappedPhysicsObject.enabled = true;
                }
            }

            // Cleared so the next grab starts with an empty list.
            snappableNetIDs.Clear();

            // Objects with their own physics sync stop holding authority here but skip the
            // explicit release.
            if (physicsObject != null)
            {
                identity.KeepAuthority = false;
                return;
            }

            Debug.Log("SpacesNetworkGrabbable.OnReleased", this.gameObject);
            Debug.Log("Rigidbody is kinematic: " + grabbable.connectedRigidbody.isKinematic);
            // Only the NORMAL and HOLD grab types drop KeepAuthority and release authority here.
            // For other types KeepAuthority stays true after release.
            if (grabbable.grabType == global::Pritatec.Grabbable.GRAB_TYPE.NORMAL || grabbable.grabType == global::Pritatec.Grabbable.GRAB_TYPE.HOLD)
            {
                identity.KeepAuthority = false;
                identity.ReleaseAuthority();
            }
        }



    }
}
