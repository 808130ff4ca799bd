using System.Linq;
using Fusion;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// What room content may ask about how it is running.
    /// </summary>
    public static class SpacesRuntimeData
    {
        /// <summary>
        /// True in the SDK's emulator: room content running on its own, without a network
        /// session, so network events and resets are handled locally.
        /// </summary>
        public static bool IsEmulator()
        {
            return !Object.FindObjectsOfType<NetworkRunner>().Any(runner => runner.IsRunning);
        }
    }
}
