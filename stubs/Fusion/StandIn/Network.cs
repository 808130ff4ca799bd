// Part of the Photon Fusion stand-in: its hook into the engine stand-in's player loop (a network
// tick on each fixed step) and the host's "remote" commands, which simulate the other players of
// the session: join, leave, set (a networked value as another player writes it) and rpc (an RPC as
// another player sends it).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.StandIn;

namespace Fusion.StandIn
{
    /// <summary>A simulated player of the session.</summary>
    internal sealed class RemotePlayer
    {
        public string Name;
        public PlayerRef Player;
    }

    public static class Network
    {
        static bool hooked;
        /// <summary>The host's "remote server down": sessions end and shared sessions cannot start.</summary>
        public static bool ServerDown;
        static readonly List<(NetworkObject target, float deadline, TaskCompletionSource<bool> done)> waiters =
            new List<(NetworkObject, float, TaskCompletionSource<bool>)>();

        /// <summary>
        /// Installs the stand-in into the player loop and the host's commands ("remote"); the host
        /// and the tests call it once at start (again for each test: it forgets waiting calls).
        /// </summary>
        public static void Install()
        {
            HookTick();
            Commands.Extra["remote"] = Remote;
            waiters.Clear();
            ServerDown = false;
            NetworkRunner.instances.RemoveAll(r => r == null);
        }

        internal static void HookTick()
        {
            if (hooked) return;
            hooked = true;
            Runtime.NetworkTick += Tick;
            Values.Parsers.Add((token, type) =>
                type == typeof(PlayerRef) || type == typeof(NetworkId) || type == typeof(NetworkBool) || type == typeof(Guid)
                || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(NetworkString<>))
                    ? Parse(token, type, NetworkRunner.instances.FirstOrDefault(r => r != null))
                    : null);
        }

        static void Tick()
        {
            foreach (NetworkRunner runner in NetworkRunner.instances.ToArray())
            {
                if (runner != null) runner.Tick();
            }
            foreach (var w in waiters.ToArray())
            {
                bool held = w.target != null && w.target.HasStateAuthority;
                if (!held && Time.time < w.deadline) continue;
                waiters.Remove(w);
                w.done.SetResult(held);
            }
        }

        /// <summary>Asks for state authority and completes (on a network tick) when held, or false after maxWaitTime seconds.</summary>
        internal static Task<bool> WaitForStateAuthority(NetworkObject target, float maxWaitTime)
        {
            if (target == null) return Task.FromResult(false);
            if (!target.HasStateAuthority && target.attached) target.RequestStateAuthority();
            if (target.HasStateAuthority) return Task.FromResult(true);
            var done = new TaskCompletionSource<bool>();
            waiters.Add((target, Time.time + maxWaitTime, done));
            return done.Task;
        }

        // ---- the "remote" commands ----

        static NetworkRunner Running() =>
            NetworkRunner.instances.FirstOrDefault(r => r != null && r.IsRunning) ?? throw new ArgumentException("no NetworkRunner is running");

        static void Remote(List<string> args)
        {
            if (args.Count == 0) throw new ArgumentException("remote join|leave|set|rpc|spawn ...");
            string verb = args[0];
            List<string> rest = args.Skip(1).ToList();
            switch (verb)
            {
                case "join": Join(Need(rest, 1)[0]); break;
                case "leave": Leave(Need(rest, 1)[0]); break;
                case "set": Set(rest); break;
                case "rpc": Rpc(rest); break;
                case "spawn": Spawn(rest); break;
                case "server": ServerDown = Need(rest, 1)[0] == "down"; if (ServerDown) foreach (NetworkRunner r in NetworkRunner.instances.ToArray()) if (r != null && r.IsConnectedToServer) r.Shutdown(false); break;
                default: throw new ArgumentException("unknown remote command '" + verb + "' (join, leave, set, rpc, spawn, server)");
            }
        }

        static List<string> Need(List<string> args, int count)
        {
            if (args.Count < count) throw new ArgumentException("needs " + count + " argument(s)");
            return args;
        }

        /// <summary>A new player joins and spawns the local player's player prefabs as its own objects.</summary>
        static void Join(string name)
        {
            NetworkRunner runner = Running();
            if (runner.Mode == GameMode.Single) throw new ArgumentException("the runner is in Single mode: nobody can join");
            if (runner.remotes.Any(r => r.Name == name)) throw new ArgumentException(name + " has joined already");
            var player = new RemotePlayer { Name = name, Player = runner.nextPlayerId++ };
            runner.remotes.Add(player);
            runner.SessionInfo.PlayerCount = 1 + runner.remotes.Count;
            Debug.Log("[Network] " + name + " joined as " + player.Player);
            foreach (GameObject prefab in runner.playerPrefabs.ToArray())
            {
                if (prefab != null) SpawnPlayerObject(runner, player, prefab);
            }
        }

        /// <summary>A simulated player's copy of a player object: named Prefab(NAME), its own authorities.</summary>
        internal static void SpawnPlayerObject(NetworkRunner runner, RemotePlayer player, GameObject prefab) =>
            runner.SpawnFor(prefab, null, null, player.Player, player.Player, null, prefab.name + "(" + player.Name + ")");

        /// <summary>A player leaves: its objects are despawned, and the local player takes over what it held.</summary>
        static void Leave(string name)
        {
            NetworkRunner runner = Running();
            RemotePlayer player = Player(runner, name);
            foreach (NetworkObject o in runner.objects.ToArray())
            {
                if (o != null && o.attached && o.spawnedBy == player.Player) runner.DespawnNow(o, true);
            }
            runner.remotes.Remove(player);
            runner.SessionInfo.PlayerCount = 1 + runner.remotes.Count;
            foreach (NetworkObject o in runner.objects.ToArray())
            {
                if (o == null || !o.attached) continue;
                if (o.inputAuthority == player.Player) o.inputAuthority = PlayerRef.None;
                if (o.stateAuthority == player.Player) o.SetStateAuthority(runner.LocalPlayer);
            }
            Debug.Log("[Network] " + name + " left");
        }

        static RemotePlayer Player(NetworkRunner runner, string name) =>
            runner.remotes.FirstOrDefault(r => r.Name == name) ?? throw new ArgumentException("no remote player named " + name);

        /// <summary>The player named first (when the first argument names one), else the first who joined.</summary>
        static RemotePlayer Sender(NetworkRunner runner, List<string> args)
        {
            RemotePlayer named = args.Count > 0 ? runner.remotes.FirstOrDefault(r => r.Name == args[0]) : null;
            if (named != null)
            {
                args.RemoveAt(0);
                return named;
            }
            return runner.remotes.FirstOrDefault() ?? throw new ArgumentException("no remote player has joined (remote join NAME)");
        }

        /// <summary>remote set [NAME] PATH Component.Property[.member] VALUE</summary>
        static void Set(List<string> args)
        {
            NetworkRunner runner = Running();
            RemotePlayer from = Sender(runner, args);
            Need(args, 3);
            (NetworkBehaviour b, string rest) = Behaviour(args[0], args[1]);
            string[] path = rest.Split('.');
            NetworkedProperty property = NetworkedProperty.Of(b.GetType()).FirstOrDefault(p => p.Name == path[0])
                ?? throw new ArgumentException(b.GetType().Name + " has no [Networked] property " + path[0]);
            if (b.Object == null || !b.Object.attached || b.Object.runner != runner) throw new ArgumentException(args[0] + " is not spawned on the running runner");
            string text = string.Join(" ", args.Skip(2));
            b.Object.SetStateAuthority(from.Player);
            object state;
            INetworkCollection collection = property.Collection(b);
            if (collection != null)
            {
                if (path.Length > 1) throw new ArgumentException("a collection is set whole");
                object saved = collection.Capture();
                collection.Assign(Entries(text, collection));
                state = collection.Capture();
                collection.Restore(saved);
            }
            else
            {
                state = path.Length == 1
                    ? Parse(text, property.ValueType, runner)
                    : SetMember(NetworkState.GetState(b, property), path.Skip(1).ToArray(), text, runner);
            }
            NetworkState.SetState(b, property, state);
        }

        /// <summary>remote rpc [NAME] PATH Component.Method [ARGS]</summary>
        static void Rpc(List<string> args)
        {
            NetworkRunner runner = Running();
            RemotePlayer from = Sender(runner, args);
            Need(args, 2);
            (NetworkBehaviour b, string methodName) = Behaviour(args[0], args[1]);
            MethodInfo m = Rpcs.Find(b.GetType(), methodName) ?? throw new ArgumentException(b.GetType().Name + " has no [Rpc] method " + methodName);
            ParameterInfo[] ps = m.GetParameters();
            string[] given = args.Skip(2).ToArray();
            int needed = ps.Count(p => p.ParameterType != typeof(RpcInfo));
            if (given.Length != needed) throw new ArgumentException(methodName + " takes " + needed + " argument(s)");
            var values = new object[ps.Length];
            int next = 0;
            for (int i = 0; i < ps.Length; i++)
            {
                // Only Source is set on the RpcInfo passed to the method. Fusion's RpcInfo also
                // carries the tick and channel the call came with.
                values[i] = ps[i].ParameterType == typeof(RpcInfo) ? new RpcInfo { Source = from.Player } : Parse(given[next++], ps[i].ParameterType, runner);
            }
            Rpcs.Receive(from, b, m, values);
        }

        /// <summary>
        /// remote spawn [NAME] PREFAB [Component.Property=VALUE ...]: an object that another player
        /// spawned, with the networked state it gave it, arriving here as a proxy of that player.
        /// </summary>
        static void Spawn(List<string> args)
        {
            NetworkRunner runner = Running();
            RemotePlayer from = Sender(runner, args);
            GameObject prefab = Values.FindByPath(Need(args, 1)[0]) ?? throw new ArgumentException("no object at " + args[0]);
            runner.SpawnFor(prefab, null, null, from.Player, from.Player, (r, spawned) =>
            {
                foreach (string assignment in args.Skip(1))
                {
                    int eq = assignment.IndexOf('=');
                    (NetworkBehaviour b, string name) = Behaviour(spawned.gameObject, assignment.Substring(0, eq));
                    NetworkedProperty property = NetworkedProperty.Of(b.GetType()).FirstOrDefault(p => p.Name == name)
                        ?? throw new ArgumentException(b.GetType().Name + " has no [Networked] property " + name);
                    property.Write(b, Parse(assignment.Substring(eq + 1), property.ValueType, runner));
                }
            }, null);
        }

        /// <summary>The behaviour named by PATH and Component.rest, and the rest.</summary>
        static (NetworkBehaviour, string) Behaviour(string path, string memberPath) =>
            Behaviour(Values.FindByPath(path) ?? throw new ArgumentException("no object at " + path), memberPath);

        static (NetworkBehaviour, string) Behaviour(GameObject go, string memberPath)
        {
            string[] segments = memberPath.Split('.');
            for (int k = segments.Length - 1; k >= 1; k--)
            {
                Type type = Values.FindType(string.Join(".", segments.Take(k)), typeof(NetworkBehaviour));
                if (type == null) continue;
                var b = go.GetComponent(type) as NetworkBehaviour;
                if (b == null) throw new ArgumentException(go.name + " has no " + type.Name);
                return (b, string.Join(".", segments.Skip(k)));
            }
            throw new ArgumentException("no NetworkBehaviour named in " + memberPath);
        }

        /// <summary>A copy of a struct state with one (nested) field or property set.</summary>
        static object SetMember(object state, string[] path, string text, NetworkRunner runner)
        {
            if (state == null) throw new ArgumentException("the value is null");
            state = System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(state);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type type = state.GetType();
            FieldInfo field = type.GetField(path[0], flags);
            PropertyInfo property = field == null ? type.GetProperty(path[0], flags) : null;
            if (field == null && property == null) throw new ArgumentException(type.Name + " has no member " + path[0]);
            Type memberType = field?.FieldType ?? property.PropertyType;
            object current = field != null ? field.GetValue(state) : property.GetValue(state);
            object value = path.Length == 1 ? Parse(text, memberType, runner) : SetMember(current, path.Skip(1).ToArray(), text, runner);
            if (field != null) field.SetValue(state, value);
            else property.SetValue(state, value);
            return state;
        }

        /// <summary>{key=value,...} for a dictionary.</summary>
        static List<KeyValuePair<object, object>> Entries(string text, INetworkCollection collection)
        {
            string inner = text.Trim();
            if (!inner.StartsWith("{") || !inner.EndsWith("}")) throw new ArgumentException("a dictionary is written {key=value,...}");
            var entries = new List<KeyValuePair<object, object>>();
            NetworkRunner runner = Running();
            foreach (string pair in Values.Split(inner.Substring(1, inner.Length - 2), ',').Where(p => p.Length > 0))
            {
                int eq = pair.IndexOf('=');
                if (eq < 0) throw new ArgumentException("'" + pair + "' is not key=value");
                entries.Add(new KeyValuePair<object, object>(
                    Parse(pair.Substring(0, eq), collection.KeyType, runner),
                    Parse(pair.Substring(eq + 1), collection.ValueType, runner)));
            }
            return entries;
        }

        /// <summary>
        /// A command value for a network type: NetworkBool as true/false, NetworkString as text,
        /// PlayerRef as an id, a remote player's name, "local" or "None", NetworkId as a number or
        /// @PATH (that object's id), a struct as {member=value,...}; others as the engine reads them.
        /// </summary>
        internal static object Parse(string token, Type type, NetworkRunner runner)
        {
            token = token.Trim();
            if (type == typeof(NetworkBool)) return (NetworkBool)(bool)Values.Parse(token, typeof(bool));
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(NetworkString<>))
            {
                return type.GetMethod("op_Implicit", new[] { typeof(string) }).Invoke(null, new object[] { Values.Unquote(token) });
            }
            if (type == typeof(PlayerRef))
            {
                if (token == "None") return PlayerRef.None;
                if (token == "local") return runner.LocalPlayer;
                RemotePlayer named = runner.remotes.FirstOrDefault(r => r.Name == token);
                if (named != null) return named.Player;
                return (PlayerRef)int.Parse(token, CultureInfo.InvariantCulture);
            }
            if (type == typeof(NetworkId))
            {
                if (token.StartsWith("@"))
                {
                    GameObject go = Values.FindByPath(token.Substring(1)) ?? throw new ArgumentException("no object at " + token.Substring(1));
                    NetworkObject o = go.GetComponent<NetworkObject>() ?? throw new ArgumentException(token.Substring(1) + " has no NetworkObject");
                    return o.Id;
                }
                return new NetworkId { Raw = uint.Parse(token, CultureInfo.InvariantCulture) };
            }
            if (type == typeof(Guid)) return Guid.Parse(Values.Unquote(token));
            if (type.IsValueType && !type.IsPrimitive && !type.IsEnum && token.StartsWith("{") && token.EndsWith("}")
                && (type.Namespace == null || !type.Namespace.StartsWith("UnityEngine")))
            {
                object state = Activator.CreateInstance(type);
                foreach (string pair in Values.Split(token.Substring(1, token.Length - 2), ',').Where(p => p.Length > 0))
                {
                    int eq = pair.IndexOf('=');
                    if (eq < 0) throw new ArgumentException("'" + pair + "' is not member=value");
                    state = SetMember(state, new[] { pair.Substring(0, eq).Trim() }, pair.Substring(eq + 1), runner);
                }
                return state;
            }
            return Values.Parse(token, type);
        }
    }
}
