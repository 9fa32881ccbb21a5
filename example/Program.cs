// The start: does the host's part (the game and BepInEx's loader, both stand-ins from ../stubs) and
// loads the built plug-in from a game folder, as BepInEx would. See README.md.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine.StandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        // A game folder as BepInEx lays it out: BepInEx/config and BepInEx/plugins, the plug-in and
        // the data files it reads beside its DLL copied into plugins.
        string root = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppContext.BaseDirectory, "game");
        string plugins = Path.Combine(root, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "plugin")))
            File.Copy(file, Path.Combine(plugins, Path.GetFileName(file)), true);

        // The loader finds the plug-in in BepInEx/plugins and adds it to a GameObject: Awake runs.
        Paths.SetGameRoot(root);
        Chainloader.Start();

        // A round as the game sets it up: a host with its local player standing on the ground.
        StandInRound round = StandInRound.Host();
        Engine.Run(5f);

        Console.WriteLine();
        Console.WriteLine("Local player at " + round.LocalPlayer.transform.position + ", plug-ins loaded: " + string.Join(", ", Chainloader.PluginInfos.Keys));
        Console.WriteLine("Config file: " + Path.Combine(Paths.ConfigPath, "Landevia.HungToDry.cfg"));
        Console.WriteLine("Log: " + Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
        return Chainloader.PluginInfos.ContainsKey("Landevia.HungToDry") ? 0 : 1;
    }
}
