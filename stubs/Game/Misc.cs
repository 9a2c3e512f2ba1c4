// Stand-in for small game utilities ValheimCore calls: the game's log, its cursor wrapper,
// prefab-name and stable-hash helpers. Written from the plug-in's calls.
using UnityEngine;

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
    public static void LogError(object o) => Debug.LogError(o);
}

/// <summary>The game's cursor wrapper: it forwards to Unity's Cursor.</summary>
public static class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static bool Visible { get => Cursor.visible; set => Cursor.visible = value; }
    public static void Show() => Cursor.visible = true;
    public static void Hide() => Cursor.visible = false;
}

public static class Utils
{
    /// <summary>The prefab name of an instance: its name without the "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}
