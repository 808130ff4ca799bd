// The start: a console program that plays the Unity player's part. It loads the scene named on
// the command line, then reads commands from standard input (or from the file named after "--"),
// running one frame after each; Debug output and the results of show/tree go to the console.
using System;
using System.IO;
using System.Reflection;
using UnityEngine.StandIn;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: dotnet run --project host -- SCENE [-- COMMANDFILE]");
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
        Runtime.SceneFolders.Add(Path.Combine(AppContext.BaseDirectory, "Scenes"));
        Runtime.SceneFolders.Add(Directory.GetCurrentDirectory());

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
        return 0;
    }
}
