/*
 * Lets caretakers find babies and toddlers who can still drink, and builds a job to bring them
 * water. PotentialWorkThingsGlobal narrows spawned pawns to young ones whose thirst is not in the
 * over-hydrated category. HasJobOnThing repeats that check and adds reservation and a source
 * search, and JobOnThing builds the job through the same TryFindWaterJob. Jobs put the water
 * source in target A and the child in target B, the layout that JobDriver_CHP_AdministerFluids
 * reads.
 */
using System.Collections.Generic;
using DubsBadHygiene;
using RimWorld;
using Verse;
using Verse.AI;

namespace ChildcareHygienePatch.WorkGivers;

public class WorkGiver_AdministerFluidsChildcare : WorkGiver_Scanner
{
    public override PathEndMode PathEndMode => PathEndMode.OnCell;

    public override ThingRequest PotentialWorkThingRequest => ThingRequest.ForGroup(ThingRequestGroup.Pawn);

    public override Danger MaxPathDanger(Pawn pawn) => Danger.Deadly;

    public override IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn)
    {
        // Yields nothing when the caretaker has no map.
        if (pawn?.Map?.mapPawns?.AllPawnsSpawned == null) yield break;

        foreach (var p in pawn.Map.mapPawns.AllPawnsSpawned)
        {
            if (!ChildcareHygienePatchMod.IsBabyOrToddler(p)) continue;

            var thirst = p.needs?.TryGetNeed<Need_Thirst>();
            if (thirst != null && thirst.CurCategory != ThirstCategory.OverHydrated)
            {
                yield return p;
            }
        }
    }

    public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false)
    {
        // A caretaker never gives fluids to itself.
        if (t is not Pawn patient || patient == pawn) return false;
        if (!ChildcareHygienePatchMod.IsBabyOrToddler(patient)) return false;

        var thirst = patient.needs?.TryGetNeed<Need_Thirst>();
        if (thirst == null || thirst.CurCategory == ThirstCategory.OverHydrated)
            return false;

        if (!pawn.CanReserve(t, 1, -1, null, forced))
            return false;

        // The full source search runs here, so a child is offered only when a water job can
        // actually be built for it.
        return TryFindWaterJob(pawn, patient, thirst) != null;
    }

    public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false)
    {
        if (t is not Pawn patient) return null;
        var thirst = patient.needs?.TryGetNeed<Need_Thirst>();
        if (thirst == null) return null;

        return TryFindWaterJob(pawn, patient, thirst);
    }

    /// <summary>
    /// Looked up by name on each access. It is null when the definition is missing, which makes
    /// TryFindWaterJob return null.
    /// </summary>
    private static JobDef? AdministerFluidsJobDef => DefDatabase<JobDef>.GetNamed("CHP_AdministerFluids", false);

    /// <summary>
    /// Find the best water source for the patient's drink.
    /// Prefers a water bottle in the caretaker's inventory,
    /// then falls back to DBH's ClosestSanitation.
    /// </summary>
    private Job? TryFindWaterJob(Pawn pawn, Pawn patient, Need_Thirst thirst)
    {
        JobDef? jobDef = AdministerFluidsJobDef;
        if (jobDef == null) return null;

        // 1. Check caretaker's inventory for a water bottle
        if (DubDef.DBH_WaterBottle != null)
        {
            Thing? bottle = null;
            foreach (var thing in pawn.inventory.innerContainer)
            {
                if (thing.def == DubDef.DBH_WaterBottle)
                {
                    bottle = thing;
                    break;
                }
            }
            if (bottle != null)
            {
                var job = JobMaker.MakeJob(jobDef, bottle, patient);
                job.count = 1;
                return job;
            }
        }

        // 2. Use DBH's FindBestDrink which checks water sources + nearby buildings
        var drinkSource = DBHReflection.FindBestDrink(
            pawn, patient, thirst.CurLevel <= 0f, 9999f, 9999);
        if (drinkSource.IsValid)
        {
            // A thing source gets count 1; a cell-only result gets a cell target with no count
            // set.
            if (drinkSource.HasThing)
            {
                var job = JobMaker.MakeJob(jobDef, drinkSource.Thing, patient);
                job.count = 1;
                return job;
            }
            else
            {
                return JobMaker.MakeJob(jobDef, drinkSource.Cell, patient);
            }
        }

        return null;
    }
}
