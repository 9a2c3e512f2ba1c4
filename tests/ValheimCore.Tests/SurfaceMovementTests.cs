/*
 * Checks that the local player's per-frame walking update is scaled by the server's percentage for
 * the surface underfoot: a building piece, or terrain whose paint mask reads as stone or dirt
 * path. Each test starts a host from the Speeds config text, sets the ground collider, point and
 * move direction, advances frames and reads the distance moved; the assertions treat one frame as
 * 0.05 s. The base speeds 10, 5 and 20 must be back afterwards, even when the walking update
 * throws.
 */
using System;
using AllaRio.ValheimCore;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;

namespace ValheimCore.Tests;

// Job 8: the local player's walking update runs at the server's percentage for the surface.
public class SurfaceMovementTests
{
    /// <summary>
    /// The percentages scale the base speed: +50 gives ×1.5, -50 gives ×0.5, and +100 gives ×2.
    /// </summary>
    private const string Speeds = "[Movement]\nBuildedSurfaces = 50\nDirtPath = -50\nStonePath = 100\n";

    private static Collider PieceFloor()
    {
        var piece = new GameObject("wood_floor").AddComponent<Piece>();
        var collider = new GameObject("collider").AddComponent<BoxCollider>();
        collider.transform.SetParent(piece.transform);
        return collider;
    }

    private static void AssertSpeedsRestored(Character c) => Assert.Equal((10f, 5f, 20f), (c.m_speed, c.m_walkSpeed, c.m_runSpeed));

    [Fact]
    public void WalkingJoggingAndRunningOnABuildingPieceUseTheBuiltPercentage()
    {
        ServerConfigHost.Start(Speeds);
        Player player = Player.m_localPlayer;
        player.m_lastGroundCollider = PieceFloor();
        player.m_moveDir = Vector3.forward;

        player.m_walk = true; Host.Frame();
        player.m_walk = false; Host.Frame();
        player.m_run = true; Host.Frame();

        // Walk 5, jog 10 and run 20 for one frame each at ×1.5 give 35 × 1.5 × 0.05 = 2.625 m.
        Assert.Equal((5f + 10f + 20f) * 1.5f * 0.05f, player.transform.position.z, 3);
        AssertSpeedsRestored(player);
        Assert.Empty(World.Errors);
    }

    // A 4x4 paint mask painted in its 2x2 corner; the ground point is over cell (cell, cell).
    [Theory]
    [InlineData(0, 0.5f, 0.5f, 20f)] // corner: 4 clamped samples, both over 0.4, stone wins (+100)
    [InlineData(0, 0.5f, 0f, 5f)]    // corner: red only, dirt (-50)
    [InlineData(1, 0f, 0.8f, 10f)]   // inside: 4 of 9 painted, 0.36 average, unchanged
    public void PaintMaskAroundTheGroundPointPicksStoneThenDirt(int cell, float red, float blue, float speed)
    {
        ServerConfigHost.Start(Speeds);
        var mask = new Texture2D(4, 4);
        for (int x = 0; x < 2; x++) for (int z = 0; z < 2; z++) mask.SetPixel(x, z, new Color(red, 0f, blue));
        var terrain = new GameObject("terrain").AddComponent<BoxCollider>();
        terrain.gameObject.AddComponent<Heightmap>().m_paintMask = mask;
        Player player = Player.m_localPlayer;
        player.m_lastGroundCollider = terrain;
        player.m_lastGroundPoint = new Vector3(cell - 1.5f, 0f, cell - 1.5f);
        player.m_moveDir = Vector3.forward;

        Host.Frame();

        // For example, stone doubles the jog speed of 10 to 20, so one frame moves 20 × 0.05 = 1
        // m.
        Assert.Equal(speed * 0.05f, player.transform.position.z, 3);
        AssertSpeedsRestored(player);
    }

    [Theory]
    [InlineData("creature")]
    [InlineData("crouching")]
    [InlineData("airborne")]
    [InlineData("flying")]
    public void OnlyTheLocalPlayerWalkingOnTheGroundIsChanged(string state)
    {
        ServerConfigHost.Start(Speeds);
        Character walker = state == "creature" ? new GameObject("Boar").AddComponent<Character>() : Player.m_localPlayer;
        walker.m_lastGroundCollider = PieceFloor();
        walker.m_walk = true; walker.m_moveDir = Vector3.forward;
        walker.m_crouching = state == "crouching";
        walker.m_onGround = state != "airborne";
        Player.m_localPlayer.m_debugFly = state == "flying";

        Host.Frame();

        // In every excluded state the walk speed of 5 stays unscaled: 0.25 m, not the 0.375 m a
        // building floor would give.
        Assert.Equal(5f * 0.05f, walker.transform.position.z, 3);
    }

    [Fact]
    public void SpeedsAreRestoredWhenTheWalkingUpdateThrows()
    {
        ServerConfigHost.Start(Speeds);
        Player player = Player.m_localPlayer;
        player.m_lastGroundCollider = PieceFloor();

        ServerConfigHost.WhileThrowing(typeof(Character), "UpdateWalking", () => Host.Frame());

        AssertSpeedsRestored(player);
    }
}

/// <summary>A listen host whose config file holds the server values before its session starts.</summary>
internal static class ServerConfigHost
{
    public static void Start(string config) => World.Start(config: config);

    /// <summary>Runs the action while the game method throws after the plug-in's prefixes.</summary>
    public static void WhileThrowing(Type type, string method, Action action)
    {
        var harmony = new Harmony("tests.throwing-update");
        harmony.Patch(AccessTools.Method(type, method), prefix: new HarmonyMethod(typeof(ServerConfigHost), nameof(Throw)) { priority = Priority.Last });
        try { action(); } finally { harmony.UnpatchAll(harmony.Id); }
    }

    private static void Throw() => throw new InvalidOperationException("update failed");
}
