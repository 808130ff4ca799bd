// Stand-in for Photon Fusion's NetworkRunner (Fusion): a single local peer of a session (shared or
// single mode). It spawns and despawns network objects, registers scene objects, finds objects by
// id and runs the network tick on the engine's fixed step; other players are simulated by the
// host's "remote" commands (Fusion.StandIn.Network).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Fusion
{
    public enum GameMode
    {
        Single = 1,
        Shared = 2
    }

    /// <summary>How to start a session; a scene file can write it as {GameMode=Shared,SessionName="room"}.</summary>
    [Serializable]
    public struct StartGameArgs
    {
        public GameMode GameMode;
        public string SessionName;
    }

    public class StartGameResult
    {
        public bool Ok { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }

    public class SessionInfo
    {
        public string Name { get; internal set; }
        public int PlayerCount { get; internal set; }
    }

    public class NetworkRunner : MonoBehaviour
    {
        public delegate void OnBeforeSpawned(NetworkRunner runner, NetworkObject obj);

        enum State { Idle, Starting, Running, Shutdown }

        /// <summary>The id of the local player in a session.</summary>
        internal static readonly PlayerRef LocalPlayerRef = 1;

        internal static readonly List<NetworkRunner> instances = new List<NetworkRunner>();

        State state;
        GameMode mode;
        TaskCompletionSource<StartGameResult> starting;
        uint nextId = 1;
        // The attached objects, in spawn order.
        internal readonly List<NetworkObject> objects = new List<NetworkObject>();
        // The simulated other players of the session, and the next id one gets.
        internal readonly List<StandIn.RemotePlayer> remotes = new List<StandIn.RemotePlayer>();
        internal int nextPlayerId = 2;
        // The prefabs the local player spawned as its own player objects (input authority its own).
        internal readonly List<GameObject> playerPrefabs = new List<GameObject>();

        public bool IsRunning => state == State.Running;
        public bool IsShutdown => state == State.Shutdown;
        public bool IsConnectedToServer => state == State.Running && mode == GameMode.Shared;
        public PlayerRef LocalPlayer => state == State.Running ? LocalPlayerRef : PlayerRef.None;
        public SessionInfo SessionInfo { get; } = new SessionInfo();

        internal GameMode Mode => mode;

        void Awake()
        {
            StandIn.Network.HookTick();
        }

        void OnDestroy()
        {
            if (state == State.Running || state == State.Starting) Stop(false);
            instances.Remove(this);
        }

        /// <summary>
        /// Starts the session: at the next network tick (after a scene that made the runner has
        /// loaded) the runner runs, the network objects of the loaded scenes become its scene
        /// objects, and the task completes.
        /// </summary>
        public Task<StartGameResult> StartGame(StartGameArgs args)
        {
            if (state != State.Idle)
            {
                return Task.FromResult(new StartGameResult { Ok = false, ErrorMessage = "The runner was started already." });
            }
            StandIn.Network.HookTick();
            mode = args.GameMode == GameMode.Single ? GameMode.Single : GameMode.Shared;
            SessionInfo.Name = args.SessionName ?? "";
            state = State.Starting;
            starting = new TaskCompletionSource<StartGameResult>();
            if (!instances.Contains(this)) instances.Add(this);
            return starting.Task;
        }

        void Begin()
        {
            state = State.Running;
            SessionInfo.PlayerCount = 1;
            Debug.Log("[Network] " + mode + " session \"" + SessionInfo.Name + "\" started; the local player is " + LocalPlayer);
            var sceneObjects = FindObjectsOfType<NetworkObject>(true)
                .Where(o => o.gameObject.activeInHierarchy && o.gameObject.scene.name != "DontDestroyOnLoad");
            RegisterSceneObjects(sceneObjects);
            TaskCompletionSource<StartGameResult> done = starting;
            starting = null;
            done.SetResult(new StartGameResult { Ok = true });
        }

        public NetworkObject Spawn(GameObject prefab, Vector3? position = null, Quaternion? rotation = null,
            PlayerRef? inputAuthority = null, OnBeforeSpawned onBeforeSpawned = null)
        {
            if (prefab == null)
            {
                Debug.LogError("Spawn: the prefab is null.");
                return null;
            }
            if (prefab.GetComponent<NetworkObject>() == null)
            {
                Debug.LogError("Spawn: the prefab " + prefab.name + " has no NetworkObject.");
                return null;
            }
            if (!IsRunning)
            {
                Debug.LogError("Spawn: the NetworkRunner is not running.");
                return null;
            }
            PlayerRef input = inputAuthority ?? PlayerRef.None;
            NetworkObject spawned = SpawnFor(prefab, position, rotation, LocalPlayer, input, onBeforeSpawned, null);
            if (input == LocalPlayer && !playerPrefabs.Contains(prefab))
            {
                // A player object: the simulated players have theirs too.
                playerPrefabs.Add(prefab);
                foreach (StandIn.RemotePlayer remote in remotes.ToArray()) StandIn.Network.SpawnPlayerObject(this, remote, prefab);
            }
            return spawned;
        }

        public NetworkObject Spawn(NetworkObject prefab, Vector3? position = null, Quaternion? rotation = null,
            PlayerRef? inputAuthority = null, OnBeforeSpawned onBeforeSpawned = null) =>
            Spawn(prefab != null ? prefab.gameObject : null, position, rotation, inputAuthority, onBeforeSpawned);

        /// <summary>
        /// Instantiates (a stand-in prefab is an inactive object, so the copy is activated), gives
        /// the object an id and its authorities, copies the backing fields to the state, calls
        /// onBeforeSpawned, then Spawned on every behaviour.
        /// </summary>
        internal NetworkObject SpawnFor(GameObject prefab, Vector3? position, Quaternion? rotation, PlayerRef owner,
            PlayerRef input, OnBeforeSpawned onBeforeSpawned, string cloneName)
        {
            GameObject copy = position.HasValue || rotation.HasValue
                ? Instantiate(prefab, position ?? prefab.transform.position, rotation ?? prefab.transform.rotation)
                : Instantiate(prefab);
            if (cloneName != null) copy.name = cloneName;
            if (!copy.activeSelf) copy.SetActive(true);
            NetworkObject networkObject = copy.GetComponent<NetworkObject>();
            networkObject.spawnedByRunner = true;
            networkObject.spawnedBy = owner;
            Attach(networkObject, owner, input);
            NetworkBehaviour[] behaviours = networkObject.Behaviours();
            // The prefab's networked values are the copy's defaults, as a Fusion prefab carries them.
            NetworkBehaviour[] originals = prefab.GetComponent<NetworkObject>()?.Behaviours() ?? new NetworkBehaviour[0];
            for (int i = 0; i < behaviours.Length && i < originals.Length; i++)
            {
                foreach (StandIn.NetworkedProperty p in StandIn.NetworkedProperty.Of(behaviours[i].GetType()))
                {
                    if (p.Property.CanWrite) p.Write(behaviours[i], p.Read(originals[i]));
                }
            }
            foreach (NetworkBehaviour b in behaviours) Guard(() => b.CopyBackingFieldsToState(true));
            if (onBeforeSpawned != null) Guard(() => onBeforeSpawned(this, networkObject));
            foreach (NetworkBehaviour b in behaviours) StandIn.NetworkState.Capture(b);
            foreach (NetworkBehaviour b in behaviours) Guard(b.Spawned);
            foreach (NetworkBehaviour b in behaviours) StandIn.NetworkState.CaptureIfAuthority(b);
            return networkObject;
        }

        void Attach(NetworkObject networkObject, PlayerRef stateAuthority, PlayerRef inputAuthority)
        {
            networkObject.runner = this;
            networkObject.id = new NetworkId { Raw = nextId++ };
            networkObject.stateAuthority = stateAuthority;
            networkObject.inputAuthority = inputAuthority;
            networkObject.attached = true;
            objects.Add(networkObject);
            foreach (NetworkBehaviour b in networkObject.Behaviours()) b.Object = networkObject;
        }

        /// <summary>Scene objects get ids; the local player holds their state authority; Spawned is called.</summary>
        public void RegisterSceneObjects(IEnumerable<NetworkObject> sceneObjects)
        {
            if (!IsRunning)
            {
                Debug.LogError("RegisterSceneObjects: the NetworkRunner is not running.");
                return;
            }
            var added = new List<NetworkObject>();
            foreach (NetworkObject o in sceneObjects)
            {
                if (o == null || o.attached || added.Contains(o)) continue;
                Attach(o, LocalPlayer, PlayerRef.None);
                added.Add(o);
            }
            foreach (NetworkObject o in added)
            {
                NetworkBehaviour[] behaviours = o.Behaviours();
                foreach (NetworkBehaviour b in behaviours) Guard(() => b.CopyBackingFieldsToState(true));
                foreach (NetworkBehaviour b in behaviours) StandIn.NetworkState.Capture(b);
                foreach (NetworkBehaviour b in behaviours) Guard(b.Spawned);
                foreach (NetworkBehaviour b in behaviours) StandIn.NetworkState.CaptureIfAuthority(b);
            }
        }

        /// <summary>Despawns an object this player holds state authority over: Despawned, then destroyed.</summary>
        public void Despawn(NetworkObject networkObject)
        {
            // Despawned callbacks that despawn their own object again: already on its way, nothing to do.
            if (networkObject != null && networkObject.attached && !objects.Contains(networkObject)) return;
            if (networkObject == null || !networkObject.attached || networkObject.runner != this)
            {
                Debug.LogError("Despawn: the object is not spawned on this runner.");
                return;
            }
            if (!networkObject.HasStateAuthority)
            {
                Debug.LogError("Despawn: " + networkObject.name + " can only be despawned by its state authority.");
                return;
            }
            DespawnNow(networkObject, true);
        }

        internal void DespawnNow(NetworkObject networkObject, bool destroy)
        {
            NetworkBehaviour[] behaviours = networkObject.Behaviours();
            objects.Remove(networkObject);
            foreach (NetworkBehaviour b in behaviours) Guard(() => b.Despawned(this, true));
            foreach (NetworkBehaviour b in behaviours) Guard(b.CopyStateToBackingFields);
            networkObject.attached = false;
            if (destroy) Destroy(networkObject.gameObject);
        }

        public bool TryFindObject(NetworkId id, out NetworkObject networkObject)
        {
            networkObject = objects.FirstOrDefault(o => o != null && o.attached && o.id == id);
            return networkObject != null;
        }

        /// <summary>Ends the session: spawned objects are despawned and destroyed, scene objects despawned.</summary>
        public Task Shutdown(bool destroyGameObject = true)
        {
            if (state == State.Running || state == State.Starting) Stop(true);
            if (destroyGameObject) Destroy(gameObject);
            return Task.CompletedTask;
        }

        void Stop(bool despawn)
        {
            if (despawn)
            {
                foreach (NetworkObject o in objects.ToArray())
                {
                    if (o != null && o.attached) DespawnNow(o, o.spawnedByRunner);
                }
            }
            objects.Clear();
            remotes.Clear();
            state = State.Shutdown;
            SessionInfo.PlayerCount = 0;
            starting?.SetResult(new StartGameResult { Ok = false, ErrorMessage = "The runner was shut down." });
            starting = null;
            instances.Remove(this);
        }

        /// <summary>One network tick: start if asked, FixedUpdateNetwork, then change detection.</summary>
        internal void Tick()
        {
            if (state == State.Starting && !(StandIn.Network.ServerDown && mode == GameMode.Shared)) Begin();
            if (state != State.Running) return;
            objects.RemoveAll(o => o == null);
            foreach (NetworkObject o in objects.ToArray())
            {
                if (!o.releasing) continue;
                o.releasing = false;
                if (o.HasStateAuthority) o.SetStateAuthority(PlayerRef.None);
            }
            foreach (NetworkObject o in objects.ToArray())
            {
                if (o == null || !o.attached || !o.HasStateAuthority) continue;
                foreach (NetworkBehaviour b in o.Behaviours()) Guard(b.FixedUpdateNetwork);
            }
            foreach (NetworkObject o in objects.ToArray())
            {
                if (o == null || !o.attached) continue;
                foreach (NetworkBehaviour b in o.Behaviours())
                {
                    if (b != null) StandIn.NetworkState.Detect(b);
                }
            }
        }

        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
