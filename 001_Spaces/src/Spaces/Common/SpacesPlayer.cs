using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace Spaces.Common
{
    /// <summary>
    /// A player in the room, on the player prefab that every client spawns for itself. It keeps
    /// the list of players and the local one.
    /// </summary>
    public class SpacesPlayer : NetworkBehaviour
    {
        public static List<SpacesPlayer> allPlayers = new List<SpacesPlayer>();
        public static SpacesPlayer LocalPlayer;

        public Transform headTransform;
        public InfoObject infoObject;

        /// <summary>
        /// Each client holds the state authority of the player it spawned.
        /// </summary>
        public bool IsLocalPlayer => Object != null && Object.HasStateAuthority;

        public override void Spawned()
        {
            allPlayers.Add(this);
            if (IsLocalPlayer)
            {
                LocalPlayer = this;
            }
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            allPlayers.Remove(this);
            if (LocalPlayer == this)
            {
                LocalPlayer = null;
            }
        }
    }
}
