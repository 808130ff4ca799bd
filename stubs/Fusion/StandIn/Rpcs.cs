// Part of the Photon Fusion stand-in: the rules of [Rpc] methods. The weaver puts a gate at the top
// of each one: a call runs on this player only when this player is among its targets, and is
// "sent" (logged) to the simulated players among them; a call from a simulated player (the host's
// "remote rpc") runs here when it comes from an allowed source and this player is a target.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Fusion.StandIn
{
    internal static class Rpcs
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // The call the stand-in itself makes for a remote player, which its gate lets through.
        [ThreadStatic] static NetworkBehaviour incomingBehaviour;
        [ThreadStatic] static string incomingMethod;
        [ThreadStatic] static RpcInfo incomingInfo;
        // The RpcInfo of the call whose gate passed last, for its RpcInfo parameter.
        [ThreadStatic] static RpcInfo passedInfo;

        internal static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethods(flags).FirstOrDefault(m => m.Name == name && m.GetCustomAttribute<RpcAttribute>() != null);
            }
            methods[(type, name)] = found;
            return found;
        }

        internal static RpcInfo TakeInfo()
        {
            RpcInfo info = passedInfo;
            passedInfo = default;
            return info;
        }

        /// <summary>The gate at the top of an [Rpc] method: whether its body runs on this player.</summary>
        internal static bool Gate(NetworkBehaviour b, string method, object[] args)
        {
            if (incomingBehaviour != null && ReferenceEquals(incomingBehaviour, b) && incomingMethod == method)
            {
                passedInfo = incomingInfo;
                incomingBehaviour = null;
                incomingMethod = null;
                return true;
            }
            MethodInfo m = Find(b.GetType(), method);
            RpcAttribute rpc = m?.GetCustomAttribute<RpcAttribute>() ?? new RpcAttribute();
            NetworkObject o = b.Object;
            NetworkRunner runner = b.Runner;
            string call = Describe(method, m, args);
            if (o == null || runner == null || !runner.IsRunning || !o.attached)
            {
                Debug.LogError("RPC " + b.GetType().Name + "." + call + " was called on a NetworkBehaviour that is not spawned; it is neither sent nor run.");
                return false;
            }
            PlayerRef local = runner.LocalPlayer;
            if (!IsSource(rpc.Sources, o, local))
            {
                Debug.LogWarning("[Network] " + call + " not sent: this player is not one of its sources (" + rpc.Sources + ")");
                return false;
            }
            PlayerRef? only = TargetParameter(m, args);
            bool here = only.HasValue ? only.Value == local : IsTarget(rpc.Targets, o, local);
            List<RemotePlayer> to = runner.remotes.Where(r => only.HasValue ? only.Value == r.Player : IsTarget(rpc.Targets, o, r.Player)).ToList();
            string targets = only.HasValue ? only.Value.ToString() : rpc.Targets.ToString();
            if (to.Count > 0)
            {
                Debug.Log("[Network] " + call + " sent to " + targets + " (" + string.Join(", ", to.Select(r => r.Name)) + ")");
            }
            else if (!here && !only.HasValue && (rpc.Targets & RpcTargets.Proxies) == 0)
            {
                Debug.LogWarning("[Network] " + call + " not delivered: no player holds its target " + targets);
            }
            passedInfo = new RpcInfo { Source = local };
            return here && rpc.InvokeLocal;
        }

        /// <summary>An RPC as a simulated player sends it: run here when allowed, else said why not.</summary>
        internal static void Receive(RemotePlayer from, NetworkBehaviour b, MethodInfo m, object[] args)
        {
            RpcAttribute rpc = m.GetCustomAttribute<RpcAttribute>();
            NetworkObject o = b.Object;
            if (o == null || !o.attached || o.runner == null || !o.runner.IsRunning) throw new ArgumentException(b.name + " is not spawned on a running runner");
            string call = Describe(m.Name, m, args);
            if (!IsSource(rpc.Sources, o, from.Player))
            {
                Debug.Log("[Network] " + call + " from " + from.Name + " does not run here: " + from.Name + " is not one of its sources (" + rpc.Sources + ")");
                return;
            }
            PlayerRef local = o.runner.LocalPlayer;
            PlayerRef? only = TargetParameter(m, args);
            bool here = only.HasValue ? only.Value == local : IsTarget(rpc.Targets, o, local);
            if (!here)
            {
                Debug.Log("[Network] " + call + " from " + from.Name + " does not run here: this player is not one of its targets (" + (only.HasValue ? only.Value.ToString() : rpc.Targets.ToString()) + ")");
                return;
            }
            ParameterInfo[] ps = m.GetParameters();
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].ParameterType == typeof(RpcInfo)) args[i] = new RpcInfo { Source = from.Player };
            }
            incomingBehaviour = b;
            incomingMethod = m.Name;
            incomingInfo = new RpcInfo { Source = from.Player };
            try
            {
                m.Invoke(b, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            finally
            {
                incomingBehaviour = null;
                incomingMethod = null;
            }
        }

        /// <summary>A proxy here is a player without state authority.</summary>
        static bool IsSource(RpcSources sources, NetworkObject o, PlayerRef player)
        {
            bool state = o.StateAuthority == player;
            return ((sources & RpcSources.StateAuthority) != 0 && state)
                || ((sources & RpcSources.InputAuthority) != 0 && o.InputAuthority == player)
                || ((sources & RpcSources.Proxies) != 0 && !state);
        }

        static bool IsTarget(RpcTargets targets, NetworkObject o, PlayerRef player)
        {
            bool state = o.StateAuthority == player;
            return ((targets & RpcTargets.StateAuthority) != 0 && state)
                || ((targets & RpcTargets.InputAuthority) != 0 && o.InputAuthority == player)
                || ((targets & RpcTargets.Proxies) != 0 && !state);
        }

        /// <summary>The value of the [RpcTarget] parameter, when the RPC has one.</summary>
        static PlayerRef? TargetParameter(MethodInfo m, object[] args)
        {
            if (m == null) return null;
            ParameterInfo[] ps = m.GetParameters();
            for (int i = 0; i < ps.Length && i < args.Length; i++)
            {
                if (ps[i].GetCustomAttribute<RpcTargetAttribute>() != null && args[i] is PlayerRef target) return target;
            }
            return null;
        }

        /// <summary>The call as the log shows it: RPC_Name(1, "text"), without the RpcInfo.</summary>
        static string Describe(string method, MethodInfo m, object[] args)
        {
            ParameterInfo[] ps = m?.GetParameters();
            var shown = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (ps != null && i < ps.Length && ps[i].ParameterType == typeof(RpcInfo)) continue;
                object a = args[i];
                shown.Add(a == null ? "null" : a is string s ? "\"" + s + "\"" : a is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : a.ToString());
            }
            return method + "(" + string.Join(", ", shown) + ")";
        }
    }
}
