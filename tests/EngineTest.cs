using System.IO;
using System.Linq;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Base of the tests: a fresh player for each test, scenes loaded from scene text and commands run
/// as the host runs them.
/// </summary>
public abstract class EngineTest
{
    /// <summary>
    /// A right-hand XR controller at 0,0,-1 (a trigger sphere on a kinematic body) that touches
    /// the Interactable layer; tests move it with "move" and press it with "hold"/"release".
    /// </summary>
    protected const string Hand = @"
layer 8 Interactable
object Origin
set Origin GameObject.tag ""PlayerOrigin""
object Origin/Hand SYLERIX_XR_Controller SphereCollider Rigidbody
set Origin/Hand SphereCollider.isTrigger true
set Origin/Hand SphereCollider.radius 0.05
set Origin/Hand Rigidbody.isKinematic true
set Origin/Hand Transform.localPosition 0,0,-1
device RightHand ""Oculus Touch Controller""
";

    /// <summary>The repository's folder (the one holding Spaces.sln).</summary>
    protected static readonly string Root = FindRoot();

    static string FindRoot()
    {
        string dir = System.AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Spaces.sln"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>The stand-ins that only scenes name (CurvedUI, HoloToolkit, ...), loaded as the host loads them.</summary>
    static EngineTest()
    {
        foreach (string dll in Directory.GetFiles(System.AppContext.BaseDirectory, "*.dll"))
            if (!Path.GetFileName(dll).StartsWith("System") && !Path.GetFileName(dll).StartsWith("Microsoft") && !Path.GetFileName(dll).StartsWith("xunit")) System.Reflection.Assembly.LoadFrom(dll);
        // The app's Resources folder (the assets it loads by name).
        UnityEngine.Resources.Folders.Add(Path.Combine(Root, "001_Spaces", "Resources"));
    }

    protected EngineTest()
    {
        Runtime.Reset();
        Runtime.Output = TextWriter.Null;
        Fusion.StandIn.Network.Install();
        Photon.StandIn.Services.Install();
        Melritec.Spaces.SpacesNetworkIdentity.Flush();
        // Saved state (PlayerPrefs, caches) of each test's own, empty at its start.
        Runtime.DataFolder = Path.Combine(Path.GetTempPath(), "SpacesTests", System.Guid.NewGuid().ToString("N"));
    }

    protected static void Load(string name, string sceneText, bool additive = false)
    {
        int from = Runtime.Log.Count;
        Runtime.SceneSources[name] = sceneText;
        Runtime.LoadScene(name, additive ? UnityEngine.SceneManagement.LoadSceneMode.Additive : UnityEngine.SceneManagement.LoadSceneMode.Single);
        AssertCommandsRan(from, name);
    }

    protected static void Run(string commands)
    {
        int from = Runtime.Log.Count;
        new Commands("test").RunScript(commands);
        AssertCommandsRan(from, "test");
    }

    /// <summary>A scene or command line that fails is a fault of the test itself.</summary>
    static void AssertCommandsRan(int from, string origin) =>
        Assert.DoesNotContain(Runtime.Log.Skip(from), l => l.StartsWith("[Error] " + origin + ":"));

    /// <summary>The floor of a test room.</summary>
    protected const string Floor = @"
object Floor BoxCollider
set Floor BoxCollider.size 20,0.1,20
";

    /// <summary>
    /// Starts the app's main scene (host/Scenes) and enters the room scene "Lab" built into the
    /// app, as a user would, first in its session (or alone); <paramref name="beforeEntering"/> runs once the main scene is loaded.
    /// </summary>
    protected static void EnterRoom(string room, bool multiUser = true, System.Action beforeEntering = null)
    {
        Runtime.SceneFolders.Add(Path.Combine(Root, "host", "Scenes"));
        Runtime.SceneSources["Lab"] = room;
        Runtime.LoadScene("Main_XR_Fusion");
        beforeEntering?.Invoke();
        Run("wait 1\ncall RoomController RoomController.EnterRoom \"lab\" \"Lab\" BuiltIn " + (multiUser ? "true" : "false") + " null null\nwait 8");
    }

    /// <summary>
    /// The platform stand-in on a free port, seeded from the example seed (rooms' bundles from the
    /// repo) after <paramref name="editSeed"/>, with the app as a fresh process sees it (no platform
    /// client, nobody logged in); returns the main scene pointed at it.
    /// </summary>
    protected static string StartPlatform(string data, System.Action<Newtonsoft.Json.Linq.JObject> editSeed, out Platform.StandIn.PlatformServer server)
    {
        Directory.CreateDirectory(data);
        Runtime.DataFolder = data;
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        string baseUrl = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port + "/api/v1/";
        listener.Stop();
        string seedDir = Path.Combine(Root, "stubs/PlatformServer");
        var seed = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(seedDir, "seed.example.json")));
        foreach (Newtonsoft.Json.Linq.JObject c in seed["content"]) c["bundle"] = Path.Combine(seedDir, (string)c["bundle"]);
        editSeed?.Invoke(seed);
        File.WriteAllText(Path.Combine(data, "seed.json"), seed.ToString());
        server = new Platform.StandIn.PlatformServer(baseUrl, Path.Combine(data, "seed.json"));
        server.Start();

        FreshAppStatics();
        return File.ReadAllText(Path.Combine(Root, "host/Scenes/Main_XR_Fusion.scene")).Replace("http://127.0.0.1:8085/api/v1/", baseUrl);
    }

    /// <summary>The app's statics as a fresh process has them: no platform client, nobody logged in, no players and no listeners of earlier sessions.</summary>
    protected static void FreshAppStatics()
    {
        var statics = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        Spaces.Common.SpacesPlayer.allPlayers.Clear();
        foreach (var f in typeof(Spaces.Common.GlobalEvents).GetFields(statics & ~System.Reflection.BindingFlags.Public).Concat(typeof(Melritec.Spaces.SDK.SpacesRoomHelper).GetFields(statics & ~System.Reflection.BindingFlags.Public))) f.SetValue(null, null);
        typeof(Melritec.Spaces.Platform.SpacesPlatformClient).GetField("_instance", statics & ~System.Reflection.BindingFlags.Public).SetValue(null, null);
        foreach (var f in typeof(Spaces.LocalPlayer).GetFields(statics).Concat(typeof(Melritec.Spaces.TalritroTrackingHelper).GetFields(statics & ~System.Reflection.BindingFlags.Public)))
            if (typeof(System.Delegate).IsAssignableFrom(f.FieldType) || f.FieldType == typeof(bool)) f.SetValue(null, f.FieldType == typeof(bool) ? false : null);
    }

    /// <summary>Runs frames until the condition holds, for what comes back in real time (downloads); false after 15 s.</summary>
    protected static bool Until(System.Func<bool> condition)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition() && clock.Elapsed.TotalSeconds < 15) Run("frames 5");
        return condition();
    }

    protected static T Asset<T>(string name) => (T)(object)Runtime.Assets[name];

    protected static T Find<T>(string path) => Values.FindByPath(path).GetComponent<T>();

    protected static void AssertNoErrors() =>
        Assert.DoesNotContain(Runtime.Log, l => l.StartsWith("[Error]") || l.StartsWith("[Exception]"));
}
