/*
 * Stand-in for the game (RimWorld), which can't be had here: DefOf binding, needs and the needs
 * tracker, the max-nutrition stat with its per-thing cache, feeding and forbidding rules, work
 * givers, and the work job giver that offers the first job the WorkGiverDefs find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Verse;
using Verse.AI;

namespace RimWorld;

[AttributeUsage(AttributeTargets.Class)]
public class DefOf : Attribute { }

public static class DefOfHelper
{
    /// <summary>
    /// The loader binds DefOf fields once all defs are loaded, so there is nothing left to check.
    /// </summary>
    public static void EnsureInitializedInCtor(Type defOf) { }
}

[DefOf]
public static class StatDefOf
{
    public static StatDef MaxNutrition = null!;
}

[DefOf]
public static class LifeStageDefOf
{
    public static LifeStageDef HumanlikeBaby = null!;
    public static LifeStageDef HumanlikeAdult = null!;
}

[DefOf]
public static class ThingDefOf
{
    public static ThingDef WoodLog = null!;
    public static ThingDef Human = null!;
    public static ThingDef Bed = null!;
}

public class Need(Pawn pawn)
{
    protected Pawn pawn = pawn;
    public NeedDef def = null!;
    private float curLevel;

    public virtual float MaxLevel => 1f;

    public float CurLevel
    {
        get => curLevel;
        set => curLevel = Math.Max(0f, Math.Min(MaxLevel, value));
    }

    public virtual void NeedInterval() { }
}

public class Need_Food(Pawn pawn) : Need(pawn)
{
    public override float MaxLevel => StatDefOf.MaxNutrition.Worker.GetValue(pawn);
}

/// <summary>
/// Works out a pawn's max nutrition from its life stage and keeps it per thing until cleared.
/// </summary>
public class StatWorker
{
    private readonly Dictionary<Thing, float> cache = new();

    public float GetValue(Thing thing)
    {
        if (!cache.TryGetValue(thing, out var value))
        {
            value = (thing as Pawn)?.ageTracker.CurLifeStage?.foodMaxFactor ?? 1f;
            cache[thing] = value;
        }
        return value;
    }

    public void ClearCacheForThing(Thing thing) => cache.Remove(thing);
}

public class Pawn_NeedsTracker(Pawn pawn)
{
    private readonly Pawn pawn = pawn;

    public List<Need> AllNeeds { get; } = [];

    public T? TryGetNeed<T>() where T : Need => AllNeeds.OfType<T>().FirstOrDefault();

    public void AddOrRemoveNeedsAsAppropriate()
    {
        foreach (var nd in DefDatabase<NeedDef>.AllDefs)
        {
            bool has = AllNeeds.Any(n => n.def == nd);
            if (ShouldHaveNeed(nd))
            {
                if (!has) AddNeed(nd);
            }
            else if (has)
            {
                AllNeeds.RemoveAll(n => n.def == nd);
            }
        }
    }

    /// <summary>
    /// A pawn in a baby life stage gets only the needs allowed for babies.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ShouldHaveNeed(NeedDef nd) => nd.allowBabies || pawn.ageTracker.CurLifeStage?.isBaby != true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddNeed(NeedDef nd)
    {
        var need = (Need)Activator.CreateInstance(nd.needClass, pawn)!;
        need.def = nd;
        need.CurLevel = need.MaxLevel;
        AllNeeds.Add(need);
    }

    internal void NeedsTrackerTick()
    {
        foreach (var need in AllNeeds.ToList()) need.NeedInterval();
    }
}

public static class FoodUtility
{
    /// <summary>
    /// A baby whose food is below 30% of its maximum needs someone to feed it.
    /// </summary>
    public static bool ShouldBeFedBySomeone(Pawn pawn)
    {
        var food = pawn.needs.TryGetNeed<Need_Food>();
        return pawn.ageTracker.CurLifeStage?.isBaby == true && food != null && food.CurLevel < 0.3f * food.MaxLevel;
    }

    public static float GetNutrition(Pawn eater, Thing food, ThingDef foodDef) => foodDef.ingestible?.nutrition ?? 0f;
}

public static class ForbidUtility
{
    public static bool IsForbidden(this Thing t, Pawn pawn) => t.forbidden;

    /// <summary>
    /// The stand-in has no allowed areas, so no cell is forbidden.
    /// </summary>
    public static bool IsForbidden(this IntVec3 c, Pawn pawn) => false;
}

public abstract class WorkGiver
{
    public WorkGiverDef def = null!;
}

public abstract class WorkGiver_Scanner : WorkGiver
{
    public abstract PathEndMode PathEndMode { get; }
    public abstract ThingRequest PotentialWorkThingRequest { get; }
    public abstract Danger MaxPathDanger(Pawn pawn);
    public abstract IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn);
    public abstract bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false);
    public abstract Job? JobOnThing(Pawn pawn, Thing t, bool forced = false);
}

public static class JobGiver_Work
{
    /// <summary>
    /// The first job that a WorkGiverDef's worker offers on a thing the pawn can reach, in the
    /// order the defs were loaded.
    /// </summary>
    public static Job? TryGiveJob(Pawn pawn)
    {
        foreach (var scanner in DefDatabase<WorkGiverDef>.AllDefs.Select(d => d.Worker).OfType<WorkGiver_Scanner>())
        {
            var traverse = TraverseParms.For(pawn, scanner.MaxPathDanger(pawn));
            foreach (var thing in scanner.PotentialWorkThingsGlobal(pawn))
            {
                if (!pawn.Map.reachability.CanReach(pawn.Position, thing, scanner.PathEndMode, traverse)) continue;
                if (scanner.HasJobOnThing(pawn, thing) && scanner.JobOnThing(pawn, thing) is { } job) return job;
            }
        }
        return null;
    }
}
