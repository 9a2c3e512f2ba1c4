/*
 * Harmony patches that, while CoreUiWindows.Active is set, skip the game's mouse capture, camera
 * update and chat update, and at other times scale a grounded player's walking speeds by the
 * surface underfoot. Movement's prefix looks at the ground under the player, picks a configured
 * percent for building pieces, stone or dirt, and multiplies the three speed fields by
 * CoreSettings.Multiplier of that percent. It keeps the original speeds in the Harmony state so
 * the finalizer can put them back after UpdateWalking, even if that method throws.
 */
using HarmonyLib;
using UnityEngine;

namespace AllaRio.ValheimCore
{
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class MenuCursor
    {
        [HarmonyPrefix]
        private static bool Prefix() { if (!CoreUiWindows.Active) return true; CoreUiWindows.MaintainCursor(); return false; }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class MenuCamera
    {
        [HarmonyPrefix]
        private static bool Prefix() { return !CoreUiWindows.Active; }
    }

    [HarmonyPatch(typeof(Chat), "Update")]
    internal static class CoreTextChatBlock
    {
        [HarmonyPrefix]
        private static bool Prefix() { return !CoreUiWindows.Active; }
    }

    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class Movement
    {
        internal struct SavedSpeed
        {
            public bool Changed;
            public float Jog, Walk, Run;
        }

        private static readonly AccessTools.FieldRef<Heightmap, Texture2D> PaintMask = 
            AccessTools.FieldRefAccess<Heightmap, Texture2D>("m_paintMask");
        private static readonly AccessTools.FieldRef<Character, Vector3> GroundPoint = 
            AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundPoint");

        [HarmonyPrefix]
        private static void Prefix(Character __instance, out SavedSpeed __state)
        {
            __state = new SavedSpeed();
            // Non-players and players who are crouching, airborne or debug-flying keep their
            // normal speeds, and the default state leaves Changed false.
            if (!CorePlugin.Ready || !(__instance is Player) || __instance.IsCrouching() || !__instance.IsOnGround() || __instance.IsDebugFlying()) return;
            
            // When all three settings are zero no multiplier could apply, so the ground sampling
            // is skipped.
            if (CorePlugin.Settings.Built == 0f && CorePlugin.Settings.Dirt == 0f && CorePlugin.Settings.Stone == 0f) return;
            
            float percent = SurfacePercent(__instance);
            if (percent == 0f) return;

            __state.Changed = true;
            __state.Jog = __instance.m_speed;
            __state.Walk = __instance.m_walkSpeed;
            __state.Run = __instance.m_runSpeed;

            float multiplier = CoreSettings.Multiplier(percent);
            __instance.m_speed *= multiplier;
            __instance.m_walkSpeed *= multiplier;
            __instance.m_runSpeed *= multiplier;
        }

        [HarmonyFinalizer]
        private static void Finalizer(Character __instance, SavedSpeed __state)
        {
            // A finalizer runs even when UpdateWalking throws, so the scaled speeds never outlast
            // a single call.
            if (!__state.Changed) return;
            __instance.m_speed = __state.Jog;
            __instance.m_walkSpeed = __state.Walk;
            __instance.m_runSpeed = __state.Run;
        }

        private static float SurfacePercent(Character player)
        {
            Collider collider = player.GetLastGroundCollider();
            if (!collider) return 0f;

            // Buildings
            if (collider.GetComponentInParent<Piece>())
                return CorePlugin.Settings.Built;

            Heightmap heightmap = collider.GetComponent<Heightmap>();
            if (!heightmap) return 0f;

            // Terrain
            Texture2D paintMask = PaintMask(heightmap);
            if (!paintMask) return 0f;

            // Turns the last ground point into paint-mask pixel coordinates, and a point outside
            // the mask counts as no effect.
            heightmap.WorldToVertexMask(GroundPoint(player), out int x, out int z);

            if (x < 0 || z < 0 || x >= paintMask.width || z >= paintMask.height)
                return 0f;

            float dirt = 0f, stone = 0f;
            int samples = 0;

            // Averages the 3x3 block around (x, z), clipped at the edges, so a corner pixel
            // averages only 4 samples.
            for (int z0 = Mathf.Max(0, z - 1); z0 <= Mathf.Min(paintMask.height - 1, z + 1); z0++)
            {
                for (int x0 = Mathf.Max(0, x - 1); x0 <= Mathf.Min(paintMask.width - 1, x + 1); x0++)
                {
                    Color color = paintMask.GetPixel(x0, z0);
                    dirt += color.r;
                    stone += color.b;
                    samples++;
                }
            }

            // Blue is read as stone and checked before red, so nine samples with blue summing to
            // 4.5 average 0.5 and give Stone even when the red average is also high.
            if (stone / samples > 0.4f) 
                return CorePlugin.Settings.Stone;
                
            if (dirt / samples > 0.4f) 
                return CorePlugin.Settings.Dirt;
                
            return 0f;
        }
    }
}
