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
    protected EngineTest()
    {
        Runtime.Reset();
        Runtime.Output = TextWriter.Null;
        Fusion.StandIn.Network.Install();
        Photon.StandIn.Services.Install();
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

    protected static T Asset<T>(string name) => (T)(object)Runtime.Assets[name];

    protected static T Find<T>(string path) => Values.FindByPath(path).GetComponent<T>();

    protected static void AssertNoErrors() =>
        Assert.DoesNotContain(Runtime.Log, l => l.StartsWith("[Error]") || l.StartsWith("[Exception]"));
}
