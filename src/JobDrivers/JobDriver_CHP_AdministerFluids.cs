/*
 * Drives a caretaker through fetching water and giving it to a young patient, with the source in
 * target A and the patient in target B. Reservations cover the patient and, unless the source is
 * already in the caretaker's inventory, the source thing or cell. MakeNewToils picks one of four
 * fetch paths: inventory bottle, building, bare cell or carryable thing. It then walks to the
 * patient and, in one instant toil, calls Drink(0.5) and consumes one unit of whatever is carried.
 * The job fails if the patient despawns, dies, stops passing IsBabyOrToddler or becomes
 * over-hydrated.
 */
using System.Collections.Generic;
using DubsBadHygiene;
using RimWorld;
using Verse;
using Verse.AI;

namespace ChildcareHygienePatch.JobDrivers;

public class JobDriver_CHP_AdministerFluids : JobDriver
{
    protected Thing DrinkSource => job.targetA.Thing;
    protected IntVec3 DrinkCell => job.targetA.Cell;
    protected Pawn Patient => (Pawn)job.targetB.Thing;
    public override bool TryMakePreToilReservations(bool errorOnFailed)
    {
        if (!pawn.Reserve(Patient, job, 1, -1, null, errorOnFailed))
            return false;
        // A source already in the caretaker's inventory is not reserved; map things and valid
        // cells are.
        if (job.targetA.HasThing)
        {
            if (pawn?.inventory == null || !pawn.inventory.Contains(TargetThingA))
            {
                if (!pawn.Reserve(DrinkSource, job, 1, -1, null, errorOnFailed))
                    return false;
            }
        }
        else
        {
            if (DrinkCell.IsValid && !pawn.Reserve(DrinkCell, job, 1, -1, null, errorOnFailed))
                return false;
        }
        return true;
    }
    protected override IEnumerable<Toil> MakeNewToils()
    {
        this.FailOnDespawnedNullOrForbidden(TargetIndex.B);
        this.FailOn(() => Patient.Dead);
        this.FailOn(() => !ChildcareHygienePatchMod.IsBabyOrToddler(Patient));

        // The need is fetched once when the toils are built, so the fail condition tests that
        // instance rather than fetching it again.
        var thirst = Patient.needs?.TryGetNeed<Need_Thirst>();
        this.FailOn(() => thirst == null || thirst.CurCategory == ThirstCategory.OverHydrated);

        // Both flags are computed once when the toils are built, and they fix the fetch path for
        // the rest of the job.
        bool fromInventory = pawn?.inventory != null && pawn.inventory.Contains(TargetThingA);
        bool isBuilding = TargetThingA is Building;

        // Water bottle already in inventory: move it to the carrier
        if (fromInventory)
        {
            yield return Toils_Misc.TakeItemFromInventoryToCarrier(pawn, TargetIndex.A);
        }
        // Building: walk ADJACENT to building, then fill from where caretaker stands
        else if (isBuilding)
        {
            var pathMode = TargetThingA.def.hasInteractionCell 
                ? PathEndMode.InteractionCell : PathEndMode.ClosestTouch;
            yield return Toils_Goto.GotoThing(TargetIndex.A, pathMode)
                .FailOnForbidden(TargetIndex.A);
            // The source reservation is dropped once the caretaker arrives, leaving the source
            // free for others before the bottle is made.
            yield return Toils_Reserve.Release(TargetIndex.A);
            yield return FillBottleFromBuilding();
        }
        // Cell: walk TO cell, then fill from where caretaker stands
        else if (!job.targetA.HasThing)
        {
            yield return Toils_Goto.GotoCell(TargetIndex.A, PathEndMode.ClosestTouch)
                .FailOnForbidden(TargetIndex.A);
            yield return Toils_Reserve.Release(TargetIndex.A);
            yield return FillBottleFromCell();
        }
        // Water source or liquid container: go to it, pick it up, then go to patient
        else
        {
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.ClosestTouch)
                .FailOnForbidden(TargetIndex.A);
            yield return Toils_Reserve.Release(TargetIndex.A);
            // Picks up the source itself; the administer toil later consumes one unit of it.
            yield return Toils_Haul.StartCarryThing(TargetIndex.A);
        }

        yield return Toils_Goto.GotoThing(TargetIndex.B, PathEndMode.ClosestTouch);

        Toil administer = new Toil
        {
            initAction = () =>
            {
                // Drink from carried thing (inventory water bottle if in inventory,
                // or the carried water source / liquid container)
                var patientThirst = Patient.needs?.TryGetNeed<Need_Thirst>();
                patientThirst?.Drink(0.5f);

                var carried = pawn.carryTracker.CarriedThing;
                if (carried != null)
                {
                    // An ingestible carried thing is eaten by the patient with its computed
                    // nutrition. Anything else loses one unit, which is destroyed.
                    if (carried.def.IsIngestible)
                    {
                        float nutrition = FoodUtility.GetNutrition(Patient, carried, carried.def);
                        carried.Ingested(Patient, nutrition);
                    }
                    else
                    {
                        carried.SplitOff(1).Destroy(DestroyMode.Vanish);
                    }
                }
            },
            defaultCompleteMode = ToilCompleteMode.Instant
        };
        yield return administer;
    }

    /// <summary>
    /// The bottle toils do nothing when the water-bottle definition is null.
    /// </summary>
    private static bool CanMakeBottle => DubDef.DBH_WaterBottle != null;

    /// <summary>
    /// Bottle creation toils — create a fresh DBH_WaterBottle
    /// carried by the caretaker, for the administer toil to use up.
    /// </summary>
    private Toil FillBottleFromBuilding()
    {
        // Creates a new carried bottle rather than drawing from the building; FillBottleFromCell
        // does the same.
        Toil t = ToilMaker.MakeToil("FillBottleFromBuilding");
        t.initAction = () =>
        {
            if (!CanMakeBottle) return;
            var bottle = ThingMaker.MakeThing(DubDef.DBH_WaterBottle);
            if (bottle != null)
            {
                pawn.carryTracker.TryStartCarry(bottle, 1);
            }
        };
        t.defaultCompleteMode = ToilCompleteMode.Instant;
        return t;
    }

    private Toil FillBottleFromCell()
    {
        Toil t = ToilMaker.MakeToil("FillBottleFromCell");
        t.initAction = () =>
        {
            if (!CanMakeBottle) return;
            var bottle = ThingMaker.MakeThing(DubDef.DBH_WaterBottle);
            if (bottle != null)
            {
                pawn.carryTracker.TryStartCarry(bottle, 1);
            }
        };
        t.defaultCompleteMode = ToilCompleteMode.Instant;
        return t;
    }
}
