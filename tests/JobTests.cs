/*
 * One test for each job of the mod, run through the mod as the example's load joins it: loading,
 * needs, the thirst interval, giving fluids, taking to the toilet, and the toddler check.
 */
using System.Linq;
using ChildcareHygienePatch.Example;
using DubsBadHygiene;
using RimWorld;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChildcareHygienePatch.Tests;

/// <summary>
/// Loads the game once for all tests and makes small maps with a caretaker at (2, 2).
/// </summary>
internal static class Game
{
    /// <summary>
    /// The static constructor runs once, before any member of Game is first used, so the game loads
    /// once per test run and later maps share its defs and the mod's static fields.
    /// </summary>
    static Game() => Program.LoadGame();

    /// <summary>
    /// Looked up by the name that ToddlerUtility.IsToddler compares against, so a pawn given this
    /// stage counts as a toddler to the add-on.
    /// </summary>
    public static LifeStageDef Toddler => DefDatabase<LifeStageDef>.GetNamed("HumanlikeToddler")!;

    public static Map NewMap(out Pawn caretaker, int size = 20)
    {
        var map = new Map(new IntVec3(size, size));
        caretaker = Program.MakePawn(map, "caretaker", LifeStageDefOf.HumanlikeAdult, 2, 2);
        return map;
    }

    /// <summary>
    /// Thirst and bladder default to full, so a test lowers only the need it checks; the reads with
    /// ! expect both needs to exist.
    /// </summary>
    public static Pawn Child(Map map, LifeStageDef stage, int x, int z, float thirst = 1f, float bladder = 1f)
    {
        var child = Program.MakePawn(map, "child", stage, x, z);
        child.needs.TryGetNeed<Need_Thirst>()!.CurLevel = thirst;
        child.needs.TryGetNeed<Need_Bladder>()!.CurLevel = bladder;
        return child;
    }
}

public class JobTests
{
    [Fact]
    public void Loading_applies_the_patches_fills_dehydration_and_finds_the_toddler_addon()
    {
        Game.NewMap(out _);
        // Sorted by name so the check does not depend on the order in which Harmony lists the
        // patched methods.
        Assert.Equal(["AddNeed", "NeedInterval", "ShouldHaveNeed"],
            ChildcareHygienePatchMod.harmony.GetPatchedMethods().Select(m => m.Name).OrderBy(n => n));
        Assert.Same(DefDatabase<HediffDef>.GetNamed("CHP_Dehydration"), DubDef.DBHDehydration);
        Assert.True(ChildcareHygienePatchMod.ToddlersModActive);
        Assert.NotNull(ChildcareHygienePatchMod.ToddlerUtility_IsToddler);
    }

    [Fact]
    public void Children_get_the_hygiene_needs_and_stale_food_is_clamped_to_the_new_maximum()
    {
        var map = Game.NewMap(out var pawn);
        // A baby and a toddler must each get exactly these four needs, in this order.
        foreach (var stage in new[] { LifeStageDefOf.HumanlikeBaby, Game.Toddler })
            Assert.Equal(["Food", "DBHThirst", "Bladder", "Hygiene"],
                Program.MakePawn(map, "child", stage, 5, 5).needs.AllNeeds.Select(n => n.def.defName));

        var food = pawn.needs.TryGetNeed<Need_Food>()!;
        pawn.ageTracker.CurLifeStage = LifeStageDefOf.HumanlikeBaby;
        // With every other need gone, the refresh adds the baby's needs anew while food keeps its
        // adult level, which must be clamped to 0.5.
        pawn.needs.AllNeeds.RemoveAll(n => n != food);
        pawn.needs.AddOrRemoveNeedsAsAppropriate();
        Assert.Equal(0.5f, food.CurLevel);
    }

    [Fact]
    public void Thirst_at_zero_with_no_dehydration_def_gives_the_fallback_hediff()
    {
        var child = Game.Child(Game.NewMap(out _), LifeStageDefOf.HumanlikeBaby, 5, 5, thirst: 0f);
        // Clearing the field after loading forces the interval to use the mod's own
        // CHP_Dehydration def; the loading test shows the field normally holds that same def.
        DubDef.DBHDehydration = null!;
        child.needs.TryGetNeed<Need_Thirst>()!.NeedInterval();
        Assert.True(child.health.HasHediff(DefDatabase<HediffDef>.GetNamed("CHP_Dehydration")!));
    }

    /// <summary>
    /// Each case offers one source: an inventory bottle, a trough at (10, 3), a water cell at (1,
    /// 18) or a loose bottle at (3, 5); a thing target prints its def name, a cell its coordinates.
    /// </summary>
    [Theory]
    [InlineData("inventory", "DBH_WaterBottle")]
    [InlineData("building", "DBH_WaterTrough")]
    [InlineData("cell", "(1, 18)")]
    [InlineData("loose", "DBH_WaterBottle")]
    public void Fluids_job_fetches_water_and_raises_the_childs_thirst(string source, string expectedTarget)
    {
        var map = Game.NewMap(out var caretaker);
        var child = Game.Child(map, Game.Toddler, 8, 8, thirst: 0.2f);
        if (source == "inventory") caretaker.inventory.innerContainer.TryAdd(ThingMaker.MakeThing(DubDef.DBH_WaterBottle));
        if (source == "building") Program.Spawn(Program.Def("DBH_WaterTrough"), map, 10, 3);
        if (source == "cell") map.waterCells.Add(new IntVec3(1, 18));
        if (source == "loose") Program.Spawn(DubDef.DBH_WaterBottle, map, 3, 5);

        // The assertions after DoWork expect the chosen job to have run to its end, not only to
        // have been picked.
        var job = Program.DoWork(map, caretaker)!;
        Assert.Equal("CHP_AdministerFluids", job.def.defName);
        Assert.Equal(expectedTarget, job.targetA.ToString());
        Assert.Equal(Verse.AI.JobCondition.Succeeded, caretaker.jobs.lastJobEndCondition);
        // One dose raises thirst by 0.5: 0.2 becomes 0.7, compared to three decimals to allow for
        // float rounding.
        Assert.Equal(0.7f, child.needs.TryGetNeed<Need_Thirst>()!.CurLevel, 3);
        // Empty in every case: the inventory bottle must be used up, and the other sources never
        // put anything there.
        Assert.Empty(caretaker.inventory.innerContainer);
    }

    /// <summary>
    /// A bed at (4, 14) and no bed both leave the baby at (14, 15), beside the toilet at (15, 15);
    /// only a bed at (13, 13) leaves it there.
    /// </summary>
    [Theory]
    [InlineData(4, 14, 14, 15)]
    [InlineData(13, 13, 13, 13)]
    [InlineData(-1, -1, 14, 15)]
    public void Toilet_job_empties_the_bladder_and_puts_the_baby_down(int bedX, int bedZ, int x, int z)
    {
        var map = Game.NewMap(out var caretaker);
        var baby = Game.Child(map, LifeStageDefOf.HumanlikeBaby, 5, 12, bladder: 0.1f);
        // The baby sleeps because an awake baby gets no toilet job, as the rule tests show.
        baby.asleep = true;
        if (bedX >= 0) baby.ownership.OwnedBed = (Building)Program.Spawn(ThingDefOf.Bed, map, bedX, bedZ);
        Program.Spawn(Program.Def("DBH_Toilet"), map, 15, 15);

        Assert.Equal("TakeBabyToToilet", Program.DoWork(map, caretaker)!.def.defName);
        Assert.Equal(Verse.AI.JobCondition.Succeeded, caretaker.jobs.lastJobEndCondition);
        // Afterwards the bladder is full, the caretaker holds nothing and the baby is back on the
        // map.
        Assert.Equal(1f, baby.needs.TryGetNeed<Need_Bladder>()!.CurLevel);
        Assert.Null(caretaker.carryTracker.CarriedThing);
        Assert.True(baby.Spawned);
        Assert.Equal(new IntVec3(x, z), baby.Position);
    }

    /// <summary>
    /// The try block changes the mod's static fields; finally puts them back so later tests see the
    /// add-on active and its check found.
    /// </summary>
    [Fact]
    public void A_toddler_counts_only_while_the_addon_is_active_and_its_check_found()
    {
        var map = Game.NewMap(out _);
        var toddler = Game.Child(map, Game.Toddler, 5, 5);
        var baby = Game.Child(map, LifeStageDefOf.HumanlikeBaby, 6, 6);
        var isToddler = ChildcareHygienePatchMod.ToddlerUtility_IsToddler;
        Assert.True(ChildcareHygienePatchMod.IsBabyOrToddler(toddler));
        try
        {
            ChildcareHygienePatchMod.ToddlerUtility_IsToddler = null;
            Assert.False(ChildcareHygienePatchMod.IsBabyOrToddler(toddler));
            ChildcareHygienePatchMod.ToddlerUtility_IsToddler = isToddler;
            ChildcareHygienePatchMod.ToddlersModActive = false;
            Assert.False(ChildcareHygienePatchMod.IsBabyOrToddler(toddler));
            Assert.True(ChildcareHygienePatchMod.IsBabyOrToddler(baby));
        }
        finally
        {
            ChildcareHygienePatchMod.ToddlerUtility_IsToddler = isToddler;
            ChildcareHygienePatchMod.ToddlersModActive = true;
        }
    }
}
