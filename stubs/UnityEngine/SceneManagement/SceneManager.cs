// Stand-in for the Unity engine's scene management (UnityEngine.SceneManagement): scenes are
// read from scene files (see StandIn.Runtime) and loaded in single or additive mode.
using System;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }

        public int handle => data?.handle ?? 0;
        public string name => data?.name;
        public string path => data?.path;
        public int buildIndex => data != null ? data.buildIndex : -1;
        public bool isLoaded => data != null && data.isLoaded;
        public bool IsValid() => data != null;
        /// <summary>
        /// An invalid scene gives an empty array here, while Unity throws an ArgumentException for
        /// an invalid scene.
        /// </summary>
        public GameObject[] GetRootGameObjects() => data?.roots.Select(t => t.gameObject).ToArray() ?? new GameObject[0];

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.data == rhs.data;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.data != rhs.data;
        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
        internal static void RaiseActiveSceneChanged(Scene previous, Scene next) => activeSceneChanged?.Invoke(previous, next);
        internal static void ClearEvents()
        {
            sceneLoaded = null;
            activeSceneChanged = null;
        }

        public static Scene GetActiveScene() => new Scene(Runtime.activeScene);
        public static Scene GetSceneByName(string name) => new Scene(Runtime.scenes.FirstOrDefault(s => s.name == name));
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            Runtime.SetActiveScene(scene.data);
            return true;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Runtime.LoadSceneAsync(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Runtime.LoadSceneAsync(sceneName, mode);

        /// <summary>A new empty scene, loaded additively at once (not made active).</summary>
        public static Scene CreateScene(string sceneName) => new Scene(Runtime.CreateScene(sceneName));

        /// <summary>Moves the source scene's objects into the destination scene, then unloads the source.</summary>
        public static void MergeScenes(Scene sourceScene, Scene destinationScene)
        {
            if (!sourceScene.isLoaded || !destinationScene.isLoaded) throw new ArgumentException("Source and destination scenes must be loaded");
            if (sourceScene == destinationScene) throw new ArgumentException("Source and destination scenes must differ");
            Runtime.MergeScenes(sourceScene.data, destinationScene.data);
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene) => Runtime.UnloadSceneAsync(scene.data);
    }
}
