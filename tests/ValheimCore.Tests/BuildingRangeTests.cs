/*
 * Tests how the Building chapter's range and opacity settings reach crafting stations, shield
 * generators and the rested comfort count, on a host and on a client fed server snapshots.
 * BuildingWorld builds the stations and shields and moves the sliders through the F4 menu. Each
 * Set call ends by running frames, so the new values are applied before the asserts. Shield
 * opacity is read from the dome renderer's property block, while the shared material is checked to
 * keep its own alpha.
 */
using System;
using System.Linq;
using AllaRio.ValheimCore;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;

namespace ValheimCore.Tests;

/// <summary>Job 19: workshop, shield and comfort ranges.</summary>
public class BuildingRangeTests
{
    [Fact]
    public void RangeSettingsResizeStationsAndShields()
    {
        World.Start();
        var bench = BuildingWorld.Station("$piece_workbench", Vector3.zero);
        var sphere = bench.gameObject.AddComponent<SphereCollider>(); bench.m_effectAreaCollider = sphere;
        var forge = BuildingWorld.Station("$piece_forge", Vector3.zero);
        var area = new GameObject("area"); area.transform.SetParent(forge.transform);
        area.AddComponent<EffectArea>(); var capsule = area.AddComponent<CapsuleCollider>();
        var material = BuildingWorld.Dome(0.8f);
        var shield = BuildingWorld.Shield(material);
        Host.Frame();
        // Defaults after one frame: a 20 m build range, copied both to the station's sphere
        // collider and to the capsule of an EffectArea child, and a 30 m shield.
        Assert.Equal((20f, 20f, 20f, 2f), (bench.m_rangeBuild, sphere.radius, capsule.radius, bench.m_updateExtensionTimer));
        Assert.Equal((30f, 30f), (shield.m_minShieldRadius, shield.m_maxShieldRadius));

        // The timer is zeroed so the test can see the setting change put it back to 2.
        bench.m_updateExtensionTimer = 0f;
        BuildingWorld.Set(("Workshop Range", 50f), ("Shield Generator Range", 60f), ("Shield Field Opacity", 50f));
        Assert.Equal((50f, 50f, 50f, 50f, 2f), (CorePlugin.WorkshopRange, bench.m_rangeBuild, sphere.radius, capsule.radius, bench.m_updateExtensionTimer));
        Assert.Equal((60f, 60f), (shield.m_minShieldRadius, shield.m_maxShieldRadius));
        // An opacity of 50 % scales the material's alpha of 0.8 to 0.4 on the renderer's property
        // block. Changing the range afterwards leaves it at 0.4, and the material itself keeps
        // 0.8.
        Assert.Equal(0.4f, BuildingWorld.Alpha(shield), 3);
        BuildingWorld.Set(("Shield Generator Range", 70f));
        Assert.Equal(0.4f, BuildingWorld.Alpha(shield), 3);
        Assert.Equal(0.8f, material.GetColor("_Color").a, 3);
        Assert.Empty(World.Errors);
    }

    [Fact]
    public void ZeroOpacityHidesTheDomeAlsoAfterTheShieldUpdates()
    {
        World.Start();
        var shield = BuildingWorld.Shield(BuildingWorld.Dome(1f));
        Host.Frame();
        Assert.True(shield.m_shieldDome.activeSelf);
        BuildingWorld.Set(("Shield Field Opacity", 0f));
        // Three frames let the shield generator run its own updates, which must not show the dome
        // again.
        Host.Frame(3);
        Assert.False(shield.m_shieldDome.activeSelf);
        BuildingWorld.Set(("Shield Field Opacity", 30f));
        Assert.True(shield.m_shieldDome.activeSelf);
        // 30 % of the material's alpha of 1 gives 0.3.
        Assert.Equal(0.3f, BuildingWorld.Alpha(shield), 3);
    }

    [Fact]
    public void StationWhoseBuildRangeThrowsUsesItsRawRange()
    {
        World.Start();
        // A Harmony prefix makes GetStationBuildRange throw for the station named $broken only.
        // The finally block unpatches it, so other tests see the normal method.
        var faults = new Harmony("tests.broken-station");
        faults.Patch(AccessTools.Method(typeof(CraftingStation), nameof(CraftingStation.GetStationBuildRange)),
            prefix: new HarmonyMethod(typeof(BuildingRangeTests), nameof(NotSetUp)));
        try
        {
            var station = BuildingWorld.Station("$broken", Vector3.zero);
            var sphere = station.gameObject.AddComponent<SphereCollider>(); station.m_effectAreaCollider = sphere;
            Host.Frame();
            // The fallback is the 20 m raw range. The log names the station by its object name,
            // which Station builds by trimming the leading $.
            Assert.Equal(20f, sphere.radius);
            Assert.Contains(UnityEngine.Debug.Lines, l => l.Contains("station range fallback for broken"));
        }
        finally { faults.UnpatchAll(faults.Id); }
    }

    private static void NotSetUp(CraftingStation __instance)
    {
        if (__instance.m_name == "$broken") throw new NullReferenceException("not set up");
    }

    [Fact]
    public void ClientReappliesShieldsWhenASnapshotChangesOnlyTheShield()
    {
        World.Start();
        // The peer's rpc is linked to a far end. What the host sends is recorded in
        // peer.m_rpc.m_sent, and the far end can invoke methods on the host.
        var peer = new ZNetPeer(); var far = new ZRpc(); ZRpc.Link(peer.m_rpc, far);
        ZNet.instance.m_peers.Add(peer);
        Host.Frame();
        // The query carries 13, the protocol number that CoreSession.State puts in field 0, and
        // the host answers with a snapshot of the defaults.
        far.Invoke("VC_Query_v1", 13);
        byte[] defaults = peer.m_rpc.m_sent.Last();
        BuildingWorld.Set(("Shield Field Opacity", 50f));
        // The opacity change makes the host send a new message to the peer, kept here to be
        // replayed to a client.
        byte[] halfOpacity = peer.m_rpc.m_sent.Last();

        // A new ZNet in client mode replaces the host, so the two recorded messages can be fed to
        // it as if they came from a server.
        UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        var server = new ZRpc();
        var net = new GameObject("ZNet").AddComponent<ZNet>();
        net.m_isServer = false; net.m_serverPeer = new ZNetPeer(server);
        Host.Frame();
        var shield = BuildingWorld.Shield(BuildingWorld.Dome(0.8f));
        server.Receive(defaults);
        Host.Frame();
        // The shield is created before the first snapshot arrives; 100 % opacity keeps the
        // material's 0.8.
        Assert.Equal(0.8f, BuildingWorld.Alpha(shield), 3);
        server.Receive(halfOpacity);
        Host.Frame();
        // Only the opacity differs between the two snapshots, yet the client reapplies it: 50 % of
        // 0.8 gives 0.4.
        Assert.Equal(0.4f, BuildingWorld.Alpha(shield), 3);
    }

    [Fact]
    public void RestedComfortCountsPiecesWithinComfortRange()
    {
        World.Start();
        // Pieces sit at 5, 15 and 40 m from the origin. The default range counts only the one at
        // 5, and a 20 m range adds the one at 15.
        foreach (float x in new[] { 5f, 15f, 40f }) new GameObject("piece").AddComponent<Piece>().transform.position = new Vector3(x, 0f, 0f);
        Assert.Single(SE_Rested.GetNearbyComfortPieces(Vector3.zero));
        BuildingWorld.Set(("Comfort Range", 20f));
        Assert.Equal(2, SE_Rested.GetNearbyComfortPieces(Vector3.zero).Count);
    }

    [Fact]
    public void BuildingChapterShowsTheRangesAndCopperGolemOnlyWhenInstalled()
    {
        World.Start();
        // The default ranges are read from CorePlugin before the menu has been opened.
        Assert.Equal((20f, 100f), (CorePlugin.WorkshopRange, CorePlugin.CopperGolemRange));
        BuildingWorld.Set();
        string gui = Host.GuiText();
        foreach (string line in new[] { "Workshop Range   20 m", "Comfort Range   10 m", "Shield Generator Range   30 m", "Shield Field Opacity   100 %" })
            Assert.Contains(line, gui);
        Assert.DoesNotContain("CopperGolem", gui);

        // Registering a plug-in under this id makes the extra range slider appear. The finally
        // block removes it, so later tests do not see it.
        Chainloader.PluginInfos["allario.coppergolem"] = new PluginInfo();
        try
        {
            BuildingWorld.Set(("CopperGolem Range", 150f));
            Assert.Contains("CopperGolem Range   150 m", Host.GuiText());
            Assert.Equal(150f, CorePlugin.CopperGolemRange);
        }
        finally { Chainloader.PluginInfos.Remove("allario.coppergolem"); }
    }
}

/// <summary>Stations, shields and the Building chapter of the Core menu.</summary>
internal static class BuildingWorld
{
    /// <summary>Moves Building sliders as the host's admin, then runs the frame that applies them.</summary>
    public static void Set(params (string label, float value)[] sliders)
    {
        // The menu and its Building chapter are opened only when the menu is not already visible,
        // so repeated calls just move more sliders.
        if (!CorePlugin.visible) { Host.Press(KeyCode.F4); Host.Frame(); Host.Click("Building"); Host.Frame(); }
        foreach (var (label, value) in sliders) Host.Slide(label, value);
        // Two frames follow the slides before the caller asserts on the applied values.
        Host.Frame(2);
    }

    public static CraftingStation Station(string name, Vector3 position)
    {
        // The object name drops the leading $, so "$broken" becomes "broken" in logs.
        var go = new GameObject(name.TrimStart('$'));
        go.transform.position = position;
        var station = go.AddComponent<CraftingStation>();
        station.m_name = name;
        return station;
    }

    public static Material Dome(float alpha)
    {
        var material = new Material(Shader.Find("shield"));
        material.SetColor("_Color", new Color(0.2f, 0.5f, 1f, alpha));
        return material;
    }

    /// <summary>A fuelled shield generator whose dome draws with the material.</summary>
    public static ShieldGenerator Shield(Material material)
    {
        var go = new GameObject("piece_shieldgenerator");
        go.AddComponent<ZNetView>();
        var shield = go.AddComponent<ShieldGenerator>();
        // The fuel is stored on the generator's ZDO, reached through the ZNetView added first.
        shield.m_nview.GetZDO().Set(ZDOVars.s_fuel, 1f);
        shield.m_shieldDome = new GameObject("dome");
        shield.m_shieldDome.transform.SetParent(go.transform);
        shield.m_shieldDome.AddComponent<MeshRenderer>().sharedMaterial = material;
        return shield;
    }

    public static float Alpha(ShieldGenerator shield)
    {
        // The opacity is read from the renderer's property block rather than from the shared
        // material, which the tests check is left unchanged.
        var block = new MaterialPropertyBlock();
        shield.m_shieldDome.GetComponent<Renderer>().GetPropertyBlock(block);
        return block.GetColor("_Color").a;
    }
}
