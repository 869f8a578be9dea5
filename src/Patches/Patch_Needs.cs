/*
 * Three Harmony patches give babies and toddlers the hygiene add-on's thirst, bladder and hygiene
 * needs. The ShouldHaveNeed postfix turns a false result to true for those three need names when
 * the pawn passes IsBabyOrToddler. The AddNeed postfix then clears the pawn's cached max nutrition
 * and clamps food to the new maximum. The NeedInterval prefix fills a null dehydration field
 * before each thirst interval.
 */
using System.Reflection;
using DubsBadHygiene;
using HarmonyLib;
using RimWorld;
using Verse;

namespace ChildcareHygienePatch.Patches;

[HarmonyPatch]
public static class Patch_ShouldHaveNeed
{
    public static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Pawn_NeedsTracker), "ShouldHaveNeed");
    }

    /// <summary>
    /// Runs after other postfixes and only ever changes false to true, so a need already granted is
    /// left alone.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    public static void Postfix(Pawn_NeedsTracker __instance, ref bool __result, NeedDef nd)
    {
        if (__result) return;

        var pawn = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
        if (pawn == null) return;
        if (!ChildcareHygienePatchMod.IsBabyOrToddler(pawn)) return;

        if (nd.defName == "DBHThirst" || nd.defName == "Bladder" || nd.defName == "Hygiene")
        {
            __result = true;
        }
    }
}

[HarmonyPatch]
public static class Patch_BindNeedClampFood
{
    public static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(Pawn_NeedsTracker), "AddNeed",
            [typeof(NeedDef)]);
    }

    public static void Postfix(Pawn_NeedsTracker __instance, NeedDef nd)
    {
        if (nd.defName != "DBHThirst" && nd.defName != "Bladder" && nd.defName != "Hygiene") return;

        var pawn = Traverse.Create(__instance).Field("pawn").GetValue<Pawn>();
        if (pawn == null) return;
        if (!ChildcareHygienePatchMod.IsBabyOrToddler(pawn)) return;

        var food = pawn.needs?.TryGetNeed<Need_Food>();
        if (food == null) return;

        // The cache is cleared before MaxLevel is read, so the comparison uses a freshly computed
        // maximum. For example, food at 0.9 with a new maximum of 0.7 becomes 0.7.
        StatDefOf.MaxNutrition.Worker.ClearCacheForThing(pawn);
        if (food.CurLevel > food.MaxLevel)
        {
            food.CurLevel = food.MaxLevel;
        }
    }
}

/// <summary>
/// Before Need_Thirst.NeedInterval runs, make sure DubDef.DBHDehydration
/// is set, falling back to CHP_Dehydration if it is null.
/// </summary>
[HarmonyPatch(typeof(Need_Thirst), nameof(Need_Thirst.NeedInterval))]
public static class Patch_NeedThirstInterval
{
    private static HediffDef? fallbackDehydration;
    private static FieldInfo? dbhDehydrationField;

    /// <summary>
    /// Harmony calls this once when applying the patch. If either lookup fails, the prefix does
    /// nothing.
    /// </summary>
    public static void Prepare()
    {
        fallbackDehydration = DefDatabase<HediffDef>.GetNamed("CHP_Dehydration", false);
        var t_DubDef = System.Type.GetType("DubsBadHygiene.DubDef, BadHygiene");
        if (t_DubDef != null)
        {
            dbhDehydrationField = t_DubDef.GetField("DBHDehydration", BindingFlags.Public | BindingFlags.Static);
        }
    }

    public static bool Prefix(Need_Thirst __instance)
    {
        if (fallbackDehydration == null || dbhDehydrationField == null) return true;

        // Ensure DBHDehydration is never null
        if (dbhDehydrationField.GetValue(null) != null) return true;

        // Set fallback
        dbhDehydrationField.SetValue(null, fallbackDehydration);
        // Every path returns true, so the original NeedInterval still runs.
        return true;
    }
}
