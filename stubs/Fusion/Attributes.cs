// Stand-in for Photon Fusion's attributes and RPC descriptions (Fusion): [Networked], [Capacity],
// [Rpc] with its sources and targets, [RpcTarget], RpcInfo, and the attributes its weaver and
// inspector read.
using System;

namespace Fusion
{
    /// <summary>A networked property; OnChanged names a static method taking Changed&lt;T&gt;.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NetworkedAttribute : Attribute
    {
        public string OnChanged { get; set; }
    }

    /// <summary>The capacity of a networked collection or string.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class CapacityAttribute : Attribute
    {
        public CapacityAttribute(int length)
        {
            Length = length;
        }

        public int Length { get; }
    }

    [Flags]
    public enum RpcSources
    {
        StateAuthority = 1,
        InputAuthority = 2,
        Proxies = 4,
        All = StateAuthority | InputAuthority | Proxies
    }

    [Flags]
    public enum RpcTargets
    {
        StateAuthority = 1,
        InputAuthority = 2,
        Proxies = 4,
        All = StateAuthority | InputAuthority | Proxies
    }

    /// <summary>
    /// A remote procedure call: it runs on the peers among its targets, when called by an allowed
    /// source; InvokeLocal false keeps it from running on the caller.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RpcAttribute : Attribute
    {
        public RpcAttribute() : this(RpcSources.All, RpcTargets.All)
        {
        }

        public RpcAttribute(RpcSources sources, RpcTargets targets)
        {
            Sources = sources;
            Targets = targets;
        }

        public RpcSources Sources { get; }
        public RpcTargets Targets { get; }
        public bool InvokeLocal { get; set; } = true;
    }

    /// <summary>The parameter of an RPC that names the one player it goes to.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RpcTargetAttribute : Attribute
    {
    }

    /// <summary>What an RPC's trailing RpcInfo parameter tells: who sent it.</summary>
    public struct RpcInfo
    {
        public PlayerRef Source { get; internal set; }

        public override string ToString() => "[RpcInfo Source:" + Source + "]";
    }

    /// <summary>Marks the serialized field that holds a networked property's inspector value.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DefaultForPropertyAttribute : Attribute
    {
        public DefaultForPropertyAttribute(string propertyName, int wordOffset, int wordCount)
        {
            PropertyName = propertyName;
            WordOffset = wordOffset;
            WordCount = wordCount;
        }

        public string PropertyName { get; }
        public int WordOffset { get; }
        public int WordCount { get; }
    }

    /// <summary>Written by Fusion's weaver on a woven behaviour: the size of its state in words.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkBehaviourWeavedAttribute : Attribute
    {
        public NetworkBehaviourWeavedAttribute(int wordCount)
        {
            WordCount = wordCount;
        }

        public int WordCount { get; }
    }

    /// <summary>An inspector button that calls the method (the stand-in draws no inspector).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class BehaviourButtonActionAttribute : Attribute
    {
        public BehaviourButtonActionAttribute(string label)
        {
            Label = label;
        }

        public string Label { get; }
    }
}
