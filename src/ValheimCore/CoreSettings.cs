/*
 * Holds every server-pushed tuning value with its default and checks each incoming key and value
 * before storing it. Set accepts one lowercase key at a time, runs the validator for that key, and
 * assigns the field only if the value passes, so a rejected value leaves the previous setting in
 * place. Multiplier turns a stored percentage into a scale factor.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace AllaRio.ValheimCore;

// Every value the server pushes, in one shape.
public sealed class CoreSettings
{
    /// <summary>
    /// Fields without an initializer start at 0 or false, so every fuel toggle is off and every
    /// speed is neutral until the server sends a value.
    /// </summary>
    public float Built;
    public float Dirt;
    public float Stone;
    public bool Lights;
    public bool Kiln;
    public bool Furnace;
    public bool HighFurnace;
    public bool EitrRefinery;
    public bool CookingOvens;
    public bool ShieldGenerator;
    public int ProcessorCapacity = 1000;
    public int UtilitySlots = 1;
    public int ArrowSlotsActive = 4;
    public int ConsumableSlotsActive = 4;
    public float TamingSpeed;
    public float BirthSpeed;
    public float GrowthSpeed;
    public float StarChance;
    public float WorkshopRange = 20f;
    public float CopperGolemRange = 100f;
    public float ShieldRange = 30f;
    public float ShieldOpacity = 100f;
    public float ComfortRange = 10f;
    /// <summary>
    /// ValidSpeed and ValidRate share the same -100..100 bounds, and each validator repeats the NaN
    /// and infinity checks so it is also correct when called outside Set.
    /// </summary>
    public static bool ValidSpeed(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v >= -100f && v <= 100f;

    /// <summary>
    /// Used for star chance and shield opacity; 0 is allowed, negative values are not.
    /// </summary>
    public static bool ValidPercent(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v >= 0f && v <= 100f;

    public static bool ValidRate(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v >= -100f && v <= 100f;

    // Workshop reach in meters.
    public static bool ValidWorkshopRange(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v >= 20f && v <= 200f;

    /// <summary>
    /// The lower bound is 1, so 0 is rejected here even though ValidComfortRange accepts 0.
    /// </summary>
    public static bool ValidCopperGolemRange(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v >= 1f && v <= 200f;

    // Shield Generator radius in meters.
    public static bool ValidShieldRange(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v >= 1f && v <= 200f;

    public static bool ValidComfortRange(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v >= 0f && v <= 100f;

    // ProcessorCapacity: whole storage units 1..1000, applied to Smelter.m_maxOre/m_maxFuel by
    // Fuel.ApplyCapacity.
    public static bool ValidProcessorCapacity(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && v >= 1f && v <= 1000f && v == (int)v;

    /// <summary>
    /// Only exact 0 or 1 pass; 0.5 is rejected rather than rounded.
    /// </summary>
    private static bool ValidToggle(float v) => v == 0f || v == 1f;

    public bool Set(string key, float value)
    {
        // Rejecting NaN and infinity first lets the case checks below, such as value !=
        // (int)value, rely on plain comparisons.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return false;
        }

        // Keys match case-sensitively, so "Built" falls through to default and returns false.
        switch (key)
        {
            case "built":
                if (!ValidSpeed(value)) { return false; }
                Built = value;
                break;

            case "dirt":
                if (!ValidSpeed(value)) { return false; }
                Dirt = value;
                break;

            case "stone":
                if (!ValidSpeed(value)) { return false; }
                Stone = value;
                break;

            case "lights":
                if (!ValidToggle(value)) { return false; }
                Lights = value == 1f;
                break;

            case "kiln":
                if (!ValidToggle(value)) { return false; }
                Kiln = value == 1f;
                break;

            case "furnace":
                if (!ValidToggle(value)) { return false; }
                Furnace = value == 1f;
                break;

            case "highfurnace":
                if (!ValidToggle(value)) { return false; }
                HighFurnace = value == 1f;
                break;

            case "eitrrefinery":
                if (!ValidToggle(value)) { return false; }
                EitrRefinery = value == 1f;
                break;

            case "cookingovens":
                if (!ValidToggle(value)) { return false; }
                CookingOvens = value == 1f;
                break;

            case "shieldgenerator":
                if (!ValidToggle(value)) { return false; }
                ShieldGenerator = value == 1f;
                break;

            case "processorcapacity":
                if (!ValidProcessorCapacity(value)) { return false; }
                // The cast cannot lose a fraction, because ValidProcessorCapacity already required
                // a whole number: 250 is stored as 250 and 250.5 is rejected.
                ProcessorCapacity = (int)value;
                break;

            case "tamingspeed":
                if (!ValidRate(value)) { return false; }
                TamingSpeed = value;
                break;

            case "birthspeed":
                if (!ValidRate(value)) { return false; }
                BirthSpeed = value;
                break;

            case "growthspeed":
                if (!ValidRate(value)) { return false; }
                GrowthSpeed = value;
                break;

            case "starchance":
                if (!ValidPercent(value)) { return false; }
                StarChance = value;
                break;

            case "utilityslots":
                // Exactly 1, 2 or 3; 2.5 and 0 both fail.
                if (value != 1f && value != 2f && value != 3f) { return false; }
                UtilitySlots = (int)value;
                break;

            // Arrow/Consumable reserved-slot counts, 1-4, whole numbers only.
            case "arrowslots":
                // For example 0 and 5 fail the range test and 2.5 fails the whole-number test.
                if (value < 1f || value > 4f || value != (int)value) { return false; }
                ArrowSlotsActive = (int)value;
                break;

            case "consumableslots":
                if (value < 1f || value > 4f || value != (int)value) { return false; }
                ConsumableSlotsActive = (int)value;
                break;

            case "workshoprange":
                if (!ValidWorkshopRange(value)) { return false; }
                WorkshopRange = value;
                break;

            case "coppergolemrange":
                if (!ValidCopperGolemRange(value)) { return false; }
                CopperGolemRange = value;
                break;

            case "shieldrange":
                if (!ValidShieldRange(value)) { return false; }
                ShieldRange = value;
                break;

            case "shieldopacity":
                if (!ValidPercent(value)) { return false; }
                ShieldOpacity = value;
                break;

            case "comfortrange":
                if (!ValidComfortRange(value)) { return false; }
                ComfortRange = value;
                break;

            // An unknown key changes no field.
            default:
                return false;
        }

        // True means exactly one field was updated.
        return true;
    }

    /// <summary>
    /// For example 50 gives 1.5, -100 gives 0 and 100 gives 2, so a speed in the -100..100 range
    /// maps to a factor from 0 to 2.
    /// </summary>
    public static float Multiplier(float percent) => 1f + (percent / 100f);
}
