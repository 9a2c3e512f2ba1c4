/*
 * Binds the admin teleport shortcut and the coordinate toggle, lets the shortcut be set from text
 * or by capturing the next key press, and runs the teleport from two paths: a keyboard poll after
 * Minimap.Update and prefixes on the large map's mouse click handlers. TeleportFrame is shared by
 * both paths so one press sends at most one teleport request per frame. TryWorldPoint is shared by
 * teleporting and by the coordinate readout, and both act only while the large map is open with
 * the cursor over its image. Initialize must run before anything reads TeleportShortcut.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AllaRio.ValheimCore;

// Admin-only large-map commands: teleport to the point under the cursor (Ctrl+right-click by
// default) and an optional coordinate readout. Only the large map counts.
internal static class MapAdmin
{
    /// <summary>
    /// Null until Initialize binds it.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> TeleportShortcut;
    internal static ConfigEntry<bool> ShowCoordinates;
    internal static bool Listening { get; private set; }

    internal static void Initialize(ConfigFile config)
    {
        TeleportShortcut = config.Bind("Client.Input", "MapTeleportShortcut", new KeyboardShortcut(KeyCode.Mouse1, KeyCode.LeftControl), "Admin teleport on the large map.");
        ShowCoordinates = config.Bind("Client.UI", "ShowMapCoordinates", false, "Show world coordinates under the cursor for admins.");
    }
    internal static bool TrySetShortcut(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        var keys = new List<KeyCode>();
        // Keys may be split by plus signs or spaces and match KeyCode names case-insensitively, so
        // "leftshift+F5" gives main key F5 with LeftShift held. One unknown name rejects the whole
        // text and keeps the old shortcut.
        foreach (var part in text.Replace("+", " ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!Enum.TryParse(part, true, out KeyCode key) || key == KeyCode.None)
            {
                return false;
            }
            keys.Add(key);
        }
        // Reached when the text holds only separators, such as "+ +".
        if (keys.Count == 0)
        {
            return false;
        }
        var main = keys[keys.Count - 1];
        keys.RemoveAt(keys.Count - 1);
        TeleportShortcut.Value = new KeyboardShortcut(main, keys.ToArray());
        return true;
    }

    internal static void BeginCapture() { Listening = true; }
    internal static void CancelCapture() { Listening = false; }
    /// <summary>
    /// Called each frame while Listening; a modifier pressed alone does not end capture, so the
    /// first other key pressed becomes the main key. If several keys go down in one frame, the
    /// first in KeyCode enumeration order wins.
    /// </summary>
    internal static void UpdateCapture()
    {
        if (!Listening || !Input.anyKeyDown)
        {
            return;
        }
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
        {
            if (!Input.GetKeyDown(key) || IsModifier(key))
            {
                continue;
            }
            var modifiers = new List<KeyCode>();
            // Left and right variants are recorded separately, so a shortcut captured with
            // LeftControl later needs LeftControl itself.
            foreach (var modifier in new[] { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand })
            {
                if (modifier != key && Input.GetKey(modifier))
                {
                    modifiers.Add(modifier);
                }
            }
            TeleportShortcut.Value = new KeyboardShortcut(key, modifiers.ToArray());
            Listening = false;
            return;
        }
    }

    static bool IsModifier(KeyCode key) => key == KeyCode.LeftControl || key == KeyCode.RightControl || key == KeyCode.LeftShift || key == KeyCode.RightShift || key == KeyCode.LeftAlt || key == KeyCode.RightAlt || key == KeyCode.LeftCommand || key == KeyCode.RightCommand;

    /// <summary>
    /// Modifiers come first and the main key last, so the default reads "Ctrl + Right Mouse".
    /// </summary>
    internal static string FormatShortcut()
    {
        var shortcut = TeleportShortcut.Value;
        var parts = new List<string>();
        foreach (var modifier in shortcut.Modifiers)
        {
            parts.Add(Pretty(modifier));
        }
        parts.Add(Pretty(shortcut.MainKey));
        return string.Join(" + ", parts.ToArray());
    }

    static string Pretty(KeyCode key)
    {
        if (key == KeyCode.Mouse0)
        {
            return "Left Mouse";
        }
        if (key == KeyCode.Mouse1)
        {
            return "Right Mouse";
        }
        if (key == KeyCode.Mouse2)
        {
            return "Middle Mouse";
        }
        if (key == KeyCode.LeftControl || key == KeyCode.RightControl)
        {
            return "Ctrl";
        }
        if (key == KeyCode.LeftShift || key == KeyCode.RightShift)
        {
            return "Shift";
        }
        if (key == KeyCode.LeftAlt || key == KeyCode.RightAlt)
        {
            return "Alt";
        }
        return key.ToString();
    }

    /// <summary>
    /// Checks only which button the shortcut uses and that its modifiers are held, not whether the
    /// button went down this frame or whether extra modifiers are held; callers are click handlers,
    /// where the click already happened.
    /// </summary>
    internal static bool MatchesMouse(KeyCode button)
    {
        var shortcut = TeleportShortcut.Value;
        if (shortcut.MainKey != button)
        {
            return false;
        }
        foreach (var modifier in shortcut.Modifiers)
        {
            if (!Input.GetKey(modifier))
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Frame of the last teleport request; -1 means none yet.
    /// </summary>
    internal static int TeleportFrame = -1;

    // Minimap.ScreenToWorldPoint(Vector3) is private; it is called through a cached delegate.
    static readonly Func<Minimap, Vector3, Vector3> ScreenToWorld =
        AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(
            AccessTools.Method(typeof(Minimap), nameof(Minimap.ScreenToWorldPoint)));

    /// <summary>
    /// point stays zero whenever false is returned.
    /// </summary>
    internal static bool TryWorldPoint(Minimap map, out Vector3 point)
    {
        point = Vector3.zero;
        if (!map || !map.m_mapImageLarge || !map.m_largeRoot || !map.m_largeRoot.activeSelf || !Minimap.IsOpen())
        {
            return false;
        }
        var rect = map.m_mapImageLarge.rectTransform;
        var canvas = rect.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for the hit test; other render modes use the
        // canvas's camera.
        var camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        if (!RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, camera))
        {
            return false;
        }
        point = ScreenToWorld(map, Input.mousePosition);
        return true;
    }

    /// <summary>
    /// Returns false when nothing was sent, which lets the click prefixes fall through to vanilla
    /// behaviour.
    /// </summary>
    internal static bool Teleport(Minimap map)
    {
        if (!CorePlugin.CanAdmin || TeleportFrame == Time.frameCount)
        {
            return false;
        }
        if (!TryWorldPoint(map, out var point))
        {
            return false;
        }
        TeleportFrame = Time.frameCount;
        CorePlugin.Instance.RequestMapTeleport(point);
        // Clears input for the rest of the frame so the same press does not also act in the game.
        Input.ResetInputAxes();
        return true;
    }

    static GUIStyle coordinateStyle;
    internal static void DrawCoordinates()
    {
        if (!CorePlugin.CanAdmin || ShowCoordinates == null || !ShowCoordinates.Value || !Minimap.instance)
        {
            return;
        }
        if (!TryWorldPoint(Minimap.instance, out var point))
        {
            return;
        }
        if (coordinateStyle == null)
        {
            // Built on the first draw and then reused.
            coordinateStyle = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 14 };
        }
        // The box sits 245 pixels from the right edge and 18 from the top; height is omitted and
        // values are rounded, so x -123.6 shows as -124.
        GUI.Box(new Rect(Screen.width - 245f, 18f, 225f, 28f), "X " + point.x.ToString("0") + "   Z " + point.z.ToString("0"), coordinateStyle);
    }
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
internal static class MapAdminInput
{
    [HarmonyPostfix]
    static void Postfix(Minimap __instance)
    {
        // Skipped while a ValheimCore window is open, so keys typed into a window do not teleport.
        if (!CorePlugin.CanAdmin || !Minimap.IsOpen() || CoreUiWindows.Active)
        {
            return;
        }

        if (CoreInput.IsDown(MapAdmin.TeleportShortcut.Value))
        {
            MapAdmin.Teleport(__instance);
        }
    }
}

// Vanilla map clicks: when the teleport chord uses that button and matches, the teleport replaces
// vanilla's handler; otherwise the handler runs as before (right-click removes a pin).
[HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePinUnderPointer))]
internal static class MapAdminRightClick
{
    [HarmonyPrefix]
    static bool Prefix(Minimap __instance)
    {
        // The keyboard path already teleported this frame, so pin removal is suppressed for that
        // same press.
        if (MapAdmin.TeleportFrame == Time.frameCount)
        {
            return false;
        }
        // Returning true keeps vanilla pin removal; it returns false only when an admin's shortcut
        // uses right mouse and the teleport request was sent.
        return !CorePlugin.CanAdmin || !MapAdmin.MatchesMouse(KeyCode.Mouse1) || !MapAdmin.Teleport(__instance);
    }
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
internal static class MapAdminLeftClick
{
    [HarmonyPrefix]
    static bool Prefix(Minimap __instance) => !CorePlugin.CanAdmin || !MapAdmin.MatchesMouse(KeyCode.Mouse0) || !MapAdmin.Teleport(__instance);
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapMiddleClick))]
internal static class MapAdminMiddleClick
{
    [HarmonyPrefix]
    static bool Prefix(Minimap __instance) => !CorePlugin.CanAdmin || !MapAdmin.MatchesMouse(KeyCode.Mouse2) || !MapAdmin.Teleport(__instance);
}
