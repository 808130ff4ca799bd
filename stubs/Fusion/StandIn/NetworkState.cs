// Part of the Photon Fusion stand-in: the state of [Networked] properties. Properties are plain
// here; each tick the runner keeps what the state authority wrote as the state, puts it back where
// a player without authority wrote something else, and calls the OnChanged handler of each
// property whose state changed, with Changed<T> able to show the old state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Fusion.StandIn
{
    /// <summary>The storage of a [Networked] ref property (MakeRef).</summary>
    internal sealed class RefBox<T> : IRefBox where T : struct
    {
        public T Value;

        public object Get() => Value;
        public void Set(object value) => Value = (T)value;
    }

    internal interface IRefBox
    {
        object Get();
        void Set(object value);
    }

    /// <summary>A [Networked] property of a behaviour class, and how to read and write its state.</summary>
    internal sealed class NetworkedProperty
    {
        enum Kind { Plain, Ref, Stored }

        static readonly Dictionary<Type, NetworkedProperty[]> cache = new Dictionary<Type, NetworkedProperty[]>();

        public PropertyInfo Property;
        public string Name;
        Kind kind;
        Type valueType;
        public MethodInfo OnChanged;
        public int Capacity;

        public static NetworkedProperty[] Of(Type type)
        {
            if (cache.TryGetValue(type, out NetworkedProperty[] found)) return found;
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType) chain.Insert(0, t);
            var list = new List<NetworkedProperty>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Type t in chain)
            {
                foreach (PropertyInfo p in t.GetProperties(flags))
                {
                    NetworkedAttribute networked = p.GetCustomAttribute<NetworkedAttribute>();
                    if (networked == null || p.GetIndexParameters().Length > 0) continue;
                    var np = new NetworkedProperty
                    {
                        Property = p,
                        Name = p.Name,
                        Capacity = p.GetCustomAttribute<CapacityAttribute>()?.Length ?? 1,
                    };
                    if (p.PropertyType.IsByRef)
                    {
                        np.kind = Kind.Ref;
                        np.valueType = p.PropertyType.GetElementType();
                    }
                    else
                    {
                        // A [Networked] property with a setter keeps its value in its own backing
                        // field here and is copied by reflection at each tick. In Fusion, the
                        // weaver makes such a property read and write the network state buffer
                        // instead.
                        np.kind = p.GetSetMethod(true) != null ? Kind.Plain : Kind.Stored;
                        np.valueType = p.PropertyType;
                    }
                    if (!string.IsNullOrEmpty(networked.OnChanged)) np.OnChanged = FindHandler(type, t, networked.OnChanged);
                    list.Add(np);
                }
            }
            found = list.ToArray();
            cache[type] = found;
            return found;
        }

        static MethodInfo FindHandler(Type behaviourType, Type declaring, string name)
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = declaring; t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags).Where(m => m.Name == name))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != 1 || !ps[0].ParameterType.IsGenericType || ps[0].ParameterType.GetGenericTypeDefinition() != typeof(Changed<>)) continue;
                    if (!ps[0].ParameterType.GetGenericArguments()[0].IsAssignableFrom(behaviourType)) continue;
                    return m;
                }
            }
            Debug.LogError("OnChanged handler " + name + "(Changed<" + declaring.Name + ">) not found on " + declaring.Name);
            return null;
        }

        /// <summary>The property's current state as a value that later writes do not change.</summary>
        public object Read(NetworkBehaviour b)
        {
            switch (kind)
            {
                case Kind.Ref:
                    return ((IRefBox)NetworkState.Storage(b, Name, valueType, true, Capacity)).Get();
                case Kind.Stored:
                    object stored = NetworkState.Storage(b, Name, valueType, false, Capacity);
                    return stored is INetworkCollection collection ? collection.Capture() : stored;
                default:
                    return Property.GetValue(b);
            }
        }

        public void Write(NetworkBehaviour b, object state)
        {
            switch (kind)
            {
                case Kind.Ref:
                    ((IRefBox)NetworkState.Storage(b, Name, valueType, true, Capacity)).Set(state);
                    break;
                case Kind.Stored:
                    object stored = NetworkState.Storage(b, Name, valueType, false, Capacity);
                    if (stored is INetworkCollection collection) collection.Restore(state);
                    else b.storage[Name] = state;
                    break;
                default:
                    Property.SetValue(b, state);
                    break;
            }
        }

        public bool Same(NetworkBehaviour b, object x, object y)
        {
            if (kind == Kind.Stored && NetworkState.Storage(b, Name, valueType, false, Capacity) is INetworkCollection collection)
            {
                return collection.StateEquals(x, y);
            }
            return Equals(x, y);
        }

        /// <summary>The collection behind a stored property, or null.</summary>
        public INetworkCollection Collection(NetworkBehaviour b) =>
            kind == Kind.Stored ? NetworkState.Storage(b, Name, valueType, false, Capacity) as INetworkCollection : null;

        public Type ValueType => valueType;
    }

    /// <summary>The old and new state of a behaviour while its OnChanged handlers run.</summary>
    internal sealed class ChangeContext
    {
        readonly NetworkBehaviour behaviour;
        readonly NetworkedProperty[] properties;
        readonly object[] oldState;
        readonly object[] newState;
        internal bool oldLoaded;

        public ChangeContext(NetworkBehaviour behaviour, NetworkedProperty[] properties, object[] oldState, object[] newState)
        {
            this.behaviour = behaviour;
            this.properties = properties;
            this.oldState = oldState;
            this.newState = newState;
        }

        public void Load(bool old)
        {
            object[] state = old ? oldState : newState;
            for (int i = 0; i < properties.Length; i++) properties[i].Write(behaviour, state[i]);
            oldLoaded = old;
        }
    }

    internal static class NetworkState
    {
        /// <summary>The storage of a property of a behaviour, made when first asked for.</summary>
        internal static object Storage(NetworkBehaviour b, string property, Type type, bool isRef, int capacity)
        {
            if (b.storage.TryGetValue(property, out object value)) return value;
            if (isRef) value = Activator.CreateInstance(typeof(RefBox<>).MakeGenericType(type));
            else if (typeof(INetworkCollection).IsAssignableFrom(type)) value = Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { capacity }, null);
            else value = type.IsValueType ? Activator.CreateInstance(type) : null;
            b.storage[property] = value;
            return value;
        }

        internal static int CapacityOf(Type type, string property) =>
            NetworkedProperty.Of(type).FirstOrDefault(p => p.Name == property)?.Capacity ?? 1;

        /// <summary>Takes the current values as the state, already reported (at spawn: no OnChanged).</summary>
        internal static void Capture(NetworkBehaviour b)
        {
            NetworkedProperty[] properties = NetworkedProperty.Of(b.GetType());
            b.authoritative = properties.Select(p => p.Read(b)).ToArray();
            b.reported = (object[])b.authoritative.Clone();
        }

        internal static void CaptureIfAuthority(NetworkBehaviour b)
        {
            if (b.HasStateAuthority) Capture(b);
        }

        /// <summary>Keeps what the state authority wrote since the last tick as the state.</summary>
        internal static void Flush(NetworkBehaviour b)
        {
            if (b.authoritative == null || !b.HasStateAuthority) return;
            NetworkedProperty[] properties = NetworkedProperty.Of(b.GetType());
            for (int i = 0; i < properties.Length; i++) b.authoritative[i] = properties[i].Read(b);
        }

        /// <summary>Puts the state back where the behaviour shows something else.</summary>
        internal static void Revert(NetworkBehaviour b)
        {
            if (b.authoritative == null) return;
            NetworkedProperty[] properties = NetworkedProperty.Of(b.GetType());
            for (int i = 0; i < properties.Length; i++)
            {
                if (!properties[i].Same(b, properties[i].Read(b), b.authoritative[i])) properties[i].Write(b, b.authoritative[i]);
            }
        }

        /// <summary>A value written by another player: the new state, shown at the next tick.</summary>
        internal static void SetState(NetworkBehaviour b, NetworkedProperty property, object state)
        {
            NetworkedProperty[] properties = NetworkedProperty.Of(b.GetType());
            b.authoritative[Array.IndexOf(properties, property)] = state;
        }

        internal static object GetState(NetworkBehaviour b, NetworkedProperty property)
        {
            Flush(b);
            return b.authoritative[Array.IndexOf(NetworkedProperty.Of(b.GetType()), property)];
        }

        /// <summary>The tick's change detection for one behaviour.</summary>
        internal static void Detect(NetworkBehaviour b)
        {
            if (b.authoritative == null) return;
            NetworkedProperty[] properties = NetworkedProperty.Of(b.GetType());
            if (properties.Length == 0) return;
            try
            {
                if (b.HasStateAuthority) Flush(b);
                else Revert(b);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return;
            }
            var changed = new List<int>();
            for (int i = 0; i < properties.Length; i++)
            {
                if (!properties[i].Same(b, b.authoritative[i], b.reported[i])) changed.Add(i);
            }
            if (changed.Count == 0) return;
            var context = new ChangeContext(b, properties, (object[])b.reported.Clone(), (object[])b.authoritative.Clone());
            foreach (int i in changed) b.reported[i] = b.authoritative[i];
            foreach (int i in changed)
            {
                MethodInfo handler = properties[i].OnChanged;
                if (handler == null) continue;
                Type changedType = handler.GetParameters()[0].ParameterType;
                object argument = Activator.CreateInstance(changedType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { b, context }, null);
                try
                {
                    handler.Invoke(null, new[] { argument });
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
                finally
                {
                    if (context.oldLoaded) context.Load(false);
                }
            }
        }
    }
}
