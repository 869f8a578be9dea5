/*
 * Lets caretakers find babies and toddlers whose bladder level is below half, and builds a job to
 * carry them to a toilet. HasJobOnThing rechecks the child and skips babies who are awake, not
 * downed and not in need of feeding by someone. It also requires both the child and the toilet to
 * be reservable. JobOnThing repeats the toilet search to build a TakeBabyToToilet job with the
 * child as A and the toilet as B.
 */
using System.Collections.Generic;
using DubsBadHygiene;
using RimWorld;
using Verse;
using Verse.AI;

namespace ChildcareHygienePatch.WorkGivers;

public class WorkGiver_TakeToToilet : WorkGiver_Scanner
{
    public override PathEndMode PathEndMode => PathEndMode.OnCell;

    public override ThingRequest PotentialWorkThingRequest => ThingRequest.ForGroup(ThingRequestGroup.Pawn);

    public override Danger MaxPathDanger(Pawn pawn) => Danger.Deadly;

    public override IEnumerable<Thing> PotentialWorkThingsGlobal(Pawn pawn)
    {
        if (pawn?.Map?.mapPawns?.AllPawnsSpawned == null) yield break;

        foreach (var p in pawn.Map.mapPawns.AllPawnsSpawned)
        {
            if (!ChildcareHygienePatchMod.IsBabyOrToddler(p)) continue;

            var bladder = p.needs?.TryGetNeed<Need_Bladder>();
            // A lower level means more need, since the toilet job runs until the level reaches 1.
            if (bladder != null && bladder.CurLevel < 0.5f)
            {
                yield return p;
            }
        }
    }

    public override bool HasJobOnThing(Pawn pawn, Thing t, bool forced = false)
    {
        if (t is not Pawn child || child == pawn) return false;
        if (!ChildcareHygienePatchMod.IsBabyOrToddler(child)) return false;

        var bladder = child.needs?.TryGetNeed<Need_Bladder>();
        if (bladder == null || bladder.CurLevel >= 0.5f)
            return false;

        bool isBaby = child.ageTracker?.CurLifeStage == LifeStageDefOf.HumanlikeBaby;
        if (isBaby && !FoodUtility.ShouldBeFedBySomeone(child) && !child.Downed && child.Awake())
        {
            return false;
        }

        if (!pawn.CanReserve(t, 1, -1, null, forced))
            return false;

        // The search runs for the child, not the caretaker, within 40 cells, and is urgent at 0.15
        // or below. For example, a level of 0.1 is urgent and 0.3 is not. Only results that are
        // things count.
        var toilet = DBHReflection.FindBestToilet(child, bladder.CurLevel <= 0.15f, 40f);
        if (!toilet.IsValid || !toilet.HasThing)
            return false;

        if (!pawn.CanReserve(toilet.Thing, 1, -1, null, forced))
            return false;

        return true;
    }

    public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false)
    {
        if (t is not Pawn child) return null;
        var bladder = child.needs?.TryGetNeed<Need_Bladder>();
        if (bladder == null) return null;

        var toilet = DBHReflection.FindBestToilet(child, bladder.CurLevel <= 0.15f, 40f);
        if (!toilet.IsValid || !toilet.HasThing)
            return null;

        var job = JobMaker.MakeJob(DefOfs.TakeBabyToToilet, child, toilet.Thing);
        job.count = 1;
        return job;
    }
}
