/*
 * Drives a caretaker to pick up a baby or toddler (target A), carry it to a toilet (target B),
 * empty its bladder there and set it down. Both targets are reserved up front, and a jump skips
 * the pickup steps when the caretaker already carries the child. The toilet toil calls dump every
 * tick for at most 900 ticks. Its end condition moves on to the next toil once the bladder
 * level reaches 1 or the need is missing. A final instant toil drops the child at its owned bed
 * position when that bed is beside the caretaker, or else beside the caretaker.
 */
using System.Collections.Generic;
using DubsBadHygiene;
using RimWorld;
using Verse;
using Verse.AI;

namespace ChildcareHygienePatch.JobDrivers;

public class JobDriver_TakeBabyToToilet : JobDriver
{
    public Pawn Baby => (Pawn)job.targetA.Thing;
    public Thing Toilet => job.targetB.Thing;

    public override void Notify_Starting()
    {
        base.Notify_Starting();
        // Guards against jobs created with no count; WorkGiver_TakeToToilet already sets 1.
        if (job.count <= 0) job.count = 1;
    }

    public override bool TryMakePreToilReservations(bool errorOnFailed)
    {
        if (!pawn.Reserve(job.targetA, job, 1, -1, null, errorOnFailed))
            return false;
        if (!pawn.Reserve(job.targetB, job, 1, -1, null, errorOnFailed))
            return false;
        return true;
    }

    protected override IEnumerable<Toil> MakeNewToils()
    {
        this.FailOnDestroyedOrNull(TargetIndex.A);
        this.FailOnDestroyedOrNull(TargetIndex.B);
        this.FailOn(() => !ChildcareHygienePatchMod.IsBabyOrToddler(Baby));

        Toil gotoToilet = Toils_Goto.GotoThing(TargetIndex.B, PathEndMode.Touch);
        // Goes straight to the toilet leg when the caretaker is already carrying this child.
        yield return Toils_Jump.JumpIf(gotoToilet, () => pawn.IsCarryingPawn(Baby));

        yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.ClosestTouch);
        yield return Toils_Haul.StartCarryThing(TargetIndex.A);
        yield return gotoToilet;

        Toil useToilet = new Toil
        {
            initAction = () =>
            {
                // Facing is set only for Building_AssignableFixture toilets; handlingFacing marks
                // this toil as managing facing itself.
                if (Toilet is Building_AssignableFixture)
                {
                    pawn.rotationTracker.FaceTarget(Toilet);
                }
            },
            tickAction = () =>
            {
                var bladder = Baby.needs?.TryGetNeed<Need_Bladder>();
                bladder?.dump();
            },
            defaultDuration = 900,
            defaultCompleteMode = ToilCompleteMode.Delay,
            handlingFacing = true
        };
        useToilet.AddEndCondition(() =>
        {
            var bladder = Baby.needs?.TryGetNeed<Need_Bladder>();
            // A missing bladder counts as done, so the toil cannot wait on a need the child no
            // longer has. The job goes on to the drop toil rather than ending here.
            if (bladder == null || bladder.CurLevel >= 1f)
                ReadyForNextToil();
            return JobCondition.Ongoing;
        });
        yield return useToilet;

        Toil dropBaby = new Toil
        {
            initAction = () =>
            {
                // The drop position is the owned bed when it is beside the caretaker. Otherwise it
                // is the standable, unforbidden neighbour of the caretaker closest to the toilet by
                // squared distance (for example, 2 beats 5). Failing that, it is the child's own
                // position. ThingPlaceMode.Near lets placement shift to a nearby cell.
                IntVec3 dropPos = Baby.Position;
                if (Baby.ownership?.OwnedBed != null &&
                    Baby.ownership.OwnedBed.Position.AdjacentTo8WayOrInside(pawn.Position))
                {
                    dropPos = Baby.ownership.OwnedBed.Position;
                }
                else
                {
                    IntVec3 bestCell = IntVec3.Invalid;
                    float bestDist = float.MaxValue;
                    foreach (var cell in GenAdjFast.AdjacentCells8Way(pawn.Position))
                    {
                        if (cell.Standable(pawn.Map) &&
                            cell.IsForbidden(pawn) == false &&
                            pawn.Map.reachability.CanReach(pawn.Position, cell, PathEndMode.OnCell,
                                TraverseParms.For(pawn)))
                        {
                            float dist = cell.DistanceToSquared(Toilet.Position);
                            if (dist < bestDist)
                            {
                                bestDist = dist;
                                bestCell = cell;
                            }
                        }
                    }
                    if (bestCell.IsValid)
                        dropPos = bestCell;
                }

                pawn.carryTracker.TryDropCarriedThing(dropPos, ThingPlaceMode.Near, out _);
            },
            defaultCompleteMode = ToilCompleteMode.Instant
        };
        yield return dropBaby;
    }
}
