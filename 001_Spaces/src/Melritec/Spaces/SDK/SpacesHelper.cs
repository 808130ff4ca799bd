using System;

namespace Melritec.Spaces.SDK
{
    /// <summary>
    /// Hooks between room content and the app: the app sets and raises them.
    /// </summary>
    public static class SpacesHelper
    {
        /// <summary>
        /// Set by the app: reloads the current room.
        /// </summary>
        public static Action OnReloadRoomCallback;

        /// <summary>
        /// Raised by the app when a room has fully loaded.
        /// </summary>
        public static Action OnRoomFullyLoaded;
    }
}
