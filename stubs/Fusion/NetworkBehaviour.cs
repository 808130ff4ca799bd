// Stand-in for Photon Fusion's NetworkBehaviour (Fusion): a script of a network object, with its
// lifecycle (Spawned, Despawned, FixedUpdateNetwork), authority checks, Changed<T> for the
// OnChanged handlers of [Networked] properties, and the hooks that the stand-in's weaver calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Fusion
{
    /// <summary>Told when the state authority of its object moves.</summary>
    public interface IStateAuthorityChanged
    {
        void StateAuthorityChanged();
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        // Storage the stand-in keeps per [Networked] property name: MakeRef boxes and the
        // collections the weaver's getters return.
        internal readonly Dictionary<string, object> storage = new Dictionary<string, object>();
        // Per [Networked] property: the state as its authority wrote it, and as last reported.
        internal object[] authoritative;
        internal object[] reported;

        public NetworkObject Object { get; internal set; }
        public NetworkRunner Runner => Object != null ? Object.runner : null;
        public bool HasStateAuthority => Object != null && Object.HasStateAuthority;
        public bool HasInputAuthority => Object != null && Object.HasInputAuthority;

        /// <summary>Called once the object is spawned (or registered as a scene object).</summary>
        public virtual void Spawned()
        {
        }

        /// <summary>Called before the object is despawned; hasState tells whether its state is still readable.</summary>
        public virtual void Despawned(NetworkRunner runner, bool hasState)
        {
        }

        /// <summary>Called each network tick on the objects this player holds state authority over.</summary>
        public virtual void FixedUpdateNetwork()
        {
        }

        /// <summary>Copies the [DefaultForProperty] backing fields into the networked state (at spawn).</summary>
        public virtual void CopyBackingFieldsToState(bool firstTime)
        {
        }

        /// <summary>Copies the networked state into the backing fields (at despawn).</summary>
        public virtual void CopyStateToBackingFields()
        {
        }

        /// <summary>The storage of a [Networked] ref property: one struct per property of this behaviour.</summary>
        protected ref T MakeRef<T>([CallerMemberName] string property = null) where T : struct =>
            ref ((StandIn.RefBox<T>)StandIn.NetworkState.Storage(this, property ?? "", typeof(T), true, 0)).Value;
    }

    /// <summary>
    /// What an OnChanged handler gets: the behaviour, showing the new state; LoadOld shows the
    /// state before the change until LoadNew (or the end of the handler).
    /// </summary>
    public struct Changed<T> where T : NetworkBehaviour
    {
        readonly StandIn.ChangeContext context;

        internal Changed(T behaviour, StandIn.ChangeContext context)
        {
            Behaviour = behaviour;
            this.context = context;
        }

        public T Behaviour { get; }

        public void LoadOld() => context?.Load(true);
        public void LoadNew() => context?.Load(false);
    }

    /// <summary>The calls that the stand-in's weaver puts into woven behaviours.</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class NetworkBehaviourUtils
    {
        /// <summary>The getter of a [Networked] property that has no storage of its own (such as a collection).</summary>
        public static T GetStorage<T>(NetworkBehaviour behaviour, string property) =>
            behaviour.storage.TryGetValue(property, out object stored)
                ? (T)stored
                : (T)StandIn.NetworkState.Storage(behaviour, property, typeof(T), false, StandIn.NetworkState.CapacityOf(behaviour.GetType(), property));

        /// <summary>At the top of an [Rpc] method: whether its body runs on this player.</summary>
        public static bool RpcGate(NetworkBehaviour behaviour, string method, object[] args) =>
            StandIn.Rpcs.Gate(behaviour, method, args);

        /// <summary>The RpcInfo of the call whose gate just passed.</summary>
        public static RpcInfo RpcInfoFor(NetworkBehaviour behaviour) => StandIn.Rpcs.TakeInfo();
    }
}
