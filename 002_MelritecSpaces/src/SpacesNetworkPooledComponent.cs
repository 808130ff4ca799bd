/*
 * Keeps one static table from netId to component, shared by every subclass, so components can be
 * looked up by id. The first Awake, GetByID or SpawnedDuringRuntime builds it from every such
 * component in the scene, inactive ones included. Later spawns add themselves, and destroyed ones
 * remove themselves. Flush drops the table so the next access rebuilds it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces {
    public abstract class SpacesNetworkPooledComponent : MonoBehaviour {

        public uint netId;
        /// <summary>
        /// Null means not built yet. Exists does not build it and simply answers false.
        /// </summary>
        private static Dictionary<uint, SpacesNetworkPooledComponent> allPooledComponents;

        private void Awake() {
            if (allPooledComponents == null) {
                SetupAllNetIds();
            }
        }

        public static void SetupAllNetIds() {

            Debug.Log("Setting up allNetId cache.");

            allPooledComponents = new Dictionary<uint, SpacesNetworkPooledComponent>();
            SpacesNetworkPooledComponent[] objects = FindObjectsOfType<SpacesNetworkPooledComponent>(true);

            if (objects != null) {
                foreach (var obj in objects) {
                    // When two objects share an id, the first one found keeps the entry and the
                    // other cannot be looked up.
                    if (allPooledComponents.ContainsKey(obj.netId)) {
                        Debug.LogError("Duplicate NetId found - one of these object will not be synced!", obj);
                    } else {
                        allPooledComponents.Add(obj.netId, obj);
                    }
                }
            }

        }

        public void OnDestroy() {
            // Removes the entry only if it points to this object, so destroying a duplicate that
            // never got the entry leaves the other's entry in place.
            if (allPooledComponents != null && allPooledComponents.TryGetValue(netId, out var entry) && entry == this) {
                allPooledComponents.Remove(netId);
            }
        }

        public static void Flush() {
            allPooledComponents = null;
        }

        public void SpawnedDuringRuntime(uint newNetId) {
            if (Exists(newNetId)) {
                Debug.LogError("Duplicate NetId found after runtime spawning - one of these object will not be synced!", this);
                Debug.LogError("The other one.", GetByID(newNetId));
                return;
            }

            netId = newNetId;

            // With no table yet, the full scan builds it, and that scan finds this object under
            // its new id.
            if (allPooledComponents == null) {
                SetupAllNetIds();
            } else {
                allPooledComponents.Add(netId, this);
            }
        }

        public static bool Exists(uint netId) {
            return allPooledComponents != null && allPooledComponents.ContainsKey(netId);
        }

        public static SpacesNetworkPooledComponent GetByID(uint netId) {
            if (allPooledComponents == null) {
                SetupAllNetIds();
            }

            if (Exists(netId)) {
                return allPooledComponents[netId];
            } else {
                return null;
            }
        }

        // Function that returns an uint that acts as a unique identifier for the object
        // This will make sure the generated ID is not in use, starting at a random number
        public static uint GenerateUniqueID() {
            uint potentialID;
            do {
                potentialID = (uint)UnityEngine.Random.Range(0.0f, uint.MaxValue);
            } while (Exists(potentialID));


            return potentialID;
        }

        /// <summary>
        /// Unity calls Reset in the editor when the component is added or reset, so each new
        /// component gets a random id.
        /// </summary>
        public void Reset() {
            netId = (uint)Random.Range(0.0f, uint.MaxValue);
        }
    }
    
}
