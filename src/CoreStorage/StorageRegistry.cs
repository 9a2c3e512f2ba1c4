/*
 * Tracks every live Container through a Harmony postfix on Awake, indexed by container, inventory
 * and ZDO. Patches on Inventory.Changed and ZDO.SetOwner can then tell cheaply whether a change
 * concerns storage. Every relevant change bumps Revision and raises Changed. NearbyStorageQuery
 * keeps a result per player and range and rescans only when Revision moves or the player walks
 * away, then builds a ResourceSnapshot. Accessible combines distance, ownership, in-use state and
 * the vanilla CheckAccess test. VanillaContainerSync queues containers this client does not own
 * and claims them one at a time through vanilla StackAll, with retries and cooldowns.
 */
using System;
using System.Collections.Generic;
using AllaRio.CoreInventory;
using HarmonyLib;
using UnityEngine;
using CorePlugin = AllaRio.ValheimCore.CorePlugin;

namespace AllaRio.CoreStorage;

/// <summary>Marker for other plug-ins: a container with a component implementing it stays out of the registry.</summary>
public interface IStorageRegistryExclusion { }

/// <summary>Cached fact about a container; registry indices are incrementally maintained rather than rebuilt.</summary>
public sealed class StorageEntry
{
    /// <summary>
    /// Stored so Remove can delete the ZDO index key without going back to the view.
    /// </summary>
    internal ZDO Zdo;

    /// <summary>Vanilla container that owns the inventory.</summary>
    public Container Container { get; internal set; }

    /// <summary>Cached ZNetView of the container.</summary>
    public ZNetView View { get; internal set; }

    /// <summary>Owning piece, if present — avoids a per-tick GetComponent on the server.</summary>
    public Piece Piece { get; internal set; }

    /// <summary>Cached inventory; the object identity is stable but contents change over time.</summary>
    public Inventory Inventory { get; internal set; }
}

/// <summary>Singleton registry of all live <see cref="Container"/> instances.</summary>
public static class StorageRegistry
{
    /// <summary>
    /// The three dictionaries hold the same entry objects. Add and Remove keep them in step.
    /// </summary>
    private static readonly Dictionary<Container, StorageEntry> registry = [];
    private static readonly Dictionary<Inventory, StorageEntry> inventories = [];
    private static readonly Dictionary<ZDO, StorageEntry> zdos = [];
    /// <summary>
    /// Field accessor for the container's private m_nview.
    /// </summary>
    private static readonly AccessTools.FieldRef<Container, ZNetView> View =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    /// <summary>
    /// Delegate bound to the private Container.CheckAccess, called with a player ID.
    /// </summary>
    private static readonly Func<Container, long, bool> VanillaAccess = AccessTools.MethodDelegate<Func<Container, long, bool>>(
        AccessTools.Method(typeof(Container), "CheckAccess"));
    /// <summary>
    /// Per player and range cache. NearbyStorageQuery clears all of it once 16 keys exist.
    /// </summary>
    private static readonly Dictionary<QueryKey, CachedQuery> queries = [];

    /// <summary>
    /// Ranges are compared exactly, so 20f and 20.0001f make separate cache entries.
    /// </summary>
    private readonly struct QueryKey(long p, float r) : IEquatable<QueryKey>
    {
        private readonly long player = p;
        private readonly float range = r;
        public bool Equals(QueryKey x) => player == x.player && range == x.range;
        public override bool Equals(object x) => x is QueryKey key && Equals(key);
        public override int GetHashCode() => player.GetHashCode() ^ range.GetHashCode();
    }

    /// <summary>
    /// Entries holds the result nearest first. EntrySet holds the same members for membership
    /// tests. Sorted is scratch space holding squared distances.
    /// </summary>
    private sealed class CachedQuery
    {
        public Vector3 Position;
        public ResourceSnapshot Snapshot;
        /// <summary>
        /// Revision starts at 0 and only grows, so -1 forces a scan on first use.
        /// </summary>
        public long Revision = -1, PlayerRevision = -1;
        public int Frame = -1;
        public readonly List<StorageEntry> Entries = new();
        public readonly HashSet<StorageEntry> EntrySet = new();
        public readonly List<EntryDistance> Sorted = new();
    }

    private readonly struct EntryDistance(StorageEntry entry, float distance)
    {
        internal readonly StorageEntry Entry = entry;
        internal readonly float Distance = distance;
    }

    /// <summary>Incremented whenever the registered set changes.</summary>
    public static long Revision { get; private set; }

    /// <summary>Diagnostic counter of full registry traversals made by nearby storage queries.</summary>
    public static long RegistryQueries { get; private set; }

    /// <summary>Raised after registrations or synchronized ownership changes.</summary>
    public static event Action Changed;

    /// <summary>Number of currently tracked containers (including those not yet validated).</summary>
    public static int RegisteredCount => registry.Count;

    /// <summary>Forces downstream caches to scan again after out-of-band container state changes.</summary>
    public static void Invalidate()
    {
        // Does not rescan anything. Caches compare their stored revision with this counter on
        // their next use.
        Revision++;
        Changed?.Invoke();
    }

    internal static void Clear()
    {
        registry.Clear(); inventories.Clear(); zdos.Clear(); queries.Clear(); Invalidate();
    }

    internal static void Add(Container container)
    {
        // Skips destroyed containers, duplicates and any container carrying a component that
        // implements IStorageRegistryExclusion.
        if (!container || registry.ContainsKey(container)) return;
        foreach (var behavior in container.GetComponents<MonoBehaviour>())
            if (behavior is IStorageRegistryExclusion) return;
        var view = View(container);
        var inventory = container.GetInventory();
        // Containers without a valid network view or inventory are not registered.
        if (!view || !view.IsValid() || inventory == null) return;
        var entry = new StorageEntry
        {
            Container = container,
            View = view,
            Piece = container.GetComponent<Piece>(),
            Inventory = inventory,
            Zdo = view.GetZDO()
        };
        registry.Add(container, entry);
        // These two are written by index, so a later entry sharing an inventory or ZDO replaces
        // the earlier index target.
        inventories[inventory] = entry;
        zdos[view.GetZDO()] = entry;
        // The lifecycle component removes the entry when the container is destroyed, and
        // invalidates on enable or disable.
        container.gameObject.AddComponent<StorageLifecycle>().Container = container;
        Invalidate();
    }

    internal static void Remove(Container container)
    {
        // Removes from all three indices using the Inventory and Zdo stored at registration.
        if (container == null || !registry.TryGetValue(container, out var entry)) return;
        registry.Remove(container);
        inventories.Remove(entry.Inventory);
        zdos.Remove(entry.Zdo);
        Invalidate();
    }

    internal static void InventoryChanged(Inventory inv)
    {
        // Changes to inventories that are not storage, such as the player's, do not invalidate
        // caches.
        if (inventories.ContainsKey(inv)) Invalidate();
    }

    internal static void OwnerChanged(ZDO zdo)
    {
        if (zdos.ContainsKey(zdo)) Invalidate();
    }

    /// <summary>
    /// Can <paramref name="player"/> statically access <paramref name="e"/> right now?
    /// </summary>
    public static bool Accessible(StorageEntry e, Player player, Vector3 position, float range)
        => Accessible(e, player, position, range, true);

    /// <summary>Shared predicate; optionally requires this client to own the container.</summary>
    internal static bool Accessible(StorageEntry e, Player player, Vector3 position, float range, bool requireSynchronized)
    {
        // Cheap checks run first. Containers without a Piece component are never accessible.
        if (!player || !e.Container || !e.Container.isActiveAndEnabled || !e.Piece) return false;
        // Compares squared distances: range 20 allows a squared offset up to 400.
        if ((e.Container.transform.position - position).sqrMagnitude > range * range) return false;
        // The public overload demands local ownership. Internal scans pass false so unowned
        // containers are still listed, and VanillaContainerSync can then claim them.
        if (!e.View || !e.View.IsValid() || (requireSynchronized && !e.View.IsOwner())) return false;
        long id = player.GetPlayerID();
        if (e.Container.m_wagon && e.Container.m_wagon.InUse()) return false;
        // A container in use, locally or according to its ZDO, stays reachable only if it is the
        // one this client has open.
        if (e.Container.IsInUse() || e.View.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0)
        {
            if (InventoryAccess.OpenContainer != e.Container) return false;
        }

        // Vanilla privacy has the final say, tested with the player ID.
        return VanillaAccess(e.Container, id);
    }

    /// <summary>
    /// Uncached scan returning entries nearest first. Sorting by squared distance gives the same
    /// order as true distance.
    /// </summary>
    internal static List<StorageEntry> NearbyTargets(Player player, float range)
    {
        var sorted = new List<EntryDistance>();
        if (!player || !StoragePolicy.ValidRange(range, 200f)) return [];

        Vector3 position = player.transform.position;
        foreach (var entry in registry.Values)
        {
            if (Accessible(entry, player, position, range, false))
                sorted.Add(new EntryDistance(entry, (entry.Container.transform.position - position).sqrMagnitude));
        }
        sorted.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        var targets = new List<StorageEntry>(sorted.Count);
        foreach (var target in sorted) targets.Add(target.Entry);
        return targets;
    }

    /// <summary>
    /// Returns a snapshot of all accessible storage near <paramref name="player"/>.
    /// The query is recalculated only when the registry revision changes or the
    /// player has moved.
    /// </summary>
    public static ResourceSnapshot NearbyStorageQuery(Player player, float range)
    {
        // Returns Empty without creating a cache entry for invalid input, including ranges above
        // 200.
        if (!player || !StoragePolicy.ValidRange(range, 200f)) return ResourceSnapshot.Empty;
        var key = new QueryKey(player.GetPlayerID(), range);
        if (!queries.TryGetValue(key, out var cached))
        {
            // Clearing everything drops all snapshots, so the next call for each key rescans.
            if (queries.Count >= 16) queries.Clear();
            cached = new CachedQuery();
            queries.Add(key, cached);
        }

        Vector3 position = player.transform.position;
        // 0.25 is a squared distance, so a rescan needs 0.5 m of movement. Moving 0.4 m gives 0.16
        // and keeps the cache, while 0.6 m gives 0.36 and rescans.
        if (cached.Revision != Revision || (cached.Position - position).sqrMagnitude > 0.25f)
        {
            bool revisionChanged = cached.Revision != Revision;
            cached.Sorted.Clear();
            RegistryQueries++;
            foreach (var entry in registry.Values)
            if (Accessible(entry, player, position, range, false))
                cached.Sorted.Add(new EntryDistance(entry, (entry.Container.transform.position - position).sqrMagnitude));
            cached.Sorted.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            // Membership check: counts first, then each new entry against the previous set.
            bool changed = cached.EntrySet.Count != cached.Sorted.Count;
            if (!changed) foreach (var candidate in cached.Sorted)
                if (!cached.EntrySet.Contains(candidate.Entry)) { changed = true; break; }
            // Order check: position by position against the previous nearest-first list.
            bool orderChanged = cached.Entries.Count != cached.Sorted.Count;
            if (!orderChanged) for (int i = 0; i < cached.Sorted.Count; i++)
                if (cached.Entries[i] != cached.Sorted[i].Entry) { orderChanged = true; break; }
            cached.Entries.Clear(); cached.EntrySet.Clear();
            foreach (var candidate in cached.Sorted) { cached.Entries.Add(candidate.Entry); cached.EntrySet.Add(candidate.Entry); }
            cached.Position = position; cached.Revision = Revision; cached.Frame = -1;
            // The snapshot survives a rescan only when the revision is unchanged and the order is
            // identical.
            if (revisionChanged || orderChanged) cached.Snapshot = null;
            // Listeners hear only about changes in which containers are in range, not reorderings.
            if (changed) Changed?.Invoke();
        }

        // Also rebuilt when the player's inventory revision differs, or when the snapshot was
        // built against an older storage revision.
        if (cached.Snapshot == null || cached.PlayerRevision != InventoryAccess.PlayerRevision
            || cached.Snapshot.StorageRevision != Revision)
        {
            cached.Snapshot = new ResourceSnapshot(player, cached.Entries, range, Revision);
            cached.Frame = Time.frameCount;
            cached.PlayerRevision = InventoryAccess.PlayerRevision;
        }
        return cached.Snapshot ?? ResourceSnapshot.Empty;
    }
}

/// <summary>Auto-cleanup when a container is destroyed.</summary>
public sealed class StorageLifecycle : MonoBehaviour
{
    internal Container Container;

    /// <summary>
    /// isActiveAndEnabled feeds Accessible, so enabling or disabling changes results and needs a
    /// new revision.
    /// </summary>
    private void OnEnable()
    {
        if (Container) StorageRegistry.Invalidate();
    }

    private void OnDisable()
    {
        if (Container) StorageRegistry.Invalidate();
    }

    private void OnDestroy()
    {
        // Removes the entry from all three indices, which also invalidates the registry.
        StorageRegistry.Remove(Container);
    }
}

/// <summary>Vanilla container Awake patch — registers every container.</summary>
[HarmonyPatch(typeof(Container), "Awake")]
internal static class ContainerRegistration
{
    [HarmonyPostfix]
    private static void Postfix(Container __instance)
    {
        // Every container passes through Add on Awake, which applies its own filters.
        StorageRegistry.Add(__instance);
    }
}

/// <summary>Successfully reloaded container data invalidates cached access.</summary>
[HarmonyPatch(typeof(Container), "Load")]
internal static class ContainerLoad
{
    [HarmonyPostfix]
    private static void Postfix(bool __result)
    {
        // Only a load that reports success invalidates.
        if (__result) StorageRegistry.Invalidate();
    }
}

/// <summary>
/// Accessible reads in-use state, so cached queries must rescan after it changes.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
internal static class ContainerUse
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        StorageRegistry.Invalidate();
    }
}

/// <summary>
/// Forwards every inventory change. InventoryChanged ignores inventories that are not registered.
/// </summary>
[HarmonyPatch(typeof(Inventory), "Changed")]
internal static class StorageInventoryChange
{
    [HarmonyPostfix]
    private static void Postfix(Inventory __instance)
    {
        StorageRegistry.InventoryChanged(__instance);
    }
}

/// <summary>
/// Ownership feeds Accessible when it demands local ownership, so registered ZDOs invalidate on
/// owner change.
/// </summary>
[HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))]
internal static class StorageOwnerChange
{
    [HarmonyPostfix]
    private static void Postfix(ZDO __instance)
    {
        StorageRegistry.OwnerChanged(__instance);
    }
}

/// <summary>Bounded repair for the vanilla ownership race without altering the stack RPC handler.</summary>
internal static class VanillaContainerSync
{
    /// <summary>
    /// pending queues entries not yet started, and scheduled stops one container from being queued
    /// twice. ignoredResponses counts stack replies to swallow from requests no longer awaited.
    /// retryAfter holds the time when a failed container may be tried again.
    /// </summary>
    private static readonly Queue<StorageEntry> pending = new();
    private static readonly HashSet<Container> scheduled = new();
    private static readonly Dictionary<Container, int> ignoredResponses = new();
    private static readonly Dictionary<Container, float> retryAfter = new();
    private static readonly Func<Container, bool> Reload =
        AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
    private static Player player;
    private static StorageEntry waiting;
    private static float requestTime;
    private static int requests, claimed, unavailable;
    private static bool grantPending;

    internal static bool Busy => waiting != null || pending.Count > 0;

    /// <summary>
    /// Work for a different player cancels the current batch. Containers already owned, already
    /// queued or still cooling down are skipped.
    /// </summary>
    internal static void Request(Player owner, IEnumerable<StorageEntry> entries)
    {
        if (!owner) return;
        if (player && player != owner) Cancel();
        player = owner;
        foreach (var entry in entries)
        {
            if (entry == null || !entry.Container || !entry.View || entry.View.IsOwner()
                || scheduled.Contains(entry.Container)
                || (retryAfter.TryGetValue(entry.Container, out float blocked) && Time.unscaledTime < blocked))
                continue;
            // An expired cooldown is dropped when the container is queued again.
            retryAfter.Remove(entry.Container);
            scheduled.Add(entry.Container);
            pending.Enqueue(entry);
        }
        Continue();
    }

    /// <summary>
    /// Runs each frame as a state machine: validity, then ownership, a 1.25 s wait, a pending
    /// grant, and at most two requests. For example, a request at 0 s with no reply is resent at
    /// 1.25 s. At 2.5 s both are marked ignored and the container gets a 5 s cooldown.
    /// </summary>
    internal static void Tick()
    {
        // A new local player, or none, ends all pending work. A finished batch has released its
        // player and is not cancelled, so its cooldowns and ignored responses stay.
        if (!player || player != Player.m_localPlayer) { if (Busy) Cancel(); return; }
        // Waits while QuickStack runs.
        if (QuickStack.IsRunning) return;
        if (waiting == null) { Continue(); return; }
        if (!waiting.Container || !waiting.View || !waiting.View.IsValid()) { Complete(false); return; }
        if (waiting.View.IsOwner()) { IgnoreOutstanding(); Complete(true); return; }
        if (Time.unscaledTime - requestTime < 1.25f) return;
        if (grantPending) { Complete(false); return; }
        if (requests < 2) RequestVanillaSync();
        else { IgnoreOutstanding(); Complete(false); }
    }

    /// <summary>
    /// Starts at most one container at a time. Invalid or out-of-range entries count as failures,
    /// while already-owned ones count as successes. The reach is the larger of the craft and build
    /// ranges.
    /// </summary>
    private static void Continue()
    {
        if (waiting != null || QuickStack.IsRunning) return;
        while (pending.Count > 0)
        {
            var entry = pending.Dequeue();
            if (!entry.Container || !entry.View || !entry.View.IsValid()) { Forget(entry, false); continue; }
            if (entry.View.IsOwner()) { Forget(entry, true); continue; }
            if (!StorageRegistry.Accessible(entry, player, player.transform.position,
                Math.Max(StoragePolicy.CraftRange, StoragePolicy.BuildRange), false)) { Forget(entry, false); continue; }
            waiting = entry; requests = 0; grantPending = false;
            RequestVanillaSync();
            return;
        }
        FinishBatch();
    }

    /// <summary>
    /// Vanilla StackAll is sent as the ownership request. The send time starts the timeout checked
    /// in Tick.
    /// </summary>
    private static void RequestVanillaSync()
    {
        if (waiting == null || !waiting.Container) { Complete(false); return; }
        requests++;
        requestTime = Time.unscaledTime;
        waiting.Container.StackAll();
    }

    /// <summary>
    /// Returns true when the reply was used here. Replies from abandoned requests are swallowed
    /// first. If two requests were sent, the first reply adds one ignored slot, so the duplicate
    /// reply is absorbed later.
    /// </summary>
    internal static bool HandleStackResponse(Container container, bool granted)
    {
        if (ignoredResponses.TryGetValue(container, out int ignored) && ignored > 0)
        {
            if (ignored == 1) ignoredResponses.Remove(container); else ignoredResponses[container] = ignored - 1;
            return true;
        }
        if (waiting == null || waiting.Container != container) return false;
        if (requests > 1)
        {
            ignoredResponses.TryGetValue(container, out int earlier);
            ignoredResponses[container] = earlier + requests - 1;
        }
        requests = 0;
        // A denied request fails the container, which starts its 5 s cooldown.
        if (!granted) { Complete(false); return true; }
        if (waiting.View && waiting.View.IsOwner()) Complete(true);
        else
        {
            // Ownership may arrive on a later frame; wait for it before completing.
            grantPending = true;
            requestTime = Time.unscaledTime;
        }
        return true;
    }

    /// <summary>
    /// waiting is cleared before Forget and Continue, so Continue can start the next entry.
    /// </summary>
    private static void Complete(bool success)
    {
        var entry = waiting; waiting = null; requests = 0; grantPending = false;
        Forget(entry, success);
        Continue();
    }

    /// <summary>
    /// On success the container reloads its contents through the private Load, with exceptions
    /// discarded, and the registry is invalidated. On failure the container is blocked for 5 s.
    /// </summary>
    private static void Forget(StorageEntry entry, bool success)
    {
        if (entry == null) return;
        if (entry.Container) scheduled.Remove(entry.Container);
        if (success)
        {
            claimed++;
            try { if (entry.Container) Reload(entry.Container); } catch { }
            StorageRegistry.Invalidate();
        }
        else
        {
            unavailable++;
            if (entry.Container) retryAfter[entry.Container] = Time.unscaledTime + 5f;
        }
    }

    /// <summary>
    /// Adds every unanswered request for the awaited container to its ignore count.
    /// </summary>
    private static void IgnoreOutstanding()
    {
        if (waiting == null || !waiting.Container || requests <= 0) return;
        ignoredResponses.TryGetValue(waiting.Container, out int earlier);
        ignoredResponses[waiting.Container] = earlier + requests;
    }

    /// <summary>
    /// Logs the batch counts only if anything happened. The player is released when no work
    /// remains, and cooldowns stay in place.
    /// </summary>
    private static void FinishBatch()
    {
        if (claimed != 0 || unavailable != 0)
            CorePlugin.LogStorage("Coffres distants synchronisés : " + claimed +
                ", indisponibles : " + unavailable + ".");
        claimed = unavailable = 0;
        if (pending.Count == 0 && waiting == null) player = null;
    }

    /// <summary>
    /// Resets all state, including cooldowns, ignore counts and the tally counters.
    /// </summary>
    internal static void Cancel()
    {
        if (waiting != null) IgnoreOutstanding();
        pending.Clear(); scheduled.Clear(); retryAfter.Clear(); ignoredResponses.Clear();
        waiting = null; player = null; unavailable = claimed = requests = 0; grantPending = false;
    }
}
