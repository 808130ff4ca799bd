/*
 * Resets every IResettable component on its object in a fixed order, under network ownership.
 * ResetCoroutine waits the given delay and takes ownership of the object if it has a network
 * identity. It then takes ownership of the snap fields holding its snappables, resets those
 * snappables, and after that resets the rest. It waits up to ten seconds for all of them to
 * finish, raises OnReset and clears IsResetting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces.SDK;
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces {
    [RequireComponent(typeof(IResettable))]
    public class SpacesNetworkResettable : MonoBehaviour, IResetProvider {
        public UnityEvent OnReset;
        private bool isResetting;
        public bool IsResetting => isResetting;
        public void DelayedReset(float delay) {
            // Coroutines cannot run on an inactive object, so the reset is refused here.
            if (!gameObject.activeInHierarchy) {
                Debug.LogError("Directly resetting inactive GameObjects through the SpacesNetworkResettable is unsupported. Please use the SpacesNetworkChildrenResetter or SpacesNetworkListResetter, which also handle inactive objects that need to be reset.");
                return;
            }
            StartCoroutine(ResetCoroutine(delay));
        }
        public void DoReset() => DelayedReset(0);
        public void DoReset(float delay) => DelayedReset(delay);
        public IEnumerator ResetCoroutine(float delay) {
            isResetting = true;
            
            yield return new WaitForSeconds(delay);
            
            if (TryGetComponent<SpacesNetworkIdentity>(out var identity)) {
                identity.RequestAuthority();

                var startTime = Time.time;
                // Waits at most two seconds. Without ownership the reset is abandoned and nothing
                // is changed.
                yield return new WaitUntil(() => identity.HasAuthority || Time.time - startTime > 2f);

                if (!identity.HasAuthority) {
                    Debug.LogError("Failed to get authority for reset");
                    isResetting = false;
                    yield break;
                }
            }
            
            var resettables = GetComponents<IResettable>();
            
            var spacesNetworkSnappables = resettables.OfType<SpacesNetworkSnappable>();

            // Snappables go first. Each snap field holding one is asked for ownership, and the
            // snappables are reset once all those fields are owned or two seconds pass, even if
            // some are still not owned.
            if (spacesNetworkSnappables != null && spacesNetworkSnappables.Count() > 0) {
                var snapfields = new List<SpacesNetworkSnapfield>();
                foreach (var spacesNetworkSnappable in spacesNetworkSnappables) {
                    if (spacesNetworkSnappable.snappable.CurrentSnapField != null) {
                        var networkSnapfield = spacesNetworkSnappable.snappable.CurrentSnapField.GetComponent<SpacesNetworkSnapfield>();
                        if (networkSnapfield != null) {
                            snapfields.Add(networkSnapfield);
                            networkSnapfield.identity.RequestAuthority();
                        }
                    }
                }
                var startTime = Time.time;
                yield return new WaitUntil(() => snapfields.All(s => s.identity.HasAuthority) || Time.time - startTime > 2f);
                foreach (var spacesNetworkSnappable in spacesNetworkSnappables) {
                    spacesNetworkSnappable.ResetObject();
                }
            }
            foreach (var resettable in resettables) {
                // Compares exact types, so the snappables reset above are skipped here.
                if (resettable.GetType() != typeof(SpacesNetworkSnappable)) {
                    resettable.ResetObject();
                }
            }

            var resetStartTime = Time.time;

            // Some resets finish in later frames, such as a snappable's delayed snap back, so this
            // waits up to ten seconds for IsResetting to clear everywhere.
            yield return new WaitUntil(() => resettables.All(r => !r.IsResetting) || Time.time - resetStartTime > 10 /*seconds*/);

            var unresetItems = resettables.Where(r => r.IsResetting).ToArray();
            if (unresetItems.Length > 0) {
                Debug.LogWarning($"Reset timeout: {unresetItems.Length} resettables are still resetting on {gameObject.name}");
            }

            // OnReset is raised even after a timeout.
            OnReset?.Invoke();
            isResetting = false;
        }
    }
}
