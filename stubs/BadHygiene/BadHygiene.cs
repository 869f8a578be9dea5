/*
 * Replacement for the hygiene add-on, which can't be had here: its DefOf fields, the thirst and
 * bladder needs, the toilet building class, and the internal toilet and drink search over the
 * pawn's map. The searches take the nearest candidate by straight-line distance; the stand-in
 * game has no regions, so the region limit and the urgency flag change nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;

namespace DubsBadHygiene;

[DefOf]
public static class DubDef
{
    public static ThingDef DBH_WaterBottle = null!;
    public static HediffDef DBHDehydration = null!;
}

public enum ThirstCategory { OverHydrated, Hydrated, Thirsty, Dehydrated }

public class Need_Thirst(Pawn pawn) : Need(pawn)
{
    public ThirstCategory CurCategory =>
        CurLevel >= 0.9f ? ThirstCategory.OverHydrated
        : CurLevel >= 0.3f ? ThirstCategory.Hydrated
        : CurLevel > 0f ? ThirstCategory.Thirsty
        : ThirstCategory.Dehydrated;

    public void Drink(float amount) => CurLevel += amount;

    /// <summary>
    /// Thirst grows each interval; at zero the pawn gets the dehydration hediff.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void NeedInterval()
    {
        CurLevel -= 0.01f;
        if (CurLevel <= 0f && !pawn.health.HasHediff(DubDef.DBHDehydration))
            pawn.health.AddHediff(DubDef.DBHDehydration);
    }
}

public class Need_Bladder(Pawn pawn) : Need(pawn)
{
    public override void NeedInterval() => CurLevel -= 0.01f;

    /// <summary>
    /// One tick on a toilet: an empty bladder need is full after 200 calls.
    /// </summary>
    public void dump() => CurLevel += 0.005f;
}

public class Building_AssignableFixture : Building { }

internal static class ClosestSanitation
{
    public static LocalTargetInfo FindBestToilet(Pawn pawn, bool urgent, float range) =>
        Nearest(pawn, pawn.Map.things.OfType<Building_AssignableFixture>()
            .Where(t => pawn.Map.reservationManager.CanReserve(pawn, t)).Select(t => (LocalTargetInfo)t), range);

    /// <summary>
    /// Loose water bottles, water-source buildings and water cells all count as drink sources.
    /// </summary>
    public static LocalTargetInfo FindBestDrink(Pawn pawn, Pawn user, bool urgent, float range, int regions) =>
        Nearest(pawn, pawn.Map.things.Where(t => t.def == DubDef.DBH_WaterBottle || t.def.defName == "DBH_WaterTrough")
            .Select(t => (LocalTargetInfo)t).Concat(pawn.Map.waterCells.Select(c => (LocalTargetInfo)c)), range);

    private static LocalTargetInfo Nearest(Pawn pawn, IEnumerable<LocalTargetInfo> candidates, float range) =>
        candidates.Where(c => c.Cell.DistanceToSquared(pawn.Position) <= range * range)
            .OrderBy(c => c.Cell.DistanceToSquared(pawn.Position))
            .DefaultIfEmpty(LocalTargetInfo.Invalid).First();
}
