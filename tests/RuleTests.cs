/*
 * The rules and error paths that the jobs rest on: when the work givers offer no job, and the
 * drink search's handling of a null water-bottle field.
 */
using System.Linq;
using ChildcareHygienePatch.Example;
using ChildcareHygienePatch.WorkGivers;
using DubsBadHygiene;
using RimWorld;
using Verse;
using Xunit;

namespace ChildcareHygienePatch.Tests;

public class RuleTests
{
    /// <summary>
    /// Finds the one work giver of type T among the loaded defs; Single throws if there is none or
    /// more than one.
    /// </summary>
    private static T Worker<T>() => DefDatabase<WorkGiverDef>.AllDefs.Select(d => d.Worker).OfType<T>().Single();

    [Fact]
    public void No_fluids_job_for_an_overhydrated_child_for_the_caretaker_itself_or_with_no_source()
    {
        var fluids = Worker<WorkGiver_AdministerFluidsChildcare>();
        var map = Game.NewMap(out var caretaker);
        var thirsty = Game.Child(map, Game.Toddler, 8, 8, thirst: 0.2f);
        // The fresh map has no water source, so even a thirsty child gets no job until the water
        // cell is added.
        Assert.False(fluids.HasJobOnThing(caretaker, thirsty));

        map.waterCells.Add(new IntVec3(1, 18));
        Assert.True(fluids.HasJobOnThing(caretaker, thirsty));
        Assert.False(fluids.HasJobOnThing(thirsty, thirsty));
        // A child at thirst 0.95 gets no job where one at 0.2 does.
        Assert.False(fluids.HasJobOnThing(caretaker, Game.Child(map, Game.Toddler, 9, 9, thirst: 0.95f)));
    }

    [Fact]
    public void No_toilet_job_for_an_awake_fed_baby_a_half_full_bladder_or_a_toilet_beyond_40_cells()
    {
        var toilet = Worker<WorkGiver_TakeToToilet>();
        // At size 60 the far baby at (58, 58) fits; it lies about 60.8 cells from the toilet at
        // (15, 15), the near one about 10.4.
        var map = Game.NewMap(out var caretaker, 60);
        Program.Spawn(Program.Def("DBH_Toilet"), map, 15, 15);
        var baby = Game.Child(map, LifeStageDefOf.HumanlikeBaby, 5, 12, bladder: 0.1f);
        Assert.False(toilet.HasJobOnThing(caretaker, baby));
        baby.asleep = true;
        Assert.True(toilet.HasJobOnThing(caretaker, baby));

        baby.needs.TryGetNeed<Need_Bladder>()!.CurLevel = 0.5f;
        // A bladder at 0.5 is not low enough, where 0.1 was.
        Assert.False(toilet.HasJobOnThing(caretaker, baby));

        var far = Game.Child(map, LifeStageDefOf.HumanlikeBaby, 58, 58, bladder: 0.1f);
        far.asleep = true;
        Assert.False(toilet.HasJobOnThing(caretaker, far));
    }

    [Fact]
    public void FindBestDrink_puts_a_null_water_bottle_field_back()
    {
        var map = Game.NewMap(out var caretaker);
        map.waterCells.Add(new IntVec3(1, 18));
        var bottle = DubDef.DBH_WaterBottle;
        // With the field null and the water cell as the only source, the search must still succeed
        // and leave the field null; finally restores the def for later tests.
        DubDef.DBH_WaterBottle = null!;
        try
        {
            Assert.True(DBHReflection.FindBestDrink(caretaker, caretaker, false, 9999f, 9999).IsValid);
            Assert.Null(DubDef.DBH_WaterBottle);
        }
        finally
        {
            DubDef.DBH_WaterBottle = bottle;
        }
    }
}
