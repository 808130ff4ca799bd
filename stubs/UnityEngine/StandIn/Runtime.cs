// Part of the Unity engine stand-in: the player loop that the host and the tests drive. It keeps
// the scenes and their objects, runs the lifecycle messages as Unity does (Awake and OnEnable on
// activation, Start before the first Update, FixedUpdate on a fixed step, Update, coroutines,
// LateUpdate, then destroys) and loads scenes from scene files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    internal sealed class SceneData
    {
        static int nextHandle;
        public readonly int handle = ++nextHandle;
        public string name;
        public string path;
        public int buildIndex = -1;
        public bool isLoaded = true;
        public bool loading;
        public readonly List<Transform> roots = new List<Transform>();
    }

    public static class Runtime
    {
        /// <summary>The simulated duration of one frame in seconds.</summary>
        public const float FrameStep = 0.02f;

        internal static readonly List<SceneData> scenes = new List<SceneData>();
        internal static SceneData activeScene;
        internal static SceneData loadingScene;
        static SceneData dontDestroyScene;
        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<Component> behaviours = new List<Component>();
        static readonly List<(Object target, double time)> pendingDestroys = new List<(Object, double)>();
        static readonly List<AsyncOperation> operations = new List<AsyncOperation>();
        static double fixedAccumulator;
        internal static bool quitRequested;

        /// <summary>Folders searched for "NAME.scene" files, in order.</summary>
        public static readonly List<string> SceneFolders = new List<string>();
        /// <summary>Scene texts registered by name (asset bundles, tests); searched before the folders.</summary>
        public static readonly Dictionary<string, string> SceneSources = new Dictionary<string, string>();
        /// <summary>Assets made by the "asset" command, referable as @NAME.</summary>
        public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        /// <summary>The stand-in's data folder: PlayerPrefs and Application.persistentDataPath.</summary>
        public static string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SpacesStandIn");
        /// <summary>Where Debug output goes; every line is also kept in Log.</summary>
        public static TextWriter Output = Console.Out;
        public static readonly List<string> Log = new List<string>();

        public static bool QuitRequested => quitRequested;

        /// <summary>Raised on each fixed step after physics: the network stand-in's tick.</summary>
        public static event Action NetworkTick;

        /// <summary>Raised when a loaded scene's objects are made and its references filled, before they wake.</summary>
        public static event Action SceneMade;

        /// <summary>Forgets every object, scene, asset and time: a fresh player, as for each test.</summary>
        public static void Reset()
        {
            foreach (GameObject go in gameObjects) go.destroyed = true;
            foreach (Component c in behaviours) c.destroyed = true;
            foreach (Object asset in Assets.Values) asset.destroyed = true;
            gameObjects.Clear();
            behaviours.Clear();
            pendingDestroys.Clear();
            operations.Clear();
            scenes.Clear();
            Assets.Clear();
            SceneSources.Clear();
            Log.Clear();
            Coroutines.Clear();
            MainThreadContext.Instance.Clear();
            activeScene = loadingScene = dontDestroyScene = null;
            Time.timeD = Time.unscaledTimeD = 0;
            Time.frameCount = 0;
            Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.fixedDeltaTime = 0.02f;
            Time.timeScale = 1f;
            fixedAccumulator = 0;
            quitRequested = false;
            SceneManager.ClearEvents();
            Application.ClearEvents();
            Input.Clear();
            XR.InputDevices.Clear();
            XR.Management.XRGeneralSettings.instance = null;
            EventSystems.EventSystem.pointerTarget = null;
            // Every reset seeds Random with 0, so each run draws the same sequence of numbers,
            // whereas Unity seeds it from a varying value when the player starts.
            Random.InitState(0);
            LayerMask.ResetNames();
            Resources.Clear();
            AssetBundle.UnloadAll();
            Caching.ClearCache();
            Cursor.Reset();
            QualitySettings.Reset();
            GUIUtility.systemCopyBuffer = "";
            Localization.Settings.LocalizationSettings.Reset();
        }

        static string lastLine;
        static int repeats;

        /// <summary>Keeps every log line; the console gets a run of identical lines once, with a count.</summary>
        internal static void WriteLog(LogType type, string text, string stackTrace)
        {
            string line = "[" + type + "] " + text;
            Log.Add(line);
            if (line == lastLine)
            {
                repeats++;
            }
            else
            {
                FlushRepeats();
                Output?.WriteLine(line);
                lastLine = line;
            }
            Application.RaiseLog(text, stackTrace, type);
        }

        /// <summary>Writes the count of a run of repeated log lines, before other output.</summary>
        public static void FlushRepeats()
        {
            if (repeats > 0) Output?.WriteLine("  (the line above repeated " + repeats + " more times)");
            repeats = 0;
            lastLine = null;
        }

        // ---- objects and scenes ----

        internal static IEnumerable<GameObject> AllGameObjects() =>
            gameObjects.ToArray().Where(g => !g.destroyed && SceneOf(g) != null && SceneOf(g).isLoaded);

        internal static SceneData SceneOf(GameObject go) => go.transform.root.gameObject.sceneData;

        internal static void RegisterGameObject(GameObject go)
        {
            SceneData scene = loadingScene ?? activeScene;
            if (scene == null)
            {
                scene = new SceneData { name = "Untitled" };
                scenes.Add(scene);
                activeScene = scene;
            }
            go.sceneData = scene;
            scene.roots.Add(go.transform);
            gameObjects.Add(go);
        }

        internal static bool IsLive(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return false;
            SceneData scene = SceneOf(go);
            return scene != null && !scene.loading;
        }

        internal static void Reparent(Transform t, Transform newParent)
        {
            SceneData scene = SceneOf(t.gameObject);
            if (t.parentTransform != null) t.parentTransform.children.Remove(t);
            else scene?.roots.Remove(t);
            t.parentTransform = newParent;
            if (newParent != null)
            {
                newParent.children.Add(t);
            }
            else
            {
                t.gameObject.sceneData = scene;
                scene?.roots.Add(t);
            }
        }

        internal static int RootIndex(Transform t) => SceneOf(t.gameObject)?.roots.IndexOf(t) ?? 0;

        internal static void SetRootIndex(Transform t, int index)
        {
            List<Transform> roots = SceneOf(t.gameObject).roots;
            roots.Remove(t);
            roots.Insert(Mathf.Clamp(index, 0, roots.Count), t);
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            if (dontDestroyScene == null) dontDestroyScene = new SceneData { name = "DontDestroyOnLoad" };
            go.sceneData?.roots.Remove(go.transform);
            go.sceneData = dontDestroyScene;
            dontDestroyScene.roots.Add(go.transform);
        }

        internal static bool NeedsRectTransform(Type type) =>
            type.GetCustomAttributes<RequireComponent>(true).Any(r => r.m_Type0 == typeof(RectTransform) || r.m_Type1 == typeof(RectTransform) || r.m_Type2 == typeof(RectTransform));

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform)) UseRectTransform(go);
                return go.transform;
            }
            foreach (RequireComponent r in type.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type required in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                {
                    if (required != null && !required.IsAbstract && !required.IsInterface && go.GetComponent(required) == null)
                    {
                        AddComponent(go, required);
                    }
                }
            }
            if (type.GetCustomAttributes<DisallowMultipleComponent>(true).Any() && go.GetComponent(type) != null)
            {
                Debug.LogError("The component " + type.Name + " can't be added because " + go.name + " already contains the same component.");
                return null;
            }
            if (NeedsRectTransform(type)) UseRectTransform(go);
            Component component = CreateComponent(go, type);
            if (IsLive(go)) Awaken(component);
            return component;
        }

        /// <summary>Creates and attaches a component with its serialized defaults, without any message.</summary>
        internal static Component CreateComponent(GameObject go, Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObjectRef = go;
            Serialization.FillDefaults(component);
            go.components.Add(component);
            behaviours.Add(component);
            return component;
        }

        static void UseRectTransform(GameObject go)
        {
            Transform old = go.transformComponent;
            if (old is RectTransform) return;
            var rect = new RectTransform { gameObjectRef = go };
            rect.localPosition = old.localPosition;
            rect.localRotation = old.localRotation;
            rect.localScale = old.localScale;
            rect.parentTransform = old.parentTransform;
            List<Transform> siblings = old.parentTransform != null ? old.parentTransform.children : SceneOf(go)?.roots;
            if (siblings != null) siblings[siblings.IndexOf(old)] = rect;
            foreach (Transform child in old.children)
            {
                child.parentTransform = rect;
                rect.children.Add(child);
            }
            go.components[go.components.IndexOf(old)] = rect;
            go.transformComponent = rect;
            old.destroyed = true;
        }

        // ---- lifecycle ----

        static void Awaken(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                Messages.Send(c, "Awake");
            }
            if (!c.destroyed && !c.enableCalled && (!(c is Behaviour b) || b.enabled) && IsLive(c.gameObject))
            {
                c.enableCalled = true;
                Messages.Send(c, "OnEnable");
            }
        }

        internal static void Activate(GameObject go)
        {
            Activate(go.SelfAndDescendants(false).SelectMany(g => g.components).ToArray());
        }

        static void Activate(Component[] components)
        {
            foreach (Component c in InExecutionOrder(components))
            {
                if (!c.destroyed && !(c is Transform) && IsLive(c.gameObject)) Awaken(c);
            }
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (GameObject g in go.SelfAndDescendants(true).ToArray())
            {
                if (IsLive(g)) continue;
                foreach (Component c in g.components.ToArray())
                {
                    if (c.enableCalled)
                    {
                        c.enableCalled = false;
                        Messages.Send(c, "OnDisable");
                    }
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                }
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.awoken || b.destroyed || !IsLive(b.gameObject)) return;
            if (b.enabled && !b.enableCalled)
            {
                b.enableCalled = true;
                Messages.Send(b, "OnEnable");
            }
            else if (!b.enabled && b.enableCalled)
            {
                b.enableCalled = false;
                Messages.Send(b, "OnDisable");
            }
        }

        internal static void ScheduleDestroy(Object target, float delay) => pendingDestroys.Add((target, Time.timeD + delay));

        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            switch (target)
            {
                case GameObject go:
                    GameObject[] all = go.SelfAndDescendants(true).ToArray();
                    foreach (GameObject g in all)
                    {
                        foreach (Component c in g.components.ToArray())
                        {
                            if (c.enableCalled) { c.enableCalled = false; Messages.Send(c, "OnDisable"); }
                        }
                    }
                    // As in Unity, every component gets OnDestroy while the others are still there.
                    foreach (GameObject g in all)
                    {
                        foreach (Component c in g.components.ToArray()) if (c.awoken) Messages.Send(c, "OnDestroy");
                    }
                    foreach (GameObject g in all)
                    {
                        foreach (Component c in g.components.ToArray()) DestroyComponent(c, false);
                    }
                    if (go.transform.parentTransform != null) go.transform.parentTransform.children.Remove(go.transform);
                    else SceneOf(go)?.roots.Remove(go.transform);
                    foreach (GameObject g in all)
                    {
                        g.destroyed = true;
                        g.transform.destroyed = true;
                        gameObjects.Remove(g);
                    }
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component component:
                    if (component.enableCalled) { component.enableCalled = false; Messages.Send(component, "OnDisable"); }
                    if (component.awoken) Messages.Send(component, "OnDestroy");
                    DestroyComponent(component, true);
                    break;
                default:
                    Messages.Send(target, "OnDisable");
                    Messages.Send(target, "OnDestroy");
                    target.destroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c, bool detach)
        {
            if (c is Transform) return;
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            c.destroyed = true;
            behaviours.Remove(c);
            if (detach) c.gameObject.components.Remove(c);
        }

        // ---- the frame ----

        /// <summary>Runs one frame of the player loop.</summary>
        public static void Frame()
        {
            MainThreadContext.Install();
            Time.frameCount++;
            // Time always moves by the fixed FrameStep of 0.02 s per frame, whatever the wall
            // clock says. In Unity, deltaTime is the measured length of the last frame. At a
            // timeScale of 1, 50 frames make one simulated second.
            Time.unscaledDeltaTime = FrameStep;
            Time.deltaTime = FrameStep * Time.timeScale;
            Time.unscaledTimeD += FrameStep;
            Time.timeD += Time.deltaTime;
            Input.NewFrame();

            RunStarts();
            fixedAccumulator += Time.deltaTime;
            // Because each frame has the same length, the number of fixed steps per frame is
            // predictable. With the default fixedDeltaTime of 0.02 and a timeScale of 1, exactly
            // one step runs per frame. At a timeScale of 0.5 the accumulator reaches 0.01, then
            // 0.02, so a step runs every second frame.
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime - 1e-6)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                float frameDelta = Time.deltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                PhysicsWorld.Step(Time.fixedDeltaTime);
                NetworkTick?.Invoke();
                Coroutines.Resume(Coroutines.Phase.Fixed);
                Time.deltaTime = frameDelta;
            }
            RunStarts();
            Broadcast("Update");
            MainThreadContext.Instance.RunQueued();
            Coroutines.Resume(Coroutines.Phase.Update);
            AdvanceOperations();
            Broadcast("LateUpdate");
            Application.RaiseBeforeRender();
            // Nothing is rendered here. WaitForEndOfFrame coroutines therefore resume right after
            // LateUpdate and onBeforeRender, whereas Unity resumes them after the cameras and GUI
            // have rendered.
            Coroutines.Resume(Coroutines.Phase.EndOfFrame);
            ProcessDestroys();
        }

        /// <summary>Runs frames until the given simulated seconds have passed.</summary>
        public static void Wait(float seconds)
        {
            double until = Time.timeD + seconds - 1e-6;
            while (Time.timeD < until && !quitRequested) Frame();
        }


        static readonly Dictionary<Type, int> executionOrders = new Dictionary<Type, int>();

        /// <summary>A script's [DefaultExecutionOrder]: lower runs first, as Unity orders scripts.</summary>
        internal static int ExecutionOrder(Type type)
        {
            if (!executionOrders.TryGetValue(type, out int order))
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                executionOrders[type] = order;
            }
            return order;
        }

        static Component[] InExecutionOrder(IEnumerable<Component> components) =>
            components.OrderBy(c => ExecutionOrder(c.GetType())).ToArray();

        static void RunStarts()
        {
            foreach (Component c in InExecutionOrder(behaviours))
            {
                if (!c.started && c.enableCalled && !c.destroyed)
                {
                    c.started = true;
                    Messages.Send(c, "Start");
                }
            }
        }

        static void Broadcast(string message)
        {
            foreach (Component c in InExecutionOrder(behaviours))
            {
                if (c.started && c.enableCalled && !c.destroyed) Messages.Send(c, message);
            }
        }

        static void ProcessDestroys()
        {
            var due = pendingDestroys.Where(p => p.time <= Time.timeD + 1e-9).ToList();
            foreach (var p in due)
            {
                pendingDestroys.Remove(p);
                DestroyNow(p.target);
            }
        }

        internal static void AddOperation(AsyncOperation op) => operations.Add(op);

        static void AdvanceOperations()
        {
            foreach (AsyncOperation op in operations.ToArray())
            {
                bool finished;
                try
                {
                    finished = op.advance(op);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    finished = true;
                }
                if (finished)
                {
                    operations.Remove(op);
                    op.Complete();
                }
            }
        }

        // ---- scenes ----

        /// <summary>The scene file text of a scene name, or null when there is none.</summary>
        public static string FindSceneSource(string name, out string path)
        {
            path = null;
            if (SceneSources.TryGetValue(name, out string text)) return text;
            foreach (string folder in SceneFolders)
            {
                string candidate = Path.Combine(folder, name + ".scene");
                if (File.Exists(candidate))
                {
                    path = candidate;
                    return File.ReadAllText(candidate);
                }
            }
            return null;
        }

        internal static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode)
        {
            if (FindSceneSource(name, out _) == null)
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            bool activating = false;
            op.advance = o =>
            {
                // Progress follows a fixed ramp rather than real loading work as in Unity. It
                // reads 0.3, 0.6 and 0.9 after the first three frames, and the fourth frame
                // records allowSceneActivation. The scene loads in the frame after the one that
                // saw allowSceneActivation true, so at the earliest in the fifth frame.
                if (o.progress < 0.9f)
                {
                    o.progress = Math.Min(0.9f, o.progress + 0.3f);
                    return false;
                }
                // Activation follows in the frame after it was allowed.
                if (!activating)
                {
                    activating = o.allowSceneActivation;
                    return false;
                }
                LoadScene(name, mode);
                return true;
            };
            AddOperation(op);
            return op;
        }

        /// <summary>Loads a scene at once, as its activation does: objects made, references filled, then activated.</summary>
        public static Scene LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // The scene is built, woken and reported through sceneLoaded before this call returns.
            // Unity's SceneManager.LoadScene instead completes the load in the next frame.
            MainThreadContext.Install();
            string text = FindSceneSource(name, out string path);
            if (text == null)
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return default;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData old in scenes.ToArray()) UnloadNow(old);
            }
            var scene = new SceneData { name = name, path = path ?? name, loading = true };
            scenes.Add(scene);
            SceneData previousLoading = loadingScene;
            loadingScene = scene;
            try
            {
                new Commands(scene.path).RunScript(text);
                SceneFill.Fill(scene);
            }
            finally
            {
                loadingScene = previousLoading;
                scene.loading = false;
            }
            if (mode == LoadSceneMode.Single || activeScene == null) SetActiveScene(scene);
            SceneMade?.Invoke();
            // A scene wakes as a whole, in script execution order.
            Activate(scene.roots.ToArray().Where(r => IsLive(r.gameObject)).SelectMany(r => r.gameObject.SelfAndDescendants(false)).SelectMany(g => g.components).ToArray());
            SceneManager.RaiseSceneLoaded(new Scene(scene), mode);
            return new Scene(scene);
        }

        /// <summary>
        /// A prefab from a scene file: its objects live outside the loaded scenes and never wake
        /// (as a prefab asset); Instantiate makes live copies. Its first root object is the prefab.
        /// </summary>
        internal static GameObject LoadPrefab(string name, string path, string text)
        {
            var holder = new SceneData { name = "Prefab " + name, path = path, loading = true, isLoaded = false };
            SceneData previousLoading = loadingScene;
            loadingScene = holder;
            try
            {
                new Commands(path).RunScript(text);
                SceneFill.Fill(holder);
            }
            finally
            {
                loadingScene = previousLoading;
            }
            return holder.roots.Count > 0 ? holder.roots[0].gameObject : null;
        }

        /// <summary>An asset from a script of asset and set lines: the asset named NAME, else the first one it made.</summary>
        internal static Object LoadAssetScript(string name, string path, string text)
        {
            var before = new HashSet<Object>(Assets.Values);
            new Commands(path).RunScript(text);
            if (Assets.TryGetValue(name, out Object asset) && !before.Contains(asset)) return asset;
            return Assets.Values.FirstOrDefault(a => !before.Contains(a));
        }

        internal static SceneData CreateScene(string name)
        {
            if (scenes.Any(s => s.name == name)) throw new ArgumentException("A scene named '" + name + "' already exists");
            var scene = new SceneData { name = name, path = "" };
            scenes.Add(scene);
            if (activeScene == null) SetActiveScene(scene);
            return scene;
        }

        internal static void MergeScenes(SceneData source, SceneData destination)
        {
            foreach (Transform root in source.roots.ToArray())
            {
                root.gameObject.sceneData = destination;
                destination.roots.Add(root);
            }
            source.roots.Clear();
            source.isLoaded = false;
            scenes.Remove(source);
            if (activeScene == source) SetActiveScene(destination);
        }

        internal static void SetActiveScene(SceneData scene)
        {
            SceneData previous = activeScene;
            activeScene = scene;
            if (previous != scene) SceneManager.RaiseActiveSceneChanged(new Scene(previous), new Scene(scene));
        }

        internal static AsyncOperation UnloadSceneAsync(SceneData scene)
        {
            if (scene == null || !scene.isLoaded || !scenes.Contains(scene) || scenes.Count <= 1)
            {
                Debug.LogError(scene != null && scenes.Count <= 1 && scenes.Contains(scene)
                    ? "Unloading the last loaded scene " + scene.name + ", is not supported."
                    : "Scene to unload is invalid");
                return null;
            }
            var op = new AsyncOperation();
            op.advance = o =>
            {
                UnloadNow(scene);
                return true;
            };
            AddOperation(op);
            return op;
        }

        static void UnloadNow(SceneData scene)
        {
            foreach (Transform root in scene.roots.ToArray()) DestroyNow(root.gameObject);
            scene.isLoaded = false;
            scenes.Remove(scene);
            if (activeScene == scene) SetActiveScene(scenes.FirstOrDefault());
        }

        /// <summary>All loaded scenes, the DontDestroyOnLoad one last, for the host's tree.</summary>
        public static IEnumerable<(string name, GameObject[] roots)> LoadedScenes()
        {
            foreach (SceneData s in scenes) yield return (s.name, s.roots.Select(t => t.gameObject).ToArray());
            if (dontDestroyScene != null && dontDestroyScene.roots.Count > 0)
            {
                yield return (dontDestroyScene.name, dontDestroyScene.roots.Select(t => t.gameObject).ToArray());
            }
        }
    }
}
