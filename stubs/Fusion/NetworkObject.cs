// Stand-in for Photon Fusion's NetworkObject (Fusion): the network identity of a GameObject, with
// its id, runner and the players that hold state and input authority over it (shared mode: the
// local player takes state authority at once on request).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fusion
{
    [Flags]
    public enum NetworkObjectFlags
    {
        None = 0,
        TypeSceneObject = 1,
        ActivatedByUser = 2
    }

    public static class NetworkObjectFlagsExtensions
    {
        public static bool IsSceneObject(this NetworkObjectFlags flags) => (flags & NetworkObjectFlags.TypeSceneObject) != 0;
        public static bool IsActivatedByUser(this NetworkObjectFlags flags) => (flags & NetworkObjectFlags.ActivatedByUser) != 0;
    }

    /// <summary>The guid that identifies a network object (scene objects by it).</summary>
    public struct NetworkObjectGuid : IEquatable<NetworkObjectGuid>
    {
        readonly Guid value;

        internal NetworkObjectGuid(Guid value)
        {
            this.value = value;
        }

        public static implicit operator Guid(NetworkObjectGuid guid) => guid.value;

        public bool Equals(NetworkObjectGuid other) => value == other.value;
        public override bool Equals(object obj) => obj is NetworkObjectGuid other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }

    public class NetworkObject : MonoBehaviour
    {
        static int nextGuid;

        internal NetworkRunner runner;
        internal NetworkId id;
        internal PlayerRef stateAuthority;
        internal PlayerRef inputAuthority;
        // Spawned through NetworkRunner.Spawn (not a scene object), and by which player.
        internal bool spawnedByRunner;
        internal PlayerRef spawnedBy;
        // Attached to a running runner and not despawned.
        internal bool attached;
        Guid guid;

        public NetworkId Id => id;
        public NetworkRunner Runner => runner;
        public PlayerRef StateAuthority => attached ? stateAuthority : PlayerRef.None;
        public PlayerRef InputAuthority => attached ? inputAuthority : PlayerRef.None;

        public bool HasStateAuthority => attached && runner != null && runner.IsRunning && stateAuthority == runner.LocalPlayer;
        public bool HasInputAuthority => attached && runner != null && runner.IsRunning && inputAuthority == runner.LocalPlayer;

        public NetworkObjectGuid NetworkGuid
        {
            get
            {
                if (guid == Guid.Empty) guid = new Guid(++nextGuid, 0x5ace, 0x0001, new byte[8]);
                return new NetworkObjectGuid(guid);
            }
        }

        /// <summary>Every object not spawned by a runner is a scene object; none is activated by the user.</summary>
        public NetworkObjectFlags Flags => spawnedByRunner ? NetworkObjectFlags.None : NetworkObjectFlags.TypeSceneObject;

        /// <summary>
        /// Shared mode: the local player takes state authority at once, also from a (simulated)
        /// remote player that holds it.
        /// </summary>
        public void RequestStateAuthority()
        {
            if (!attached || runner == null || !runner.IsRunning)
            {
                Debug.LogError("RequestStateAuthority: " + name + " is not spawned on a running NetworkRunner.");
                return;
            }
            releasing = false;
            if (stateAuthority == runner.LocalPlayer) return;
            SetStateAuthority(runner.LocalPlayer);
        }

        /// <summary>
        /// Gives up the local player's state authority at the next network tick, as the shared-mode
        /// server confirms it later (till then the local player still holds it; a request cancels it);
        /// then nobody holds it.
        /// </summary>
        public void ReleaseStateAuthority()
        {
            if (HasStateAuthority) releasing = true;
        }

        internal bool releasing;

        /// <summary>The behaviours of this object: on it and its children, not under a nested NetworkObject.</summary>
        internal NetworkBehaviour[] Behaviours() =>
            GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.GetComponentInParent<NetworkObject>(true) == this).ToArray();

        /// <summary>
        /// Moves state authority: the values the previous holder wrote are kept as the state, a
        /// local player that takes over starts from that state, then every behaviour implementing
        /// IStateAuthorityChanged hears of it.
        /// </summary>
        internal void SetStateAuthority(PlayerRef player)
        {
            if (stateAuthority == player) return;
            NetworkBehaviour[] behaviours = Behaviours();
            foreach (NetworkBehaviour b in behaviours) StandIn.NetworkState.Flush(b);
            stateAuthority = player;
            if (player == runner.LocalPlayer)
            {
                foreach (NetworkBehaviour b in behaviours) StandIn.NetworkState.Revert(b);
            }
            foreach (NetworkBehaviour b in behaviours)
            {
                if (b is IStateAuthorityChanged listener)
                {
                    try
                    {
                        listener.StateAuthorityChanged();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
