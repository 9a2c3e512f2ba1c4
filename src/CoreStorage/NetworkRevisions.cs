using System.Collections.Generic;
using HarmonyLib;

// Ward permission changes invalidate the storage registry: direct hooks on
// AddPermitted / RemovePermitted, plus a revision-gated hook on UpdateStatus.
namespace AllaRio.CoreStorage;

[HarmonyPatch(typeof(PrivateArea), "AddPermitted")]
internal static class WardPermit
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        StorageRegistry.Invalidate();
    }
}

[HarmonyPatch(typeof(PrivateArea), "RemovePermitted")]
internal static class WardRevoke
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        StorageRegistry.Invalidate();
    }
}

// Invalidates only when the ward ZDO's DataRevision differs from the last one
// seen for that ward, so repeated UpdateStatus calls on an unchanged ward
// don't trigger a registry rebuild.
[HarmonyPatch(typeof(PrivateArea), "UpdateStatus")]
internal static class WardNetworkRevision
{
    // Last value we've seen the ward ZDO's DataRevision at, per ward instance.
    // Entries are removed when the ward is destroyed.
    private static readonly Dictionary<PrivateArea, uint> revisions = new();

    internal static void Remove(PrivateArea area)
    {
        // Removing a ward that was never recorded does nothing.
        revisions.Remove(area);
    }

    [HarmonyPostfix]
    private static void Postfix(PrivateArea __instance, ZNetView ___m_nview)
    {
        // A destroyed or not-yet-networked ward has no ZDO to read, so nothing is recorded or
        // invalidated for it.
        if (!___m_nview || !___m_nview.IsValid()) return;

        uint current = ___m_nview.GetZDO().DataRevision;
        // The first call for a ward always invalidates, because no previous revision exists yet;
        // after that, only a changed revision does.
        if (revisions.TryGetValue(__instance, out var previous) && previous == current)
            return;

        // Record before invalidating so the same revision is not reported twice.
        revisions[__instance] = current;
        StorageRegistry.Invalidate();
    }
}
