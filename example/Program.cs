/*
 * The start: plays the game's part for the mod. It loads the game stand-in, the two add-on
 * replacements and the mod through the stand-in's loader, builds a small map with a caretaker, an
 * asleep baby with a bed, an awake toddler, a toilet and three kinds of water source, then ticks
 * the game, letting the caretaker take each job the work givers offer until none is left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DubsBadHygiene;
using RimWorld;
using Verse;
using Verse.AI;

namespace ChildcareHygienePatch.Example;

public static class Program
{
    /// <summary>
    /// Loads the add-on and mod assemblies, then every folder from the one that holds stubs/.
    /// </summary>
    public static void LoadGame()
    {
        foreach (var name in new[] { "BadHygiene", "Toddlers", "ChildcareHygienePatch" }) Assembly.Load(name);
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent!;
        var stubs = Path.Combine(root.FullName, "stubs");
        PlayDataLoader.LoadAllPlayData([Path.Combine(stubs, "RimWorld"), Path.Combine(stubs, "BadHygiene"),
            Path.Combine(stubs, "Toddlers"), root.FullName]);
    }

    public static Pawn MakePawn(Map map, string label, LifeStageDef stage, int x, int z)
    {
        var pawn = (Pawn)Spawn(ThingDefOf.Human, map, x, z);
        pawn.label = label;
        pawn.ageTracker.CurLifeStage = stage;
        pawn.needs.AddOrRemoveNeedsAsAppropriate();
        return pawn;
    }

    public static Thing Spawn(ThingDef def, Map map, int x, int z) => GenSpawn.Spawn(ThingMaker.MakeThing(def), new IntVec3(x, z), map);

    public static ThingDef Def(string defName) => DefDatabase<ThingDef>.GetNamed(defName)!;

    /// <summary>
    /// The caretaker takes the first job on offer, and the game ticks until that job has ended.
    /// </summary>
    public static Job? DoWork(Map map, Pawn caretaker)
    {
        var job = JobGiver_Work.TryGiveJob(caretaker);
        if (job == null) return null;
        caretaker.jobs.StartJob(job);
        for (int tick = 0; tick < 2000 && caretaker.jobs.curJob == job; tick++) map.DoTick();
        return job;
    }

    private static string Needs(IEnumerable<Pawn> children) => string.Join("; ", children.Select(c =>
        $"{c} thirst {c.needs.TryGetNeed<Need_Thirst>()?.CurLevel:0.00} bladder {c.needs.TryGetNeed<Need_Bladder>()?.CurLevel:0.00}"));

    public static void Main()
    {
        LoadGame();
        var map = new Map(new IntVec3(20, 20));
        var caretaker = MakePawn(map, "caretaker", LifeStageDefOf.HumanlikeAdult, 2, 2);
        var baby = MakePawn(map, "baby", LifeStageDefOf.HumanlikeBaby, 5, 12);
        baby.asleep = true;
        baby.ownership.OwnedBed = (Building)Spawn(ThingDefOf.Bed, map, 5, 12);
        baby.needs.TryGetNeed<Need_Bladder>()!.CurLevel = 0.1f;
        baby.needs.TryGetNeed<Need_Thirst>()!.CurLevel = 0.2f;
        var toddler = MakePawn(map, "toddler", DefDatabase<LifeStageDef>.GetNamed("HumanlikeToddler")!, 8, 8);
        toddler.needs.TryGetNeed<Need_Thirst>()!.CurLevel = 0.2f;
        Spawn(Def("DBH_Toilet"), map, 15, 15);
        Spawn(Def("DBH_WaterTrough"), map, 10, 3);
        map.waterCells.Add(new IntVec3(1, 18));
        Spawn(DubDef.DBH_WaterBottle, map, 3, 5);

        Pawn[] children = [baby, toddler];
        foreach (var pawn in new[] { caretaker, baby, toddler })
            Console.WriteLine($"{pawn}: {string.Join(", ", pawn.needs.AllNeeds.Select(n => $"{n.def.defName} {n.CurLevel:0.00}"))}");

        for (int i = 0; i < 10; i++)
        {
            var before = Needs(children);
            var job = DoWork(map, caretaker);
            if (job == null) break;
            Console.WriteLine($"Job {job}: {caretaker.jobs.lastJobEndCondition}");
            Console.WriteLine($"  before: {before}");
            Console.WriteLine($"  after:  {Needs(children)}");
            Console.WriteLine($"  caretaker inventory [{string.Join(", ", caretaker.inventory.innerContainer)}], carrying {caretaker.carryTracker.CarriedThing?.ToString() ?? "nothing"}");
            Console.WriteLine($"  {string.Join("; ", children.Select(c => c.Spawned ? $"{c} on the map at {c.Position}" : $"{c} not on the map"))}");
        }
        Console.WriteLine("No more jobs.");
    }
}
