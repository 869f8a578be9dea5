/*
 * Runs once at game startup. It applies every Harmony patch in the assembly, fills the hygiene
 * add-on's dehydration field if it is null, and detects the toddler add-on, caching its IsToddler
 * method by reflection. IsBabyOrToddler is the shared age test that the work givers, job drivers
 * and need patches call. It checks the baby life stage first and asks the toddler add-on only when
 * that add-on was found.
 */
using System;
using System.Reflection;
using DubsBadHygiene;
using HarmonyLib;
using RimWorld;
using Verse;

namespace ChildcareHygienePatch;

[StaticConstructorOnStartup]
public static class ChildcareHygienePatchMod
{
    public static Harmony harmony = null!;
    public static bool ToddlersModActive = false;
    public static MethodInfo? ToddlerUtility_IsToddler;

    static ChildcareHygienePatchMod()
    {
        harmony = new Harmony("welnerix.ChildcareHygienePatch");
        harmony.PatchAll();

        // Ensure DBHDehydration is populated (DBH DefOfHelper sometimes fails)
        FixDubDefMissingRefs();

        // ToddlersModActive can be true while ToddlerUtility_IsToddler stays null, if the type or
        // method is not found; IsBabyOrToddler then counts only babies.
        var toddlersMod = ModLister.GetActiveModWithIdentifier("sampleauthor.toddlers", true);
        if (toddlersMod != null)
        {
            ToddlersModActive = true;
            Log.Message("[ChildcareHygienePatch] Toddlers mod detected.");

            var toddlerUtilityType = Type.GetType("Toddlers.ToddlerUtility, Toddlers");
            if (toddlerUtilityType != null)
            {
                ToddlerUtility_IsToddler = toddlerUtilityType.GetMethod("IsToddler",
                    BindingFlags.Public | BindingFlags.Static);
            }
        }
        else
        {
            Log.Message("[ChildcareHygienePatch] Toddlers mod not detected. Baby support only.");
        }
    }

    /// <summary>
    /// Fix DBH DubDef static fields that are null because DefOfHelper
    /// didn't find the HediffDef (DBH DefOf mapping fails).
    /// </summary>
    private static void FixDubDefMissingRefs()
    {
        // Any reflection or lookup failure here only logs a warning, so startup continues.
        try
        {
            var fName = "DBHDehydration";
            var t_DubDef = Type.GetType("DubsBadHygiene.DubDef, BadHygiene");
            if (t_DubDef == null) return;
            var dbhDehydrationField = t_DubDef.GetField(fName, BindingFlags.Public | BindingFlags.Static);
            if (dbhDehydrationField != null && dbhDehydrationField.GetValue(null) == null)
            {
                // The add-on's own definition name is tried first, then this mod's
                // CHP_Dehydration; GetNamed with false returns null instead of logging an error.
                var hediffDef = DefDatabase<HediffDef>.GetNamed(fName, false)
                    ?? DefDatabase<HediffDef>.GetNamed("CHP_Dehydration", false);
                if (hediffDef != null)
                {
                    dbhDehydrationField.SetValue(null, hediffDef);
                    Log.Message("[ChildcareHygienePatch] Fixed null DubDef.DBHDehydration reference.");
                }
                else
                {
                    Log.Warning("[ChildcareHygienePatch] Could not find DBHDehydration or CHP_Dehydration HediffDef in DefDatabase.");
                }
            }
        }
        catch (Exception e)
        {
            Log.Warning($"[ChildcareHygienePatch] Failed to fix DubDef missing refs: {e.Message}");
        }
    }

    public static bool IsBabyOrToddler(Pawn pawn)
    {
        if (pawn == null) return false;

        if (pawn.ageTracker?.CurLifeStage == LifeStageDefOf.HumanlikeBaby)
            return true;

        if (ToddlersModActive && ToddlerUtility_IsToddler != null)
        {
            try
            {
                // An exception from the toddler check counts as not a toddler.
                return (bool)ToddlerUtility_IsToddler.Invoke(null, [pawn]);
            }
            catch { return false; }
        }

        return false;
    }
}
