/*
 * Shrinks any spawnable whose collider enters this trigger toward zero scale, frame by frame, then
 * despawns it. A set of spawnables already shrinking keeps a repeated trigger from starting a
 * second shrink.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces
{
    public class SpacesNetworkDespawner : MonoBehaviour
    {
        public float decay = 25f;

        private HashSet<global::Spaces.SpacesNetworkSpawnable> currentlyShrinkingSpawnables = new HashSet<global::Spaces.SpacesNetworkSpawnable>();

        private void OnTriggerEnter(Collider other)
        {
            // GetComponentInParent lets a child collider of the spawnable start the despawn.
            var spawnable = other.GetComponentInParent<global::Spaces.SpacesNetworkSpawnable>();
            if (spawnable != null && !currentlyShrinkingSpawnables.Contains(spawnable))
            {
                currentlyShrinkingSpawnables.Add(spawnable);
                StartCoroutine(ShrinkAndDespawn(spawnable));
            }
        }

        private IEnumerator ShrinkAndDespawn(global::Spaces.SpacesNetworkSpawnable spawnable)
        {
            Transform objTransform = spawnable.transform;
            Vector3 targetScale = Vector3.zero;

            // The loop ends once the scale magnitude reaches 0.01 or the transform has been
            // destroyed.
            while (objTransform != null && objTransform.localScale.magnitude > 0.01f)
            {
                objTransform.localScale = ExponentialDecay(objTransform.localScale, targetScale, decay, Time.deltaTime);
                yield return null;
            }

            currentlyShrinkingSpawnables.Remove(spawnable);
            spawnable.Despawn();
        }

        private Vector3 ExponentialDecay(Vector3 current, Vector3 target, float decay, float deltaTime)
        {
            // With decay 25 at 60 fps (deltaTime ≈ 0.0167), factor = exp(-0.417) ≈ 0.66, so each
            // frame keeps about two thirds of the remaining scale. A unit scale (magnitude ≈ 1.73)
            // drops below 0.01 in about 13 frames.
            float factor = Mathf.Exp(-decay * deltaTime);
            return target + (current - target) * factor;
        }
    }
}
