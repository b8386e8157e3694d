using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TurtleMod;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// One engine, one console and one set of patches per process: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh world per test, as the example builds it, with its own config and plug-in folders.</summary>
public abstract class TurtleTest : IDisposable
{
    protected readonly World w;
    private readonly string dir = Path.Combine(Path.GetTempPath(), "turtle-test-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;

    protected TurtleTest()
    {
        new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
        AccessTools.Field(typeof(GameRefs), "sfxGroup").SetValue(null, null);
        AccessTools.Field(typeof(GameRefs), "cachedTargetSpeed").SetValue(null, -1f);
        Paths.ConfigPath = Path.Combine(dir, "config");
        Paths.PluginPath = null;
        Console.SetOut(log);
        w = new World();
    }

    public void Dispose()
    {
        Console.SetOut(console);
        Shader.Available.Add("HDRP/Lit");
        Directory.Delete(dir, true);
    }

    protected string Log => log.ToString();
    protected string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");

    protected void Configure(string text)
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigFile, text);
    }

    /// <summary>Loads the plug-in from a folder holding this bundle text, or none when null.</summary>
    protected void UseBundle(string text)
    {
        Paths.PluginPath = Path.Combine(dir, "plugins");
        Directory.CreateDirectory(Paths.PluginPath);
        if (text != null) File.WriteAllText(Path.Combine(Paths.PluginPath, "turtlebundle"), text);
    }

    protected static string ShippedBundle => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "turtlebundle"));

    protected TurtleAI LoadLandAndSpawn()
    {
        w.LoadPlugin();
        w.Land();
        return w.SpawnUntilTurtle();
    }

    protected static int Booms(NetworkManager peer) =>
        AudioSource.Played.Count(s => s.clip == "boom" && s.source.gameObject.peer == peer);
}
