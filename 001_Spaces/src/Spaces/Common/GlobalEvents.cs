using System;

namespace Spaces.Common
{
    /// <summary>
    /// App-wide notifications of players joining and leaving the room.
    /// </summary>
    public static class GlobalEvents
    {
        public static event Action<SpacesPlayer> OnPlayerJoined;
        public static event Action<SpacesPlayer> OnPlayerLeft;
        /// <summary>
        /// Raised after OnPlayerLeft, for listeners that only need to know that someone left.
        /// </summary>
        public static event Action OnAnyPlayerLeft;

        public static void SendPlayerJoinedEvent(SpacesPlayer player)
        {
            OnPlayerJoined?.Invoke(player);
        }

        public static void SendPlayerLeftEvent(SpacesPlayer player)
        {
            OnPlayerLeft?.Invoke(player);
            OnAnyPlayerLeft?.Invoke();
        }
    }
}
