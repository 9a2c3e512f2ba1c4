/*
 * Tests the F4 Core menu. It covers opening and closing the menu, how Escape walks the stack of
 * open windows, how an open window takes input from player, camera and chat, and how chapters
 * behave on a client before and after the server's state arrives. CoreSession wraps World.Start
 * and builds the network objects the tests need: new host or client sessions, connected peers,
 * hand-made rpc messages and readers for what the plug-in sent. The tests import it statically, so
 * Start and NewSession are called unqualified.
 */
using System;
using System.Linq;
using AllaRio.CoreStorage;
using AllaRio.ValheimCore;
using StandIn;
using UnityEngine;
using Xunit;
using static ValheimCore.Tests.CoreSession;

namespace ValheimCore.Tests;

/// <summary>The plug-in started as in World.Start (on a given config, after given objects), sessions
/// switched as the game does (a new ZNet), peers connected, rpc bytes built and read.</summary>
internal static class CoreSession
{
    /// <summary>
    /// Reorders the named options into World.Start's order: batch, config, keepConfig, then the
    /// action run before the plug-in starts.
    /// </summary>
    public static void Start(string config = null, bool batch = false, bool keepConfig = false, Action before = null) => World.Start(batch, config, keepConfig, before);

    /// <summary>A new session: a listen host, or a client (returns its server rpc).</summary>
    public static ZRpc NewSession(bool server)
    {
        // The helper switches sessions by destroying the old ZNet and adding a new one, which
        // stays a host unless server is false.
        UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
        ZRpc rpc = null;
        // A client gets a server peer over a socket named "server" and returns that rpc; a host
        // returns null.
        if (!server) { net.m_isServer = false; net.m_serverPeer = new ZNetPeer(rpc = new ZRpc(new ZSocket("server"))); }
        Host.Frame(); return rpc;
    }

    public static ZNetPeer Connect(string host, bool admin)
    {
        var peer = new ZNetPeer(new ZRpc(new ZSocket(host)));
        ZNet.instance.m_peers.Add(peer);
        // Admin status is keyed by the socket's host name.
        if (admin) ZNet.instance.m_adminList.Add(host);
        Host.Frame(); return peer;
    }

    public static void Deliver(ZRpc to, string method, params object[] args)
    {
        // A message is the method name followed by each argument in order, which is how the
        // receiving rpc reads it.
        var p = new ZPackage(); p.Write(method);
        foreach (object a in args) p.WriteObject(a);
        to.Receive(p.GetArray());
    }

    /// <summary>
    /// Returns the last sent message whose leading string names the method, or null when none was
    /// sent.
    /// </summary>
    public static byte[] Sent(ZRpc rpc, string method) => rpc.m_sent.LastOrDefault(b => new ZPackage(b).ReadString() == method);
    /// <summary>
    /// Skips the method name and returns the reply's first string.
    /// </summary>
    public static string Reply(ZRpc rpc) { var p = new ZPackage(Sent(rpc, "VC_Reply_v1")); p.ReadString(); return p.ReadString(); }

    /// <summary>The last snapshot sent, read past its protocol (next: admin, Built, Dirt, Stone).</summary>
    public static ZPackage Snapshot(ZRpc rpc) { var p = new ZPackage(Sent(rpc, "VC_State_v1")); p.ReadString(); ZPackage s = p.ReadPackage(); s.ReadInt(); return s; }

    /// <summary>A VC_State_v1 message in the server's field order (0 protocol, 1 admin, 2-4 speeds, 13 taming,
    /// 25-30 storage policy, 31 time of day, 32 trailing string), with the given fields replaced.</summary>
    public static byte[] State(params (int field, object value)[] set)
    {
        // There are 33 defaults, one per field index from 0 to 32. Each override is written in
        // place, so its own type decides how WriteObject encodes it.
        object[] f = { 13, true, 0f, 0f, 0f, false, false, false, false, false, false, false, 1000, 0f, 0f, 0f, 0f, 1, 4, 4,
            20f, 100f, 30f, 100f, 10f, false, 20f, true, 20f, true, 20f, -1f, "" };
        foreach (var (i, v) in set) f[i] = v;
        var s = new ZPackage(); foreach (object o in f) s.WriteObject(o);
        // The fields go into an inner package placed after the method name, which is the layout
        // Snapshot reads back.
        var m = new ZPackage(); m.Write("VC_State_v1"); m.Write(s); return m.GetArray();
    }
}

public class CoreMenuTests
{
    /// <summary>
    /// The menu counts as shown while a GUI control titled VALHEIM CORE is drawn.
    /// </summary>
    private static bool Shown => Host.Gui.Any(c => c.Text == "VALHEIM CORE");

    [Theory]
    [InlineData("F4")]
    [InlineData("Escape")]
    [InlineData("×")]
    public void F4OpensTheMenuAndF4EscapeOrTheCrossClosesIt(string close)
    {
        Start();
        Host.Press(KeyCode.F4); Host.Frame();
        Assert.True(Shown);
        if (close == "×") Host.Click("×"); else Host.Press(close == "F4" ? KeyCode.F4 : KeyCode.Escape);
        Host.Frame();
        Assert.False(Shown);
        // Closing also clears CoreUiWindows.Active, so no Core window is left holding input.
        Assert.False(CoreUiWindows.Active);
    }

    [Fact]
    public void EscapeClosesOnlyTheTopWindowNeverTheVanillaMenu()
    {
        Menu menu = null;
        // The vanilla Menu is created through the before hook, ahead of the plug-in's start.
        Start(before: () => menu = new GameObject("Menu").AddComponent<Menu>());
        // With no local player, F4 must not open the menu.
        Player player = Player.m_localPlayer; Player.m_localPlayer = null;
        Host.Press(KeyCode.F4); Host.Frame();
        Assert.False(CoreUiWindows.Active);
        Player.m_localPlayer = player;
        Cursor.lockState = CursorLockMode.Confined; Cursor.visible = false;
        object other = new object(); bool otherClosed = false;
        // While another window is registered, F4 leaves the Core menu closed. Once that
        // registration is closed, F4 opens the menu, and the other window is then opened again on
        // top.
        CoreUiWindows.Open(other, () => otherClosed = true); // another plug-in's window
        Host.Press(KeyCode.F4); Host.Frame();
        Assert.False(Shown);
        CoreUiWindows.CloseRegistration(other);
        Host.Press(KeyCode.F4); Host.Frame();
        CoreUiWindows.Open(other, () => otherClosed = true);

        Host.Press(KeyCode.Escape); Host.Frame();
        // The first Escape closes only the top window: the Core menu stays, the vanilla menu stays
        // shut and the cursor is free.
        Assert.Equal((true, true, false, CursorLockMode.None), (otherClosed, Shown, menu.m_open, Cursor.lockState));
        Host.Press(KeyCode.Escape); Host.Frame();
        // The second Escape closes the Core menu, and the cursor returns to the Confined, hidden
        // state set before the menu opened. Only a third Escape reaches the vanilla menu.
        Assert.Equal((false, false, CursorLockMode.Confined, false), (Shown, menu.m_open, Cursor.lockState, Cursor.visible));
        Host.Press(KeyCode.Escape); Host.Frame();
        Assert.True(menu.m_open);
    }

    [Fact]
    public void AnOpenWindowTakesTheInputOfPlayerCameraAndChat()
    {
        Start();
        Player player = Player.m_localPlayer;
        var controller = player.gameObject.AddComponent<PlayerController>();
        var camera = new GameObject("Camera").AddComponent<GameCamera>();
        var chat = new GameObject("Chat").AddComponent<Chat>();
        ZInput.m_buttons["Jump"] = KeyCode.Space;
        Host.Press(KeyCode.Space); Input.inputString = "a"; Host.Frame();
        Assert.True(ZInput.GetButtonDown("Jump"));
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        // F4 and Space arrive in the same frame: the menu opens and the jump is not reported.
        Host.Press(KeyCode.F4, KeyCode.Space); Host.Frame();
        Assert.False(ZInput.GetButtonDown("Jump"));
        player.transform.position = new Vector3(10f, 0f, 0f); Host.Frame();
        // While the window is open, moving the player leaves the camera behind, and the chat does
        // not receive the typed character.
        Assert.Equal((false, false, CursorLockMode.None, true), (controller.TakeInput(), player.TakeInput(), Cursor.lockState, Cursor.visible));
        Assert.NotEqual(10f, camera.transform.position.x);
        Assert.Equal("a", chat.m_typed);

        Host.Press(KeyCode.F4); Host.Frame();
        Input.inputString = ""; ZInput.m_buttons.Remove("Jump");
        // The input string is still "a" during the closing frame, so chat takes it a second time
        // once the window lets go.
        Assert.Equal((true, 10f, "aa"), (player.TakeInput(), camera.transform.position.x, chat.m_typed));
    }

    [Fact]
    public void ChaptersWaitForAServerAndANonAdminsControlsAreDisabled()
    {
        Start();
        ZRpc server = NewSession(server: false);
        Host.Press(KeyCode.F4); Host.Frame();
        foreach (string chapter in new[] { "Mouvements", "Admin", "Resources", "Storage", "Tame", "Equipment", "Building" })
        {
            Host.Click(chapter); Host.Frame();
            // Before any server state arrives, only these four chapters show the waiting notice.
            Assert.Equal(chapter is "Mouvements" or "Admin" or "Resources" or "Tame", Host.GuiText().Contains("En attente d'un serveur équipé de ValheimCore 1.0.7."));
        }
        // A snapshot with field 1, the admin flag, set to false makes this player a non-admin.
        server.Receive(State((1, false))); Host.Click("Resources"); Host.Frame();
        Assert.Contains(Host.Gui, c => c.Kind == "Slider" && c.Text.StartsWith("Capacité des processeurs"));
        Assert.All(Host.Gui, c => Assert.False(c.Kind is "Toggle" or "Slider" && c.Enabled));
        Host.SetToggle("Furnace — charbon", true); Host.Slide("Capacité des processeurs", 10f); Host.Frame();
        // Moving the disabled controls sends no change request to the server.
        Assert.Null(Sent(server, "VC_Change_v1"));
    }
}
