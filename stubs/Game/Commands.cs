// Stand-in for the game's console command table (the verbs ValheimCore's Admin chapter offers) and
// the server's ban list and world save those commands touch, written from ValheimCore's command
// lists. Each verb does one plain thing to the stand-in world and prints a line on its terminal.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public partial class ZNet
{
    /// <summary>Names banned by the ban command.</summary>
    public List<string> m_bannedList = new List<string>();
    /// <summary>How many times the world was saved.</summary>
    public int m_saveCount;
}

public partial class Terminal
{
    /// <summary>Fills the command table (the console runs this when it wakes). The world-changing
    /// verbs are cheat commands; the server's verbs are server-only.</summary>
    public static void InitTerminal()
    {
        commands.Clear();
        new ConsoleCommand("god", "toggle god mode", a => WithPlayer(a, p => p.SetGodMode(!p.InGodMode())), true);
        new ConsoleCommand("fly", "toggle debug fly", a => WithPlayer(a, p => p.ToggleDebugFly()), true);
        new ConsoleCommand("nocost", "toggle no placement cost", a => WithPlayer(a, p => p.SetNoPlacementCost(!p.NoCostCheat())), true);
        new ConsoleCommand("ghost", "toggle ghost mode", a => WithPlayer(a, p => p.SetGhostMode(!p.InGhostMode())), true);
        new ConsoleCommand("heal", "restore full health (100)", a => WithPlayer(a, p => p.m_health = 100f), true);
        new ConsoleCommand("debugmode", "toggle debug mode", a => Player.m_debugMode = !Player.m_debugMode, true);
        new ConsoleCommand("pos", "print the player's position", a => WithPlayer(a, p => a.Context.AddString("Player position (X,Y,Z): " + p.transform.position)));
        new ConsoleCommand("goto", "goto X Z: move the player there", a => WithPlayer(a, p =>
        {
            if (a.Length == 3 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) && float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                p.transform.position = new Vector3(x, p.transform.position.y, z);
            else a.Context.AddString("Syntax: goto X Z");
        }), true);
        new ConsoleCommand("spawn", "spawn NAME: the prefab in front of the player", a => WithPlayer(a, p =>
        {
            GameObject prefab = a.Length > 1 && ZNetScene.instance ? ZNetScene.instance.GetPrefab(a[1]) : null;
            if (prefab) Object.Instantiate(prefab, p.transform.position + p.transform.forward * 2f, Quaternion.identity);
            else a.Context.AddString("Missing object " + (a.Length > 1 ? a[1] : ""));
        }), true);
        new ConsoleCommand("save", "save the world", a => { ZNet.instance.m_saveCount++; a.Context.AddString("World saved"); }, true) { ServerOnly = true };
        new ConsoleCommand("kick", "kick NAME: drop the peer with that player or host name", a =>
        {
            int n = a.Length > 1 ? ZNet.instance.m_peers.RemoveAll(peer => peer.m_playerName == a[1] || peer.m_rpc.GetSocket().GetHostName() == a[1]) : 0;
            a.Context.AddString(n > 0 ? "Kicked " + a[1] : "No such player");
        }, true) { ServerOnly = true };
        new ConsoleCommand("ban", "ban NAME", a => { if (a.Length > 1 && !ZNet.instance.m_bannedList.Contains(a[1])) ZNet.instance.m_bannedList.Add(a[1]); }, true) { ServerOnly = true };
        new ConsoleCommand("unban", "unban NAME", a => { if (a.Length > 1) ZNet.instance.m_bannedList.Remove(a[1]); }, true) { ServerOnly = true };
        new ConsoleCommand("banned", "list banned names", a => a.Context.AddString("Banned: " + string.Join(", ", ZNet.instance.m_bannedList))) { ServerOnly = true };
        new ConsoleCommand("players", "list connected players", a => a.Context.AddString("Players: " + string.Join(", ", ZNet.instance.m_peers.ConvertAll(peer => peer.m_playerName)))) { ServerOnly = true };
    }

    private static void WithPlayer(ConsoleEventArgs args, System.Action<Player> action)
    {
        if (Player.m_localPlayer) action(Player.m_localPlayer);
        else args.Context.AddString("No local player");
    }

    public partial class ConsoleCommand
    {
        /// <summary>Runs only where ZNet is the server (or offline).</summary>
        public bool ServerOnly;
    }
}
