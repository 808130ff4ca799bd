using System.Threading.Tasks;
using Fusion;
using UnityEngine;

namespace Spaces.Fusion
{
    public static class NetworkObjectExtensions
    {
        /// <summary>
        /// Requests state authority and waits until it is held or maxWaitTime seconds passed;
        /// the result tells which.
        /// </summary>
        public static async Task<bool> WaitForStateAuthority(this NetworkObject networkObject, float maxWaitTime = 8f)
        {
            if (networkObject.HasStateAuthority)
                return true;

            networkObject.RequestStateAuthority();
            float waitStartTime = Time.time;
            while (networkObject != null && !networkObject.HasStateAuthority && Time.time - waitStartTime < maxWaitTime)
            {
                await Task.Yield();
            }
            return networkObject != null && networkObject.HasStateAuthority;
        }
    }
}
