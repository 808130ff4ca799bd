// The start: a console program that plays the Unity player's part. It loads the scene named on
// the command line, then reads commands from standard input (or from the file named after "--"),
// running one frame after each; Debug output and the results of show/tree go to the console.
// With "--platform-data FILE" the platform stand-in is seeded from FILE; it starts when a loaded
// CustomizationSetting points the app at this machine. "--avatar ID[:BodyType[:OutfitGender]]"
// registers an avatar with the avatar service stand-in (ReadyPlayerMe).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Platform.StandIn;
using UnityEngine.StandIn;

static class Program
{
    static PlatformServer platformServer;
    static string platformData;

    static int Main(string[] args)
    {
        int option = Array.IndexOf(args, "--platform-data");
        if (option >= 0 && option + 1 < args.Length)
        {
            platformData = Path.GetFullPath(args[option + 1]);
            args = args.Where((a, i) => i != option && i != option + 1).ToArray();
        }
        // "--avatar ID[:BodyType[:OutfitGender]]" (repeatable): an avatar that the avatar service stand-in knows.
        for (int i; (i = Array.IndexOf(args, "--avatar")) >= 0 && i + 1 < args.Length; args = args.Where((a, j) => j != i && j != i + 1).ToArray())
        {
            string[] avatar = args[i + 1].Split(':');
            ReadyPlayerMe.StandIn.AvatarService.Register(avatar[0],
                avatar.Length > 1 ? Enum.Parse<ReadyPlayerMe.Core.BodyType>(avatar[1]) : ReadyPlayerMe.Core.BodyType.FullBody,
                avatar.Length > 2 ? Enum.Parse<ReadyPlayerMe.Core.OutfitGender>(avatar[2]) : ReadyPlayerMe.Core.OutfitGender.Masculine);
        }
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: dotnet run --project host -- SCENE [--platform-data FILE] [--avatar ID[:BodyType[:OutfitGender]]]... [-- COMMANDFILE]");
            return 2;
        }
        // The app and every stand-in beside it, so the commands find their types by name.
        foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
        {
            string name = Path.GetFileNameWithoutExtension(dll);
            if (!name.StartsWith("System") && !name.StartsWith("Microsoft") && !name.StartsWith("Mono.") && !name.StartsWith("Newtonsoft")) Assembly.LoadFrom(dll);
        }
        Fusion.StandIn.Network.Install();
        Photon.StandIn.Services.Install();
        SFB.StandIn.Dialogs.Install();
        Runtime.SceneFolders.Add(Path.Combine(AppContext.BaseDirectory, "Scenes"));
        Runtime.SceneFolders.Add(Directory.GetCurrentDirectory());
        UnityEngine.Resources.Folders.Add(Path.Combine(AppContext.BaseDirectory, "Resources"));

        string scene = args[0];
        if (File.Exists(scene) || File.Exists(scene + ".scene"))
        {
            string file = Path.GetFullPath(File.Exists(scene) ? scene : scene + ".scene");
            Runtime.SceneFolders.Insert(0, Path.GetDirectoryName(file));
            scene = Path.GetFileNameWithoutExtension(file);
        }
        int separator = Array.IndexOf(args, "--", 1);
        TextReader input = separator > 0 && separator + 1 < args.Length ? File.OpenText(args[separator + 1]) : Console.In;
        bool echo = input != Console.In || Console.IsInputRedirected;

        // Before the scene's objects wake, so that the server listens for their first requests.
        Runtime.SceneMade += StartPlatformServer;
        Runtime.LoadScene(scene);
        Runtime.Frame();
        var commands = new Commands();
        string line;
        while (!Runtime.QuitRequested && (line = input.ReadLine()) != null)
        {
            string command = line.Trim();
            if (command.Length == 0 || command.StartsWith("#")) continue;
            Runtime.FlushRepeats();
            if (echo) Console.WriteLine("> " + command);
            if (!commands.Execute(command)) break;
            if (!command.StartsWith("frames") && !command.StartsWith("wait")) Runtime.Frame();
        }
        Runtime.FlushRepeats();
        platformServer?.Stop();
        return 0;
    }

    /// <summary>
    /// Starts the platform stand-in once, when a loaded CustomizationSetting's ServerBaseURL points
    /// at this machine (127.0.0.1 or localhost): on that port and path, seeded from --platform-data.
    /// </summary>
    static void StartPlatformServer()
    {
        if (platformServer != null) return;
        Type settingType = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType("Spaces.CustomizationSetting", false))
            .FirstOrDefault(t => t != null);
        FieldInfo urlField = settingType?.GetField("ServerBaseURL");
        if (urlField == null) return;
        foreach (UnityEngine.Object setting in UnityEngine.Resources.FindObjectsOfTypeAll(settingType))
        {
            if (!Uri.TryCreate(urlField.GetValue(setting) as string, UriKind.Absolute, out Uri url)) continue;
            if (url.Host != "127.0.0.1" && url.Host != "localhost") continue;
            platformServer = new PlatformServer(url.ToString(), platformData);
            platformServer.Start();
            return;
        }
    }
}
