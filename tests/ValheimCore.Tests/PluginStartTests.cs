/*
 * Checks plug-in start-up. On a normal start every class in the plug-in's assembly that carries a
 * HarmonyPatch attribute is installed, the client input entries are written to the config with
 * their defaults, and the version is logged. In batch mode, as on a dedicated server, client-only
 * patch classes are left out while server-side ones stay.
 */
using System;
using System.IO;
using System.Linq;
using AllaRio.ValheimCore;
using HarmonyLib;
using Xunit;

namespace ValheimCore.Tests;

public class PluginStartTests
{
    /// <summary>
    /// Only attributes placed directly on a type count, since inherit is false.
    /// </summary>
    private static readonly Type[] PatchClasses = typeof(CorePlugin).Assembly.GetTypes()
        .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToArray();

    [Fact]
    public void StartBindsClientConfigInstallsEveryPatchAndLogsTheVersion()
    {
        World.Start();

        Assert.Empty(World.Errors);
        Assert.Equal(PatchClasses.OrderBy(t => t.FullName), World.InstalledPatchClasses().OrderBy(t => t.FullName));
        string config = File.ReadAllText(World.ConfigFile);
        Assert.Contains("[Client.Input]", config);
        Assert.Contains("CoreMenuKey = F4", config);
        Assert.Contains("QuickStackKey = R", config);
        Assert.Contains("SlotLockKey = X", config);
        Assert.Contains("EnhanceCraftUi = true", config);
        Assert.Contains(UnityEngine.Debug.Lines, l => l.Contains("ValheimCore 1.0.7"));
    }

    [Fact]
    public void DedicatedServerSkipsClientOnlyPatches()
    {
        World.Start(batchMode: true);

        var installed = World.InstalledPatchClasses().Select(t => t.FullName).ToList();
        Assert.Empty(World.Errors);
        // Whole client-side namespaces are left out, matched by their name prefix.
        Assert.DoesNotContain(installed, n => n.StartsWith("AllaRio.CoreEquipment.") || n.StartsWith("AllaRio.CoreCrafting.") || n.StartsWith("AllaRio.CoreInventory.") || n.StartsWith("AllaRio.CoreBuild."));
        Assert.DoesNotContain("AllaRio.ValheimCore.MenuInput", installed);
        Assert.DoesNotContain("AllaRio.ValheimCore.Movement", installed);
        Assert.DoesNotContain("AllaRio.CoreStorage.ProcessingSelectorPlayerInput", installed);
        Assert.Contains("AllaRio.ValheimCore.SmelterFuel", installed);
        Assert.Contains("AllaRio.ValheimCore.AdminCheats", installed);
        // Stops the batch-mode world this test started.
        World.Stop();
    }
}
