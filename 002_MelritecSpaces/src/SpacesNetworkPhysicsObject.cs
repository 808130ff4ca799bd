/*
 * Passes network ownership of physics bodies from one client to another when they touch. When this
 * body is owned here and strikes a slower networked body, HandleCollision requests ownership of
 * the other and waits up to two seconds. It then sets both velocities from an impulse along the
 * contact normal and makes the other body non-kinematic. When this object is held and its trigger
 * enters another networked body, RequestAuthorityOverPhysicsObject requests ownership the same
 * way, then makes that body non-kinematic and wakes it. Start caches the components that both
 * paths read later.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces {
    [RequireComponent(typeof(Rigidbody), typeof(SpacesNetworkIdentity), typeof(SpacesNetworkTransform))]
    public class SpacesNetworkPhysicsObject : MonoBehaviour {
        public Rigidbody rb { get; private set; }
        private Collider[] colliders;

        public SpacesNetworkIdentity networkIdentity { get; private set; }
        public SpacesNetworkTransform networkTransform { get; private set; }
        public SpacesNetworkGrabbable networkGrabbable { get; private set; }

        private Pritatec.Grabbable grabbable;

        /// <summary>
        /// Fills the cached references once. Both paths read rb and networkIdentity on this object
        /// and on the other one, so these stay null on an object whose Start has not run yet.
        /// </summary>
        public void Start() {
            rb = GetComponent<Rigidbody>();
            colliders = GetComponentsInChildren<Collider>();
            networkIdentity = GetComponent<SpacesNetworkIdentity>();
            networkTransform = GetComponent<SpacesNetworkTransform>();
            grabbable = GetComponent<Pritatec.Grabbable>();
        }

        /// <summary>
        /// Set while a collision waits for ownership of the other body, so OnCollisionEnter starts
        /// no second coroutine during that wait.
        /// </summary>
        private bool isHandlingCollision;

        private void OnDisable() {
            // Deactivating the GameObject stops its coroutines, so a wait cut short there would
            // otherwise leave the flag set and block every later collision.
            isHandlingCollision = false;
        }

        private void OnCollisionEnter(Collision collision) {
            if(isHandlingCollision)
                return;

            StartCoroutine(HandleCollision(collision));
        }

        private IEnumerator HandleCollision(Collision collision) {
            // Only the client that owns this body and has a way to request ownership resolves the
            // collision; other clients do nothing.
            if (networkIdentity == null || !networkIdentity.HasAuthority || networkIdentity.requestAuthorityDelegate == null) {
                yield break;
            }

            SpacesNetworkPhysicsObject otherPhysicsObject = collision.gameObject.GetComponent<SpacesNetworkPhysicsObject>();
            if (otherPhysicsObject != null) {
                if (!otherPhysicsObject.enabled) {
                    yield break;
                }

                if (otherPhysicsObject.networkIdentity == null) {
                    yield break;
                }
                
                if (otherPhysicsObject.networkTransform.targetIsGrabbed) {
                    yield break;
                }

                // The faster body drives the collision, so the pair does not both act. With speeds
                // 3 and 1, only the object moving at 3 takes over the other; with equal speeds
                // neither does.
                if (rb.velocity.magnitude > otherPhysicsObject.rb.velocity.magnitude) {
                    var collisionTime = Time.time;

                    // The normal and relative velocity are read at impact, before the ownership
                    // wait of up to two seconds.
                    Vector3 collisionNormal = collision.contacts[0].normal;
                    Vector3 relativeVelocity = collision.relativeVelocity;

                    otherPhysicsObject.networkIdentity.RequestAuthority();

                    isHandlingCollision = true;
                    // Resumes as soon as ownership arrives or after two seconds, whichever comes
                    // first.
                    yield return new WaitUntil(
                        () => otherPhysicsObject.networkIdentity.HasAuthority || Time.time - collisionTime > 2f
                    );
                    isHandlingCollision = false;

                    if (!otherPhysicsObject.networkIdentity.HasAuthority) {
                        Debug.LogWarning("Failed to get authority for physics object.", this.gameObject);
                        yield break;
                    }

                    if (rb == null || otherPhysicsObject.rb == null) {
                        Debug.LogError("One of the objects is missing a Rigidbody.", this.gameObject);
                        yield break;
                    }

                    float m1 = rb.mass;
                    float m2 = otherPhysicsObject.rb.mass;
                    float e = 1f;
                    // Impulse along the normal with restitution e = 1. For relative velocity
                    // (0,0,-4), normal (0,0,1) and both masses 1, the dot product is -4, so imp =
                    // -(2)(-4)/(1+1) * n = (0,0,4).
                    Vector3 imp = -(1 + e) * Vector3.Dot(relativeVelocity, collisionNormal) / (1 / m1 + 1 / m2) * collisionNormal;

                    // Each body gets the impulse divided by twice its own mass, in opposite
                    // directions. With the numbers above, this body moves at (0,0,-2) and the
                    // other at (0,0,2).
                    rb.velocity = -imp / (m1 * 2);
                    otherPhysicsObject.rb.velocity = imp / (m2 * 2);

                    // A kinematic body ignores the velocity it was given, so the other body is
                    // switched to simulate locally.
                    otherPhysicsObject.rb.isKinematic = false;
                }
            }
        }

        /// <summary>
        /// Unity runs OnTriggerEnter as a coroutine when it returns IEnumerator. Only a held object
        /// takes ownership of what its trigger touches; an object without a Grabbable never does.
        /// </summary>
        private IEnumerator OnTriggerEnter(Collider other) {
            if (grabbable != null) {
                if (!grabbable.IsGrabbed) {
                    yield break;
                }
            }
            else {
                yield break;
            }
            
            // GetComponentInParent lets a trigger hitting a child collider find the physics object
            // on a parent.
            SpacesNetworkPhysicsObject otherPhysicsObject = other.gameObject.GetComponentInParent<SpacesNetworkPhysicsObject>();

            if (otherPhysicsObject == null || !otherPhysicsObject.enabled) {
                yield break;
            }
            
            StartCoroutine(RequestAuthorityOverPhysicsObject(otherPhysicsObject));
            yield break;
        }
        
        /// <summary>
        /// Skips bodies that are grabbed or sitting in a snap field. Otherwise it waits up to two
        /// seconds for ownership, then makes the body simulate and wakes it so it reacts to the
        /// contact at once.
        /// </summary>
        private IEnumerator RequestAuthorityOverPhysicsObject(SpacesNetworkPhysicsObject otherPhysicsObject) {
            if (otherPhysicsObject != null) {
                if (otherPhysicsObject.networkTransform.targetIsGrabbed)
                {
                    yield break;
                }

                if (otherPhysicsObject.TryGetComponent<Pritatec.Snappable>(out var snappable) && snappable.CurrentSnapField != null)
                {
                    yield break;
                }

                var collisionTime = Time.time;

                otherPhysicsObject.networkIdentity.RequestAuthority();

                yield return new WaitUntil(
                    () => otherPhysicsObject.networkIdentity.HasAuthority || Time.time - collisionTime > 2f
                );

                if (!otherPhysicsObject.networkIdentity.HasAuthority) {
                    Debug.LogWarning("Failed to get authority for physics object.", this.gameObject);
                    yield break;
                }

                if (rb == null || otherPhysicsObject.rb == null) {
                    Debug.LogError("One of the objects is missing a Rigidbody.", this.gameObject);
                    yield break;
                }

                if (otherPhysicsObject.networkIdentity.HasAuthority)
                {
                    otherPhysicsObject.rb.isKinematic = false;
                }
                otherPhysicsObject.rb.WakeUp();
            }
        }
    }
}
