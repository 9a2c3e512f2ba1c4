using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AllaRio.CoreStorage;
using AllaRio.ValheimCore;
using BepInEx;
using HarmonyLib;
using UnityEngine;

// One plug-in and one patch set per process: the tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimCore.Tests;

/// <summary>The host's part, as in examples/Host: a stand-in world with the plug-in added.</summary>
internal static class World
{
    public static string ConfigFile => Path.Combine(Paths.ConfigPath, CorePlugin.Id + ".cfg");

    /// <summary>Ends any previous world, then starts a listen host (or a dedicated server in batch
    /// mode) with a local player, and adds the plug-in as BepInEx does: on a new config folder (or
    /// the previous one), from the given config file text, after the given objects are made.</summary>
    public static void Start(bool batchMode = false, string config = null, bool keepConfig = false, Action before = null)
    {
        string previous = Paths.ConfigPath;
        Stop();
        StandIn.Host.Echo = false;
        Application.isBatchMode = batchMode;
        Paths.ConfigPath = keepConfig ? previous : Path.Combine(Path.GetTempPath(), "valheimcore-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        if (config != null) File.WriteAllText(ConfigFile, config);
        UnityEngine.Debug.Lines.Clear();
        // StoragePolicy binds its server entries once per process; each start here stands for a new process.
        typeof(StoragePolicy).GetField("sync", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        before?.Invoke();
        new GameObject("ZNet").AddComponent<ZNet>();
        if (!batchMode) Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        new GameObject("BepInEx_Manager").AddComponent<CorePlugin>();
        StandIn.Host.Frame();
    }

    public static void Stop()
    {
        foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>(true).Where(g => g.transform.parent == null))
            UnityEngine.Object.Destroy(go);
        Player.m_localPlayer = null;
        Application.isBatchMode = false;
        StandIn.Host.ReleaseAll();
    }

    /// <summary>The plug-in's patch classes that Harmony has installed.</summary>
    public static HashSet<Type> InstalledPatchClasses() =>
        Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
            .Where(p => p.owner == CorePlugin.Id).Select(p => p.PatchMethod.DeclaringType).ToHashSet();

    public static IEnumerable<string> Errors => UnityEngine.Debug.Lines.Where(l => l.StartsWith("[Exception]") || l.StartsWith("[Error"));
}
