/*
 * Resets every SpacesNetworkResettable under this object, inactive ones included. It starts one
 * coroutine per resettable and counts those still running, and IsResetting stays true until all of
 * them finish. In the emulator, Awake first records each resettable's current state as its
 * original.
 */
using System.Collections;
using Melritec.Spaces.SDK;
using UnityEngine;

namespace Melritec.Spaces
{

    public class SpacesNetworkChildrenResetter : MonoBehaviour, IResetter, IResetProvider
    {

        int numCoroutinesRunning = 0;
        public bool IsResetting { get { return numCoroutinesRunning > 0; } }
        /// <summary>
        /// Builds a new array on every call from the current hierarchy, inactive children included.
        /// </summary>
        public object[] ObjectsToReset { get { return GetComponentsInChildren<SpacesNetworkResettable>(true); } }

        void Awake()
        {
            if (SpacesRuntimeData.IsEmulator())
            {
                // Save initial state for use in Spaces Emulator
                foreach (SpacesNetworkResettable spacesNetworkResettable in GetComponentsInChildren<SpacesNetworkResettable>(true))
                {
                    IResettable[] resettables = spacesNetworkResettable.GetComponents<IResettable>();
                    foreach (IResettable resettable in resettables)
                    {
                        resettable.SetCurrentStateAsOriginal();
                    }
                }
            }
        }

        public void DoReset()
        {
            ResetResettables(0f);
        }

        public void DoReset(float delay)
        {
            ResetResettables(delay);
        }

        private void ResetResettables(float delay)
        {
            foreach (SpacesNetworkResettable resettable in GetComponentsInChildren<SpacesNetworkResettable>(true))
            {
                // Each wrapper owns one count and gives it back when its resettable's coroutine
                // completes. DoReset() and DoReset(0f) behave the same.
                numCoroutinesRunning++;
                StartCoroutine(ResetCoroutineWrapper(resettable, delay));
            }
        }

        IEnumerator ResetCoroutineWrapper(SpacesNetworkResettable resettable, float delay)
        {
            yield return StartCoroutine(resettable.ResetCoroutine(delay));
            numCoroutinesRunning--;
        }
    }
}
