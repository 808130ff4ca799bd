// Stand-in for the Unity engine's basic services (UnityEngine): ScriptableObject, Time, Debug,
// Application, Random, yield instructions, AsyncOperation and placeholder assets.
using System;
using System.Collections;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            StandIn.Serialization.FillDefaults(so);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
    }

    /// <summary>A blank placeholder for art: the stand-in renders nothing.</summary>
    public partial class Sprite : Object
    {
    }

    /// <summary>
    /// Time runs in fixed frame steps (Runtime.FrameStep), so runs and tests are repeatable.
    /// </summary>
    public static class Time
    {
        internal static double timeD;
        internal static double unscaledTimeD;

        public static float time => (float)timeD;
        public static float unscaledTime => (float)unscaledTimeD;
        public static double timeAsDouble => timeD;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {

        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// These context overloads ignore the context object, while Unity uses it to highlight that
        /// object in the editor when the message is selected.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception)
        {
            MethodBase site = exception.TargetSite;
            string at = site != null ? " (at " + site.DeclaringType?.Name + "." + site.Name + ")" : "";
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message + at, exception.StackTrace);
        }
        public static void LogException(Exception exception, Object context) => LogException(exception);
        /// <summary>
        /// The draw calls have empty bodies in this stub, while Unity draws the line or ray in the
        /// Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }

        static void Write(LogType type, object message, string stackTrace = "")
        {
            string text = message == null ? "Null" : message is Object o && o == null ? "null" : message.ToString();
            Runtime.WriteLog(type, text, stackTrace ?? "");
        }
    }

    public enum RuntimePlatform { LinuxPlayer = 13, WindowsPlayer = 2, OSXPlayer = 1, Android = 11, IPhonePlayer = 8, WebGLPlayer = 17, LinuxEditor = 16, WindowsEditor = 7, OSXEditor = 0 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static bool isPlaying => true;
        /// <summary>
        /// This stub always reports LinuxPlayer, whatever the host, while Unity reports the
        /// platform that is actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static string persistentDataPath => Folder("persistent");
        public static string streamingAssetsPath => Folder("StreamingAssets");
        public static string temporaryCachePath => Folder("cache");
        /// <summary>
        /// This stub makes version settable with a fixed default, while in Unity it is read-only
        /// and comes from the player settings.
        /// </summary>
        public static string version { get; set; } = "1.0.0";
        /// <summary>Reachable unless a test or the host says otherwise.</summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;


        public static void OpenURL(string url)
        {
            // This stub only logs the URL, while Unity opens it with the system's default handler.
            Debug.Log("Application.OpenURL(" + url + ")");
        }

        static string Folder(string name)
        {
            // Every folder sits under Runtime.DataFolder and is created when the path is read,
            // unlike Unity's per-platform locations.
            string path = System.IO.Path.Combine(Runtime.DataFolder, name);
            System.IO.Directory.CreateDirectory(path);
            return path;
        }
        public static event LogCallback logMessageReceived;
        /// <summary>Raised each frame after LateUpdate, where Unity renders.</summary>
        public static event Events.UnityAction onBeforeRender;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
        internal static void ClearEvents()
        {
            logMessageReceived = null;
            onBeforeRender = null;
            internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            // This stub sets a flag and logs the call instead of exiting, while Unity shuts the
            // player down and ignores the call in the editor.
            Runtime.quitRequested = true;
            Debug.Log("Application.Quit(" + exitCode + ")");
        }
    }

    public static class Random
    {
        /// <summary>
        /// The generator is seeded with 0, so every run gives the same sequence, while Unity seeds
        /// its generator randomly at startup.
        /// </summary>
        static System.Random generator = new System.Random(0);

        public static void InitState(int seed) { generator = new System.Random(seed); }
        public static float value => (float)generator.NextDouble();
        /// <summary>
        /// NextDouble never returns 1, so maxInclusive itself is practically never produced, though
        /// Unity's float Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)generator.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : generator.Next(minInclusive, maxExclusive);
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double waitUntil = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0) waitUntil = Time.unscaledTimeD + waitTime;
                bool waiting = Time.unscaledTimeD < waitUntil;
                if (!waiting) waitUntil = -1;
                return waiting;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly System.Collections.Generic.Stack<IEnumerator> stack = new System.Collections.Generic.Stack<IEnumerator>();
        internal IEnumerator routine;
        internal object waitFor;
        internal double resumeAt;
        internal int steppedFrame;
        internal bool finished;
        internal string invokeName;
    }

    /// <summary>
    /// A load or request that finishes over later frames; the runtime advances it once a frame.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        internal Func<AsyncOperation, bool> advance;
        bool done;

        public bool isDone => done;
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed
        {
            add { if (done) value(this); else onCompleted += value; }
            remove { onCompleted -= value; }
        }
        Action<AsyncOperation> onCompleted;

        internal void Complete()
        {
            if (done) return;
            done = true;
            progress = 1f;
            onCompleted?.Invoke(this);
        }
    }
}
