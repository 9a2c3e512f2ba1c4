/*
 * Holds the personal quick-stack settings and the server policy for crafting and building from
 * containers. On the server, StartServer binds the Server config section and ReadServer copies it
 * into the public properties. Clients get the same properties through ReceiveFromCore. Admin
 * writes go through ConfigureServer or ApplyServerSetting, which set `updating` so the
 * SettingChanged handler stays out of the way. They then re-read the values, invalidate the
 * storage registry and raise Changed. Initialize must run before StartServer, because both use the
 * stored ConfigFile.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using CorePlugin = AllaRio.ValheimCore.CorePlugin;

namespace AllaRio.CoreStorage;

/// <summary>
/// Shared configuration for container quick-stack, crafting, and building.
///
/// Server-synced values override the local quick-stack range while the server
/// sync flag is on.
/// </summary>
public static class StoragePolicy
{
    private static ConfigFile config;
    /// <summary>
    /// True while this class binds or writes its own entries. The SettingChanged handler returns
    /// early during that time, so a multi-entry write does not trigger a re-read and broadcast per
    /// entry.
    /// </summary>
    private static bool updating;
    /// <summary>
    /// Null until StartServer runs on a server. The handler also uses it as the sign that the
    /// server entries exist.
    /// </summary>
    private static ConfigEntry<bool> sync;
    private static ConfigEntry<bool> crafting;
    private static ConfigEntry<bool> build;
    private static ConfigEntry<float> quickRange;
    private static ConfigEntry<float> craftRange;
    private static ConfigEntry<float> buildRange;

    public static ConfigEntry<float> ClientQuickStackRange { get; private set; }
    public static ConfigEntry<bool> ClientQuickStackEnabled { get; private set; }
    public static ConfigEntry<KeyboardShortcut> ClientQuickStackKey { get; private set; }

    /// <summary>
    /// Until this is true, QuickStackRange uses the client value even if QuickStackRangeSync was
    /// left on.
    /// </summary>
    public static bool Received { get; private set; }
    public static bool QuickStackRangeSync { get; private set; }
    public static float ServerQuickStackRange { get; private set; }
    public static bool CraftFromContainers { get; private set; }
    public static bool BuildFromContainers { get; private set; }
    public static float CraftRange { get; private set; }
    public static float BuildRange { get; private set; }

    /// <summary>Range used for Quick Stack prospecting (client preference unless server forces sync).</summary>
    public static float QuickStackRange => QuickStackRangeSync && Received ? ServerQuickStackRange : ClientQuickStackRange.Value;

    /// <summary>Raised whenever effective policy or registry visibility can have changed.</summary>
    public static event Action Changed;

    /// <summary>
    /// Binds only the client entries. The handler reacts to a change of any entry in the file, so
    /// client edits also invalidate the registry.
    /// </summary>
    internal static void Initialize(ConfigFile file)
    {
        config = file;
        // AcceptableValueRange keeps the stored range between 0 and 150 metres, the same maximum
        // ReceiveFromCore checks for the quick-stack range.
        ClientQuickStackRange = config.Bind("Client", "QuickStackRange", 20f,
            new ConfigDescription("Personal range, metres; ignored when server sync is enabled.",
                new AcceptableValueRange<float>(0f, 150f)));
        ClientQuickStackEnabled = config.Bind("Client", "QuickStackEnabled", true,
            "Quick Stack while the inventory is open.");
        ClientQuickStackKey = config.Bind("Client.Input", "QuickStackKey", new KeyboardShortcut(KeyCode.R),
            "Quick Stack while the inventory is open.");
        config.SettingChanged += (_, _) =>
        {
            if (updating) return;
            // Only a server that has bound its entries re-reads and broadcasts. Clients take
            // server values only from ReceiveFromCore.
            if (ZNet.instance && ZNet.instance.IsServer() && sync != null)
            {
                ReadServer();
                Broadcast();
            }
            StorageRegistry.Invalidate();
            Changed?.Invoke();
        };
    }

    /// <summary>
    /// (Re)binds the server configuration when this machine owns the dedicated/listen server.
    /// </summary>
    internal static void StartServer()
    {
        // Does nothing on clients.
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;

        // Binds only once. Later calls just re-read, which lets ConfigureServer and
        // ApplyServerSetting call this so the entries are sure to exist before they write.
        if (sync == null)
        {
            updating = true;
            try
            {
                sync = config.Bind("Server", "QuickStackRangeSync", false,
                    "Force server QuickStack range. Off by default.");
                quickRange = config.Bind("Server", "QuickStackRange", 20f,
                    new ConfigDescription("Authoritative range when sync is on.",
                        new AcceptableValueRange<float>(0f, 150f)));
                crafting = config.Bind("Server", "CraftFromContainers", true,
                    "Allow crafting from nearby containers permitted by Vanilla privacy.");
                build = config.Bind("Server", "BuildFromContainers", true,
                    "Allow building from nearby containers permitted by Vanilla privacy.");
                craftRange = config.Bind("Server", "CraftRange", 20f,
                    new ConfigDescription("Craft range in metres.",
                        new AcceptableValueRange<float>(0f, 200f)));
                buildRange = config.Bind("Server", "BuildRange", 20f,
                    new ConfigDescription("Build range in metres.",
                        new AcceptableValueRange<float>(0f, 200f)));
            }
            finally
            {
                updating = false;
            }
        }

        ReadServer();
    }

    /// <summary>
    /// Needs every server entry bound, so it is only called after StartServer. Setting Received
    /// lets the host's own QuickStackRange honour the sync flag.
    /// </summary>
    private static void ReadServer()
    {
        Received = true;
        QuickStackRangeSync = sync.Value;
        ServerQuickStackRange = quickRange.Value;
        CraftFromContainers = crafting.Value;
        BuildFromContainers = build.Value;
        CraftRange = craftRange.Value;
        BuildRange = buildRange.Value;
    }

    /// <summary>Applies a policy received from the server; invalid ranges are ignored.</summary>
    public static void ReceiveFromCore(bool rangeSync, float quickStackRange, bool craftEnabled, float craftDistance, bool buildEnabled, float buildDistance)
    {
        // All or nothing: one bad distance drops the whole message. For example, quickStackRange
        // 160 discards valid craft and build values too.
        if (!ValidRange(quickStackRange, 150f) || !ValidRange(craftDistance, 200f) || !ValidRange(buildDistance, 200f)) return;
        QuickStackRangeSync = rangeSync;
        ServerQuickStackRange = quickStackRange;
        CraftFromContainers = craftEnabled;
        CraftRange = craftDistance;
        BuildFromContainers = buildEnabled;
        BuildRange = buildDistance;
        // Received is set last, only after every value is stored.
        Received = true;
        StorageRegistry.Invalidate();
        Changed?.Invoke();
    }

    /// <summary>
    /// Bounds are inclusive, so 0 and the maximum both pass. NaN and infinities are rejected
    /// explicitly.
    /// </summary>
    public static bool ValidRange(float value, float maximum)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= maximum;
    }

    private static void Broadcast()
    {
        CorePlugin.BroadcastState();
    }

    /// <summary>Admin power path: write and replicate policy in one validated operation.</summary>
    public static bool ConfigureServer(bool rangeSync, float quick, bool craftEnabled, float craft,
        bool buildEnabled, float building)
    {
        // Every argument is checked before any entry is written, so a rejected call leaves the
        // saved policy untouched.
        if (!ZNet.instance || !ZNet.instance.IsServer() || !ValidRange(quick, 150f)
            || !ValidRange(craft, 200f) || !ValidRange(building, 200f)) return false;
        StartServer();
        // The handler is suppressed for these six writes. The re-read, broadcast and invalidation
        // then run once below.
        updating = true;
        try
        {
            sync.Value = rangeSync;
            quickRange.Value = quick;
            crafting.Value = craftEnabled;
            craftRange.Value = craft;
            build.Value = buildEnabled;
            buildRange.Value = building;
            config.Save();
        }
        finally { updating = false; }
        ReadServer();
        Broadcast();
        StorageRegistry.Invalidate();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Changes one server entry chosen by key. The flag keys accept exactly 0 or 1, so
    /// "craftcontainers" with 0.5 returns false.
    /// </summary>
    public static bool ApplyServerSetting(string key, float value)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return false;
        StartServer();
        // An unknown key reaches the final arm, which is false unless the key is "buildrange". Any
        // other name is therefore rejected here.
        bool valid = key == "storagesync" ? value is 0f or 1f
            : key == "serverquickrange" ? ValidRange(value, 150f)
            : key == "craftcontainers" ? value is 0f or 1f
            : key == "craftrange" ? ValidRange(value, 200f)
            : key == "buildcontainers" ? value is 0f or 1f
            : key == "buildrange" && ValidRange(value, 200f);
        if (!valid) return false;
        updating = true;
        try
        {
            // Because only valid keys get this far, the trailing else is reached only for
            // "buildrange".
            if (key == "storagesync") sync.Value = value == 1f;
            else if (key == "serverquickrange") quickRange.Value = value;
            else if (key == "craftcontainers") crafting.Value = value == 1f;
            else if (key == "craftrange") craftRange.Value = value;
            else if (key == "buildcontainers") build.Value = value == 1f;
            else buildRange.Value = value;
            config.Save();
        }
        finally { updating = false; }
        ReadServer();
        StorageRegistry.Invalidate();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Clears any server overrides when leaving a world and reverts to local values.</summary>
    internal static void Reset()
    {
        // Pending quick-stack and ownership work is stopped before the registry it refers to is
        // emptied.
        QuickStack.Cancel();
        VanillaContainerSync.Cancel();
        Received = false;
        // The server range values are left in place. With Received false, QuickStackRange goes
        // back to the client setting.
        BuildFromContainers = CraftFromContainers = QuickStackRangeSync = false;
        StorageRegistry.Clear();
    }
}
