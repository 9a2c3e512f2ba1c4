/*
 * Checks the core plug-in's admin features through a scripted game world: who receives devcommands
 * and cheat flags and when they are taken back, which console verbs an admin may run here or send
 * to the server, how the server answers those requests, and the panel's time-of-day and event
 * controls. Every test begins with AdminWorld.Start; Peer adds a connected client whose returned
 * rpc end the test drives, and Client replays a host's query answer into a fresh world running as
 * a non-server client. Host.Frame advances one frame and follows each action before anything is
 * asserted. The panel is driven by the French labels shown on its controls.
 */
using System.Collections.Generic;
using System.Linq;
using AllaRio.ValheimCore;
using StandIn;
using UnityEngine;
using Xunit;

namespace ValheimCore.Tests;

/// <summary>World's host plus the console, scene, time and events; peers and servers the test plays.</summary>
internal static class AdminWorld
{
    public static void Start(bool batchMode = false)
    {
        // These flags are static and outlive the previous test, so they are reset before the world
        // is built.
        Terminal.m_cheat = Player.m_debugMode = false;
        World.Start(batchMode);
        new GameObject("Console").AddComponent<Console>();
        new GameObject("ZNetScene").AddComponent<ZNetScene>();
        new GameObject("EnvMan").AddComponent<EnvMan>();
        // Five events, including a second "wolves" and a "bats" built with false; the event-list
        // test relies on this exact set.
        new GameObject("RandEventSystem").AddComponent<RandEventSystem>().m_events.AddRange(new[]
            { new RandomEvent("wolves"), new RandomEvent("army_eikthyr"), new RandomEvent("bats", false), new RandomEvent("Skeletons"), new RandomEvent("wolves") });
    }

    /// <summary>A client of this host; the returned end plays it.</summary>
    public static ZRpc Peer(string name, bool admin, Vector3 refPos = default)
    {
        // The host-side peer holds rpc, and the linked end is handed back so the test can speak
        // and listen as that client.
        var rpc = new ZRpc(new ZSocket(name)); var end = new ZRpc(); ZRpc.Link(rpc, end);
        ZNet.instance.m_peers.Add(new ZNetPeer(rpc) { m_playerName = name, m_refPos = refPos });
        if (admin) ZNet.instance.m_adminList.Add(name);
        Host.Frame();
        return end;
    }

    /// <summary>What the end receives under this rpc name.</summary>
    public static List<string> Got(ZRpc end, string method) { var list = new List<string>(); end.Register<string>(method, (_, m) => list.Add(m)); return list; }
    /// <summary>
    /// Each line goes through the console exactly as if it had been typed.
    /// </summary>
    public static void Run(params string[] lines) { foreach (string line in lines) Console.instance.TryRunCommand(line); }

    /// <summary>This host's plug-in answers a client's query; a new game then starts as that client
    /// and gets those bytes. The returned end plays the server.</summary>
    public static ZRpc Client(bool admin)
    {
        ZRpc me = Peer("me", admin);
        // The query's reply is read from the bytes the host's end of the link last sent, before
        // Start wipes the world on the next line; the snapshot is all that carries the host's
        // state into the new client game.
        me.Invoke("VC_Query_v1", 13);
        byte[] snapshot = me.m_other.m_sent.Last();
        // The world is started afresh, and its host ZNet is swapped for one that is not a server
        // and has a server peer.
        Start();
        Object.Destroy(ZNet.instance.gameObject);
        var net = new GameObject("ZNet").AddComponent<ZNet>();
        net.m_isServer = false; net.m_serverPeer = new ZNetPeer();
        var server = new ZRpc(); ZRpc.Link(net.m_serverPeer.m_rpc, server);
        // One frame lets the plug-in see the new ZNet before the snapshot arrives, and a second
        // frame lets it act on it.
        Host.Frame(); net.m_serverPeer.m_rpc.Receive(snapshot); Host.Frame();
        return server;
    }

    public static void OpenAdminChapter() { Host.Press(KeyCode.F4); Host.Frame(); Host.Click("Admin"); Host.Frame(); }
    public static void Command(string text) { Host.Type("Commande admin", text); Host.Click("Exécuter"); Host.Frame(); }
    public static bool Shows(string text) => Host.Gui.Any(c => c.Text == text);
}

public class AdminRightsTests
{
    [Fact]
    public void AdminGetsDevcommandsAndLosesThemWithGodGhostNocostFlyWhenTheLeaseLapses()
    {
        AdminWorld.Start();
        AdminWorld.Client(admin: true);
        Assert.True(Terminal.m_cheat && Player.m_debugMode);
        AdminWorld.Run("god", "ghost", "nocost", "fly");
        Player player = Player.m_localPlayer;
        Assert.True(player.InGodMode() && player.InGhostMode() && player.NoCostCheat() && player.IsDebugFlying());

        // The returned server end is never used, so nothing answers the client again; after nine
        // seconds the flags and all four modes must be off.
        Host.Seconds(9);

        Assert.False(Terminal.m_cheat || Player.m_debugMode);
        Assert.False(player.InGodMode() || player.InGhostMode() || player.NoCostCheat() || player.IsDebugFlying());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RightsEndWithTheSessionOrThePlugIn(bool plugInDestroyed)
    {
        AdminWorld.Start();
        AdminWorld.Client(admin: true);
        AdminWorld.Run("god");

        // Destroying either the session's ZNet or the plug-in must take back the rights, including
        // god mode.
        Object.Destroy(plugInDestroyed ? CorePlugin.Instance.gameObject : ZNet.instance.gameObject); Host.Frame();

        Assert.False(Terminal.m_cheat || Player.m_debugMode || Player.m_localPlayer.InGodMode());
    }

    [Fact]
    public void ANewLocalPlayerIsGrantedAgainAndAPlayerNoLongerLocalKeepsItsFlags()
    {
        AdminWorld.Start();
        Terminal.m_cheat = false;

        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>(); Host.Frame();
        Assert.True(Terminal.m_cheat);
        AdminWorld.Run("god");

        Player second = Player.m_localPlayer;
        // Dropping the local player takes back the cheat flag, yet the former player keeps the god
        // mode it already had.
        Player.m_localPlayer = null; Host.Frame();
        Assert.False(Terminal.m_cheat);
        Assert.True(second.InGodMode());
    }

    [Fact]
    public void WhileConnectedCheatsCountOnlyForAnAdminWithCheatsOnAndOfflineKeepsTheGameAnswer()
    {
        AdminWorld.Start();
        Terminal.m_cheat = false;
        // Offline with cheats off, the game itself refuses god.
        AdminWorld.Run("god");
        Assert.False(Player.m_localPlayer.InGodMode());

        AdminWorld.Client(admin: false);
        // A non-admin client refuses god even with m_cheat forced on, and that hand-set flag must
        // still be true nine seconds later.
        Terminal.m_cheat = true;
        AdminWorld.Run("god");
        Assert.False(Player.m_localPlayer.InGodMode());
        Host.Seconds(9);
        Assert.True(Terminal.m_cheat);

        Object.Destroy(ZNet.instance.gameObject); Host.Frame();
        AdminWorld.Run("god");
        Assert.True(Player.m_localPlayer.InGodMode());
    }

    [Fact]
    public void AnAdminMayRunLocalVerbsTheGameRefusesButNoOthers()
    {
        AdminWorld.Start();
        AdminWorld.Client(admin: true);
        // Marking god as server-only makes the game refuse it; an admin may still run it, but not
        // "players".
        Terminal.commands["god"].ServerOnly = true;

        AdminWorld.Run("god", "players");

        Assert.True(Player.m_localPlayer.InGodMode());
        Assert.Contains("Command not allowed: players", Console.instance.m_output);
    }
}

public class AdminCommandTests
{
    [Fact]
    public void HostAdminRunsLocalAndServerVerbsFromTheAdminChapter()
    {
        AdminWorld.Start();
        AdminWorld.Peer("bob", admin: false);
        AdminWorld.OpenAdminChapter();

        // The button's label shows the current state; clicking "God : OFF" turns god mode on.
        Host.Click("God : OFF"); Host.Frame();
        Assert.True(Player.m_localPlayer.InGodMode());
        Assert.True(AdminWorld.Shows("Commande exécutée : god (résultat détaillé dans la console)."));

        Host.Click("Sauvegarder le monde"); Host.Type("Joueurs", "bob"); Host.Click("Kick"); Host.Frame();
        Assert.Equal(1, ZNet.instance.m_saveCount);
        Assert.Empty(ZNet.instance.m_peers);
    }

    [Fact]
    public void ClientAdminRunsLocalVerbsHereSendsServerVerbsShowsTheReplyAndSendsNoBadText()
    {
        AdminWorld.Start();
        ZRpc server = AdminWorld.Client(admin: true);
        List<string> sent = AdminWorld.Got(server, "VC_Action_v1");
        AdminWorld.OpenAdminChapter();

        // The padded name is trimmed, so exactly "ban bob" is sent, while ghost runs on this
        // client.
        Host.Click("Ghost : OFF"); Host.Type("Joueurs", " bob "); Host.Click("Ban"); Host.Frame();
        Assert.True(Player.m_localPlayer.InGhostMode());
        Assert.Equal(new[] { "ban bob" }, sent);
        Assert.True(AdminWorld.Shows("Commande envoyée au serveur…"));

        server.Invoke("VC_Reply_v1", "Banni."); Host.Frame();
        Assert.True(AdminWorld.Shows("Banni."));

        // An empty command and one containing ';' send nothing and leave the last status on
        // screen; "xyz 1" is refused here, so only the ban ever reached the server.
        AdminWorld.Command(""); AdminWorld.Command("save;kick bob");
        Assert.True(AdminWorld.Shows("Banni."));
        AdminWorld.Command("xyz 1");
        Assert.True(AdminWorld.Shows("Commande non proposée par Core : xyz"));
        Assert.Single(sent);
    }

    [Fact]
    public void ServerChecksAdminAndListsAgainAndRunsCheatVerbsAndEventsForAnAdminPeer()
    {
        AdminWorld.Start(batchMode: true);
        ZRpc admin = AdminWorld.Peer("admin", true, new Vector3(100f, 0f, -40f)), guest = AdminWorld.Peer("guest", false);
        List<string> adminReplies = AdminWorld.Got(admin, "VC_Reply_v1"), guestReplies = AdminWorld.Got(guest, "VC_Reply_v1");
        Terminal.commands.Remove("banned");

        guest.Invoke("VC_Action_v1", "kick admin");
        // In order: god, a ';' chain, a 257-character kick, "banned" (removed from the game's
        // commands above), an unknown event, a known event and a valid kick.
        foreach (string c in new[] { "god", "kick a;kick b", "kick " + new string('x', 252), "banned", "event trolls", "event Skeletons", "kick guest" })
            admin.Invoke("VC_Action_v1", c);
        AdminWorld.Run("kick admin");

        Assert.Equal(new[] { "Commande refusée : administrateur requis." }, guestReplies);
        Assert.Equal(new[] { "Commande refusée.", "Commande refusée.", "Commande refusée.", "Commande absente de cette version du jeu.", "Événement inconnu.",
            "Événement déclenché à la position de l'administrateur.", "Commande exécutée : kick guest (résultat détaillé dans la console)." }, adminReplies);
        // The event starts at the admin peer's reference position, not at the host.
        Assert.Equal(new Vector3(100f, 0f, -40f), RandEventSystem.instance.m_activeEventPos);
        // Guest was removed by the admin's kick, while the host console's "kick admin" in batch
        // mode leaves admin connected.
        Assert.Equal(new[] { "admin" }, ZNet.instance.m_peers.Select(p => p.m_playerName));
    }

    [Fact]
    public void TodPinsTheTimeForEveryPlayerEachFrameAndMinusOneFreesIt()
    {
        AdminWorld.Start();
        // Counts the state packages the guest receives.
        int states = 0; AdminWorld.Peer("guest", false).Register<ZPackage>("VC_State_v1", (_, _) => states++);
        AdminWorld.OpenAdminChapter();

        Host.Slide("Heure du serveur", 0.25f); Host.Click("Fixer l'heure"); Host.Frame();
        Assert.Equal(1, states);
        // A value the game writes is put back to the pinned 0.25 on the next frame.
        EnvMan.instance.m_debugTime = 0.9f; Host.Frame();
        Assert.True(EnvMan.instance.m_debugTimeOfDay);
        Assert.Equal(0.25f, EnvMan.instance.m_debugTime);

        // A client joining afterwards receives the pinned time through the snapshot.
        AdminWorld.Client(admin: false);
        Assert.True(EnvMan.instance.m_debugTimeOfDay);
        Assert.Equal(0.25f, EnvMan.instance.m_debugTime);
    }

    [Theory]
    [InlineData("tod -1", "Heure appliquée à tous les joueurs.")]
    [InlineData("tod 2", "Heure attendue : tod -1 ou tod 0..1.")]
    [InlineData("tod x", "Heure attendue : tod -1 ou tod 0..1.")]
    [InlineData("tod", "Heure attendue : tod -1 ou tod 0..1.")]
    public void TodTakesMinusOneOrZeroToOne(string command, string status)
    {
        AdminWorld.Start();
        AdminWorld.OpenAdminChapter();
        AdminWorld.Command("tod 0.5");

        // Only "tod -1" unpins; 2, "x" and a bare "tod" are refused and leave the earlier 0.5 pin
        // in force.
        AdminWorld.Command(command); Host.Frame();

        Assert.True(AdminWorld.Shows(status));
        Assert.Equal(command != "tod -1", EnvMan.instance.m_debugTimeOfDay);
    }

    [Fact]
    public void EventListIsSortedAndEnabledAndTheChosenEventStartsAtTheHostPlayerAndStops()
    {
        AdminWorld.Start();
        Player.m_localPlayer.transform.position = new Vector3(5f, 0f, 7f);
        AdminWorld.OpenAdminChapter();

        Host.Click("army_eikthyr"); Host.Frame();
        List<string> buttons = Host.Gui.Where(c => c.Kind == "Button").Select(c => c.Text).ToList();
        // The four buttons before "Lancer événement" are army_eikthyr twice, Skeletons and wolves:
        // bats and the second wolves add none. The order is case-insensitive, since ordinal order
        // would put Skeletons first.
        Assert.Equal(new[] { "army_eikthyr", "army_eikthyr", "Skeletons", "wolves", "Lancer événement" }, buttons.Skip(buttons.IndexOf("Lancer événement") - 4).Take(5));
        Host.Click("wolves"); Host.Frame();
        Host.Click("Lancer événement"); Host.Frame();
        Assert.Equal("wolves", RandEventSystem.instance.m_activeEvent.m_name);
        // The event starts at the host player's position set above.
        Assert.Equal(new Vector3(5f, 0f, 7f), RandEventSystem.instance.m_activeEventPos);

        Host.Click("Arrêter événement"); Host.Frame();
        Assert.Null(RandEventSystem.instance.m_activeEvent);
    }
}
