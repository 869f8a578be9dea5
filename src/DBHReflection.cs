/*
 * Gives the mod access to the hygiene add-on's toilet and drink search methods. The static
 * constructor finds them by reflection once and caches them. FindBestToilet and FindBestDrink each
 * call the cached method and return LocalTargetInfo.Invalid when the method was not found, threw,
 * or returned something other than a LocalTargetInfo. FindBestDrink also fills a null static
 * water-bottle field for the length of the call and puts it back afterwards, so callers never see
 * the field changed.
 */
using System;
using System.Reflection;
using RimWorld;
using Verse;

namespace ChildcareHygienePatch;

/// <summary>
/// DBH ClosestSanitation is internal — we access toilet/drink FINDING via reflection only.
/// All other DBH types (Need_Bladder, Need_Thirst, DubDef, WaterBottle) are public.
/// </summary>
public static class DBHReflection
{
    /// <summary>
    /// Each cached member stays null when the hygiene assembly or the member is absent, and both
    /// public methods check for that before use.
    /// </summary>
    private static readonly Type? t_ClosestSanitation;
    private static readonly MethodInfo? m_FindBestToilet;
    private static readonly MethodInfo? m_FindBestDrink;
    private static readonly Type? t_DubDef;

    static DBHReflection()
    {
        t_ClosestSanitation = Type.GetType("DubsBadHygiene.ClosestSanitation, BadHygiene");
        t_DubDef = Type.GetType("DubsBadHygiene.DubDef, BadHygiene");

        if (t_ClosestSanitation != null)
        {
            // Both visibility flags are passed so the lookup succeeds whether the method is public
            // or internal.
            m_FindBestToilet = t_ClosestSanitation.GetMethod(
                "FindBestToilet",
                BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            m_FindBestDrink = t_ClosestSanitation.GetMethod(
                "FindBestDrink",
                BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        }
    }

    /// <summary>
    /// Find nearest toilet via ClosestSanitation (handles outdoor spots + indoor toilets).
    /// Signature: FindBestToilet(Pawn, bool urgent, float range)
    /// </summary>
    public static LocalTargetInfo FindBestToilet(Pawn pawn, bool urgent, float range)
    {
        if (m_FindBestToilet == null) return LocalTargetInfo.Invalid;
        try
        {
            // The method is invoked as static with a null target. The argument array must match
            // the target's parameter order, and a mismatch throws and is caught below.
            if (m_FindBestToilet.Invoke(null, [pawn, urgent, range]) is LocalTargetInfo local) return local;
        }
        catch { }
        return LocalTargetInfo.Invalid;
    }

    /// <summary>
    /// Find best drink via ClosestSanitation (water sources + nearby buildings/furniture).
    /// Signature: FindBestDrink(Pawn pawn, Pawn user, bool urgent, float range, int regions)
    /// </summary>
    public static LocalTargetInfo FindBestDrink(Pawn pawn, Pawn user, bool urgent, float range, int regions)
    {
        if (m_FindBestDrink == null) return LocalTargetInfo.Invalid;

        bool nullSwapped = false;
        ThingDef? originalDef = null;

        try
        {
            // DubsBadHygiene.ClosestSanitation.FindBestDrink does suitableBottle.ChildTypes
            // before any null check. Temporarily set the static field to a valid
            // ThingDef to avoid NullReferenceException.
            if (t_DubDef != null)
            {
                var waterBottleField = t_DubDef.GetField("DBH_WaterBottle", BindingFlags.Public | BindingFlags.Static);
                if (waterBottleField != null)
                {
                    originalDef = waterBottleField.GetValue(null) as ThingDef;
                    // The field is written only when it was null, and nullSwapped records that, so
                    // the finally block restores the value only for calls that changed it.
                    if (originalDef == null)
                    {
                        // Set to WoodLog as a stand-in ThingDef while the field is null
                        waterBottleField.SetValue(null, ThingDefOf.WoodLog);
                        nullSwapped = true;
                    }
                }
            }

            if (m_FindBestDrink.Invoke(null, [pawn, user, urgent, range, regions]) is LocalTargetInfo local) return local;
        }
        catch { }
        finally
        {
            // Restore the original static value
            if (nullSwapped && t_DubDef != null)
            {
                var waterBottleField = t_DubDef.GetField("DBH_WaterBottle", BindingFlags.Public | BindingFlags.Static);
                // originalDef is null on this path, so this returns the field to its prior null
                // state, even when the invoke threw.
                waterBottleField?.SetValue(null, originalDef);
            }
        }

        return LocalTargetInfo.Invalid;
    }
}
