/*
 * Stand-in for the game (Verse), which can't be had here: things, buildings, containers and pawns
 * with the trackers that the mod reads (age, needs, health, inventory, carrying, ownership,
 * facing and jobs). A pawn ticks its job every game tick and its needs every 150 ticks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI;

namespace Verse;

public class Thing
{
    public ThingDef def = null!;
    public int stackCount = 1;
    public string? label;
    public bool forbidden;
    internal ThingOwner? holdingOwner;

    public IntVec3 Position { get; set; } = IntVec3.Invalid;
    public Map Map { get; internal set; } = null!;
    public bool Spawned => Map != null;
    public bool Destroyed { get; private set; }

    /// <summary>
    /// The cell in front of the thing, where a pawn stands to use it.
    /// </summary>
    public IntVec3 InteractionCell => new(Position.x, Position.z - 1);

    public void DeSpawn()
    {
        Map.things.Remove(this);
        Map = null!;
    }

    /// <summary>
    /// Takes count off the stack as a new thing; the whole stack leaves the map or its container.
    /// </summary>
    public Thing SplitOff(int count)
    {
        if (count < stackCount)
        {
            stackCount -= count;
            var piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            return piece;
        }
        if (Spawned) DeSpawn();
        holdingOwner?.Remove(this);
        return this;
    }

    public void Destroy(DestroyMode mode = DestroyMode.Vanish)
    {
        if (Spawned) DeSpawn();
        holdingOwner?.Remove(this);
        Destroyed = true;
    }

    /// <summary>
    /// The ingester's food takes the nutrition, and one of the stack is used up.
    /// </summary>
    public void Ingested(Pawn ingester, float nutrition)
    {
        var food = ingester.needs.TryGetNeed<Need_Food>();
        if (food != null) food.CurLevel += nutrition;
        SplitOff(1).Destroy();
    }

    public override string ToString() => label ?? def.defName;
}

public class Building : Thing { }

public class ThingOwner : IEnumerable<Thing>
{
    private readonly List<Thing> things = [];

    public bool TryAdd(Thing thing)
    {
        thing.holdingOwner = this;
        things.Add(thing);
        return true;
    }

    public bool Contains(Thing thing) => things.Contains(thing);

    public void Remove(Thing thing)
    {
        things.Remove(thing);
        thing.holdingOwner = null;
    }

    public IEnumerator<Thing> GetEnumerator() => things.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class ThingMaker
{
    public static Thing MakeThing(ThingDef def)
    {
        var thing = (Thing)Activator.CreateInstance(def.thingClass)!;
        thing.def = def;
        return thing;
    }
}

public static class GenSpawn
{
    public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
    {
        thing.Position = cell;
        thing.Map = map;
        map.things.Add(thing);
        return thing;
    }
}

public class Pawn : Thing
{
    public readonly Pawn_AgeTracker ageTracker = new();
    public readonly Pawn_NeedsTracker needs;
    public readonly Pawn_HealthTracker health = new();
    public readonly Pawn_InventoryTracker inventory = new();
    public readonly Pawn_CarryTracker carryTracker;
    public readonly Pawn_Ownership ownership = new();
    public readonly Pawn_RotationTracker rotationTracker = new();
    public readonly Pawn_JobTracker jobs;
    public bool asleep;

    public Pawn()
    {
        needs = new Pawn_NeedsTracker(this);
        carryTracker = new Pawn_CarryTracker(this);
        jobs = new Pawn_JobTracker(this);
    }

    public bool Dead { get; set; }
    public bool Downed { get; set; }
    public bool Awake() => !asleep;

    public bool IsCarryingPawn(Pawn? pawn = null) =>
        carryTracker.CarriedThing is Pawn carried && (pawn == null || carried == pawn);

    public void Tick(int ticksGame)
    {
        jobs.JobTrackerTick();
        if (ticksGame % 150 == 0) needs.NeedsTrackerTick();
    }
}

public class Pawn_AgeTracker
{
    public LifeStageDef CurLifeStage { get; set; } = null!;
}

public class Pawn_HealthTracker
{
    private readonly List<HediffDef> hediffs = [];

    public void AddHediff(HediffDef def)
    {
        if (def == null) throw new ArgumentNullException(nameof(def));
        hediffs.Add(def);
    }

    public bool HasHediff(HediffDef def) => hediffs.Contains(def);
}

public class Pawn_InventoryTracker
{
    public readonly ThingOwner innerContainer = new();

    public bool Contains(Thing thing) => innerContainer.Contains(thing);
}

public class Pawn_CarryTracker(Pawn pawn)
{
    public readonly ThingOwner innerContainer = new();

    public Thing? CarriedThing => innerContainer.FirstOrDefault();

    /// <summary>
    /// Takes count of the thing (all of it when count is not positive) off the map or out of its
    /// container.
    /// </summary>
    public bool TryStartCarry(Thing thing, int count)
    {
        if (CarriedThing != null) return false;
        return innerContainer.TryAdd(thing.SplitOff(count > 0 ? count : thing.stackCount));
    }

    /// <summary>
    /// Puts the carried thing on the map at the cell; Near moves it to the nearest standable cell
    /// with no pawn on it.
    /// </summary>
    public bool TryDropCarriedThing(IntVec3 cell, ThingPlaceMode mode, out Thing? resultingThing)
    {
        resultingThing = CarriedThing;
        if (resultingThing == null) return false;
        var map = pawn.Map;
        if (mode == ThingPlaceMode.Near)
        {
            var free = Enumerable.Range(0, map.Size.x).SelectMany(x => Enumerable.Range(0, map.Size.z).Select(z => new IntVec3(x, z)))
                .Where(c => c.Standable(map) && !map.things.Any(t => t is Pawn && t.Position == c))
                .OrderBy(c => c.DistanceToSquared(cell)).ToList();
            if (free.Count == 0) return false;
            cell = free[0];
        }
        innerContainer.Remove(resultingThing);
        GenSpawn.Spawn(resultingThing, cell, map);
        return true;
    }
}

public class Pawn_Ownership
{
    public Building? OwnedBed { get; set; }
}

public class Pawn_RotationTracker
{
    /// <summary>
    /// The stand-in draws nothing, so it only keeps the cell faced.
    /// </summary>
    public IntVec3 FacedCell { get; private set; } = IntVec3.Invalid;

    public void FaceTarget(LocalTargetInfo target) => FacedCell = target.Cell;
}
