/*
 * Stand-in for the game (Verse), which can't be had here: the map with its cells, spawned things
 * and pawns, water cells, reachability without a path search, and the reservations that jobs hold
 * on things and cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse.AI;

namespace Verse;

public struct IntVec3 : IEquatable<IntVec3>
{
    public int x;
    public int z;

    public IntVec3(int x, int z)
    {
        this.x = x;
        this.z = z;
    }

    public static IntVec3 Invalid => new(-1000, -1000);
    public bool IsValid => x >= 0 && z >= 0;

    public int DistanceToSquared(IntVec3 other) => (x - other.x) * (x - other.x) + (z - other.z) * (z - other.z);
    public bool AdjacentTo8WayOrInside(IntVec3 other) => Math.Abs(x - other.x) <= 1 && Math.Abs(z - other.z) <= 1;
    public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;

    public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.z == b.z;
    public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
    public bool Equals(IntVec3 other) => this == other;
    public override bool Equals(object? obj) => obj is IntVec3 other && this == other;
    public override int GetHashCode() => x * 7919 + z;
    public override string ToString() => $"({x}, {z})";
}

public static class GenGrid
{
    /// <summary>
    /// A cell is standable when it is on the map and holds no impassable thing.
    /// </summary>
    public static bool Standable(this IntVec3 cell, Map map) =>
        cell.InBounds(map) && !map.things.Any(t => t.Position == cell && t.def.passability == Traversability.Impassable);
}

public static class GenAdjFast
{
    public static List<IntVec3> AdjacentCells8Way(IntVec3 center)
    {
        var cells = new List<IntVec3>();
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
                if (dx != 0 || dz != 0) cells.Add(new IntVec3(center.x + dx, center.z + dz));
        return cells;
    }
}

public class Map
{
    public readonly IntVec3 Size;
    public readonly List<Thing> things = [];
    public readonly HashSet<IntVec3> waterCells = [];
    public readonly MapPawns mapPawns;
    public readonly Reachability reachability;
    public readonly ReservationManager reservationManager = new();
    public int ticksGame;

    public Map(IntVec3 size)
    {
        Size = size;
        mapPawns = new MapPawns(this);
        reachability = new Reachability(this);
    }

    /// <summary>
    /// One game tick: every spawned pawn ticks its job and, every 150 ticks, its needs.
    /// </summary>
    public void DoTick()
    {
        ticksGame++;
        foreach (var pawn in mapPawns.AllPawnsSpawned) pawn.Tick(ticksGame);
    }
}

public class MapPawns(Map map)
{
    public List<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>().ToList();
}

public enum Danger { None, Some, Deadly }

public enum ThingPlaceMode { Direct, Near }

public enum DestroyMode { Vanish }

public struct TraverseParms
{
    public Pawn pawn;
    public Danger maxDanger;

    public static TraverseParms For(Pawn pawn, Danger maxDanger = Danger.Deadly) => new() { pawn = pawn, maxDanger = maxDanger };
}

/// <summary>
/// No path search: a target on the map can be reached, and standing on a cell needs it standable.
/// </summary>
public class Reachability(Map map)
{
    public bool CanReach(IntVec3 start, LocalTargetInfo dest, PathEndMode peMode, TraverseParms traverseParams) =>
        start.InBounds(map) && dest.Cell.InBounds(map) && (peMode != PathEndMode.OnCell || dest.Cell.Standable(map));
}

/// <summary>
/// Holds which pawn and job reserve each thing or cell; another pawn can't reserve it meanwhile.
/// </summary>
public class ReservationManager
{
    private readonly Dictionary<object, (Pawn pawn, Job job)> reservations = new();

    private static object Key(LocalTargetInfo target) => target.HasThing ? target.Thing : target.Cell;

    public bool CanReserve(Pawn claimant, LocalTargetInfo target) =>
        target.IsValid && (!reservations.TryGetValue(Key(target), out var held) || held.pawn == claimant);

    public bool Reserve(Pawn claimant, Job job, LocalTargetInfo target)
    {
        if (!CanReserve(claimant, target)) return false;
        reservations[Key(target)] = (claimant, job);
        return true;
    }

    public void Release(LocalTargetInfo target) => reservations.Remove(Key(target));

    public void ReleaseAllForJob(Job job)
    {
        foreach (var key in reservations.Where(r => r.Value.job == job).Select(r => r.Key).ToList())
            reservations.Remove(key);
    }
}

public enum ThingRequestGroup { Undefined, Pawn }

public struct ThingRequest
{
    public ThingRequestGroup group;

    public static ThingRequest ForGroup(ThingRequestGroup group) => new() { group = group };
}

public readonly struct LocalTargetInfo
{
    private readonly Thing? thing;
    private readonly IntVec3 cell;

    public LocalTargetInfo(Thing thing)
    {
        this.thing = thing;
        cell = IntVec3.Invalid;
    }

    public LocalTargetInfo(IntVec3 cell)
    {
        thing = null;
        this.cell = cell;
    }

    public static LocalTargetInfo Invalid => new(IntVec3.Invalid);
    public bool IsValid => thing != null || cell.IsValid;
    public bool HasThing => thing != null;
    public Thing Thing => thing!;
    public IntVec3 Cell => thing?.Position ?? cell;

    public static implicit operator LocalTargetInfo(Thing thing) => new(thing);
    public static implicit operator LocalTargetInfo(IntVec3 cell) => new(cell);
    public override string ToString() => thing?.ToString() ?? (cell.IsValid ? cell.ToString() : "Invalid");
}
