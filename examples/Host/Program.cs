// The host's part, as the game and BepInEx would play it through the stand-in: a listen-server
// world with a local player, the plug-in added to a GameObject (its Awake binds the config and
// installs every patch), a few frames, F4, and the Core window as the IMGUI recorder saw it.
using System;
using System.IO;
using AllaRio.ValheimCore;
using BepInEx;
using StandIn;
using UnityEngine;

internal static class Program
{
    private static int Main()
    {
        Host.Echo = true;
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "valheimcore-host-" + Environment.ProcessId);
        new GameObject("ZNet").AddComponent<ZNet>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        new GameObject("BepInEx_Manager").AddComponent<CorePlugin>();

        Host.Frame(3);
        Host.Press(KeyCode.F4);
        Host.Frame();

        foreach (GuiControl control in Host.Gui) System.Console.WriteLine(control);
        foreach (string line in Debug.Lines) if (line.StartsWith("[Exception]") || line.StartsWith("[Error")) { System.Console.WriteLine(line); return 1; }
        Directory.Delete(Paths.ConfigPath, true);
        return 0;
    }
}
