using System;
using System.Threading.Tasks;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Gives an object a network ID and the authority calls made through delegates the network
    /// layer sets.
    /// </summary>
    [DisallowMultipleComponent]
    public class SpacesNetworkIdentity : MonoBehaviour
    {
        public uint netId;

        /// <summary>
        /// Static cache of every identity by netId, built lazily from the scene, inactive objects
        /// included, and set to null by Flush.
        /// </summary>
        private static System.Collections.Generic.Dictionary<uint, SpacesNetworkIdentity> allNetIds;

        public Action OnAuthorityChanged;
        

        [Tooltip("Don't drop authority when changes stop happening.")]
        [SerializeField]
        bool keepAuthority = false;
        
        public Action requestAuthorityDelegate;
        public Action clearAuthorityDelegate;
        public Func<bool> checkAuthorityDelegate;
        public bool HasAuthority
        {
            get
            {
                // With no network hooked up, for example in the emulator, the local client always
                // counts as owner.
                if (checkAuthorityDelegate == null)
                    return true;
                return checkAuthorityDelegate();
            }
        }

        public void NotifyAuthorityChangeListeners()
        {
            OnAuthorityChanged?.Invoke();
        }

        public bool KeepAuthority
        {
            get
            {
                return keepAuthority;
            }
            set
            {
                keepAuthority = value;
                // Keeping authority cancels any release coroutine already waiting.
                if (keepAuthority)
                {
                    StopAllCoroutines();
                }
            }
        }

        public static void SetupAllNetIds()
        {
            Debug.Log("Setting up allNetId cache.");
            allNetIds = new System.Collections.Generic.Dictionary<uint, SpacesNetworkIdentity>();
            SpacesNetworkIdentity[] identities = FindObjectsOfType<SpacesNetworkIdentity>(true);

            if (identities != null)
            {
                foreach (SpacesNetworkIdentity i in identities)
                {
                    // On a duplicate ID only the first identity found stays in the cache; the
                    // other is logged and left out.
                    if (allNetIds.ContainsKey(i.netId))
                    {
                        Debug.LogError("Duplicate NetId found - one of these object will not be synced!", i); // New Duplicate (marked as newly added component)
                        Debug.LogError("The other one.", GetByID(i.netId)); // Old Duplicate
                    }
                    else
                    {
                        allNetIds.Add(i.netId, i);
                    }
                }
            }
        }

        public void OnDisable()
        {
            // Clears keepAuthority first so the release is not blocked; the release coroutine only
            // starts while the object is still active in the hierarchy.
            keepAuthority = false;
            ReleaseAuthority(0f);
        }

        public void OnDestroy()
        {
            if (allNetIds != null && allNetIds.TryGetValue(netId, out SpacesNetworkIdentity entry) && entry == this)
            {
                allNetIds.Remove(netId);
            }

            requestAuthorityDelegate = null;
            clearAuthorityDelegate = null;
            checkAuthorityDelegate = null;
        }

        /// <summary>
        /// Clears the NetworkingId cache.
        /// </summary>
        public static void Flush()
        {
            allNetIds = null;
        }

        /// <summary>
        /// Checks if a NetworkID already exists.
        /// </summary>
        /// <param name="netId"></param>
        /// <returns></returns>
        public static bool Exists(uint netId)
        {
            if (allNetIds == null)
                SetupAllNetIds();
            
            return allNetIds.ContainsKey(netId);
        }

        /// <summary>
        /// Get a NetworkIdentity object based on its NetworkID.
        /// </summary>
        /// <param name="netId"></param>
        /// <returns></returns>
        public static SpacesNetworkIdentity GetByID(uint netId)
        {
            if (Exists(netId))
                return allNetIds[netId];
            else
                return null;
        }
        
        /// <summary>
        /// Can be used to give SpacesNetworkIdentities a networkID when they are created at runtime.
        /// </summary>
        /// <param name="newNetId"></param>
        public void SpawnedDuringRuntime(uint newNetId)
        {
            // Duplicate NetIds result in errors in all but the local user's client. To be safe, this object does not take the NetId when a duplicate is found.
            // In SetupAllNetIds duplicates are logged
            if (Exists(newNetId))
            {
                Debug.LogError("Duplicate NetId found after runtime spawning - one of these object will not be synced!", this);
                Debug.LogError("The other one.", GetByID(newNetId));
                return;
            }
            
            netId = newNetId;
            // A freshly built cache scans the scene and picks up this object with its new netId,
            // so it is added only when the cache already existed.
            if (allNetIds == null)
            {
                SetupAllNetIds();
            }
            else
            {
                allNetIds.Add(netId, this);
            }
        } 

        /// <summary>
        /// Generate a unique, randomly generated ID. This may not be fully random, but should be enough that collisions between UniqueId generators among different clients are VERY unlikely.
        /// </summary>
        /// <returns></returns>
        public static uint GenerateUniqueID()
        {
            uint result = 0;

            do
            {
                // The float range loses precision, so not every uint value can come out; the loop
                // retries until the ID is not in the local cache.
                result = (uint)UnityEngine.Random.Range(0f, uint.MaxValue);
            } while (Exists(result));

            return result;
        }

        /// <summary>
        /// Reset the netID in the editor. Will be run in the editor if the component is added or the Reset button in the inspector is pressed.
        /// </summary>
        public void Reset()
        {
            // Unity calls Reset when the component is added in the editor, so each new identity
            // gets a random ID.
            netId = (uint)UnityEngine.Random.Range(0f, uint.MaxValue);
        }

        public async Task<bool> WaitForAuthority(float maxWaitTime = 8f)
        {
            // Without a network, authority counts as held right away.
            if (requestAuthorityDelegate == null)
                return true;
            
            float waitStartTime = Time.time;
            requestAuthorityDelegate();

            // Checks every 10 ms until authority arrives or maxWaitTime seconds pass; the result
            // tells which.
            while (!HasAuthority && Time.time - waitStartTime < maxWaitTime)
            {
                await Task.Delay(10);
            }

            return HasAuthority;
        }

        public void ReleaseAuthority(float releaseAuthorityAfterSeconds = 0f)
        {
            // A new release replaces any release already waiting.
            StopAllCoroutines();
            if (!KeepAuthority && this.gameObject.activeInHierarchy)
            {
                StartCoroutine(ReleaseAuthorityRoutine(releaseAuthorityAfterSeconds));
            }
        }

        private System.Collections.IEnumerator ReleaseAuthorityRoutine(float releaseAuthorityAfterSeconds)
        {
            if (!HasAuthority)
                yield break;

            Grabbable grabbable;
            if (this.TryGetComponent(out grabbable) == true)
            {
                // Authority is kept while a grabbable is still easing in, so the move is not cut
                // off.
                while (grabbable.IsEasingIn == true)
                {
                    // Wait until
                    yield return null;
                }
            }
            yield return new WaitForSeconds(releaseAuthorityAfterSeconds);
            // Checked again after the wait because authority may have been lost, or KeepAuthority
            // set, meanwhile.
            if (!HasAuthority)
                yield break;
            if (!KeepAuthority)
            {
                clearAuthorityDelegate?.Invoke();
            }
        }

        public void RequestAuthority()
        {
            // Cancels a pending release so it cannot drop the authority just requested.
            StopAllCoroutines();
            if (requestAuthorityDelegate != null)
            {
                requestAuthorityDelegate();
            }
        }

    }
}
