/*
 * Stand-in for the game (Verse.AI), which can't be had here: jobs, their drivers and toils, the
 * job tracker that runs a job one toil at a time each game tick, reservations, the FailOn
 * conditions and the stock toils. Moving has no path search: a pawn steps onto the target's cell,
 * its interaction cell or its standable neighbour nearest the pawn at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse.AI;

public enum TargetIndex { None, A, B }

public enum PathEndMode { None, OnCell, Touch, ClosestTouch, InteractionCell }

public enum JobCondition { None, Ongoing, Succeeded, Incompletable }

public enum ToilCompleteMode { Instant, Delay }

public class Job(JobDef def)
{
    public JobDef def = def;
    public LocalTargetInfo targetA = LocalTargetInfo.Invalid;
    public LocalTargetInfo targetB = LocalTargetInfo.Invalid;
    public int count = -1;

    public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : targetB;

    public override string ToString() => $"{def.defName} (A: {targetA}, B: {targetB})";
}

public static class JobMaker
{
    public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB) =>
        new(def) { targetA = targetA, targetB = targetB };
}

public interface IJobEndable
{
    Pawn GetActor();
    void AddEndCondition(Func<JobCondition> newEndCondition);
}

public class Toil : IJobEndable
{
    public Pawn actor = null!;
    public string debugName = "";
    public Action? initAction;
    public Action? tickAction;
    public int defaultDuration;
    public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
    public bool handlingFacing;
    internal readonly List<Func<JobCondition>> endConditions = [];

    public Pawn GetActor() => actor;
    public void AddEndCondition(Func<JobCondition> newEndCondition) => endConditions.Add(newEndCondition);
}

public static class ToilMaker
{
    public static Toil MakeToil(string debugName = "") => new() { debugName = debugName };
}

public abstract class JobDriver : IJobEndable
{
    public Pawn pawn = null!;
    public Job job = null!;
    private readonly List<Func<JobCondition>> globalEndConditions = [];
    private List<Toil> toils = [];
    private int curToilIndex = -1;
    private int ticksLeftThisToil;

    public Thing TargetThingA => job.targetA.Thing;

    public abstract bool TryMakePreToilReservations(bool errorOnFailed);
    protected abstract IEnumerable<Toil> MakeNewToils();
    public virtual void Notify_Starting() { }

    public Pawn GetActor() => pawn;
    public void AddEndCondition(Func<JobCondition> newEndCondition) => globalEndConditions.Add(newEndCondition);

    internal void SetupToils()
    {
        toils = MakeNewToils().ToList();
        foreach (var toil in toils) toil.actor = pawn;
    }

    public void ReadyForNextToil() => SetToil(curToilIndex + 1);

    public void JumpToToil(Toil toil) => SetToil(toils.IndexOf(toil));

    private bool Current(int toilIndex) => pawn.jobs.curDriver == this && curToilIndex == toilIndex;

    /// <summary>
    /// Enters the toil and runs its initAction; an Instant toil goes straight on to the next one,
    /// and past the last toil the job succeeds.
    /// </summary>
    private void SetToil(int index)
    {
        curToilIndex = index;
        if (index >= toils.Count)
        {
            pawn.jobs.EndCurrentJob(JobCondition.Succeeded);
            return;
        }
        var toil = toils[index];
        ticksLeftThisToil = toil.defaultDuration;
        if (CheckEnded()) return;
        toil.initAction?.Invoke();
        if (Current(index) && toil.defaultCompleteMode == ToilCompleteMode.Instant) ReadyForNextToil();
    }

    /// <summary>
    /// Checks the driver's and the current toil's end conditions; true when the job ended or moved
    /// on to another toil.
    /// </summary>
    private bool CheckEnded()
    {
        int index = curToilIndex;
        foreach (var condition in globalEndConditions.Concat(toils[index].endConditions).ToList())
        {
            var result = condition();
            if (!Current(index)) return true;
            if (result != JobCondition.Ongoing)
            {
                pawn.jobs.EndCurrentJob(result);
                return true;
            }
        }
        return false;
    }

    internal void DriverTick()
    {
        int index = curToilIndex;
        if (CheckEnded()) return;
        var toil = toils[index];
        toil.tickAction?.Invoke();
        if (Current(index) && toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0)
            ReadyForNextToil();
    }
}

public class Pawn_JobTracker(Pawn pawn)
{
    public Job? curJob;
    public JobDriver? curDriver;
    public JobCondition lastJobEndCondition;

    /// <summary>
    /// Makes the job's driver and its reservations (the job does not start when they fail), then
    /// enters the first toil.
    /// </summary>
    public void StartJob(Job job)
    {
        var driver = (JobDriver)Activator.CreateInstance(job.def.driverClass)!;
        driver.pawn = pawn;
        driver.job = job;
        curJob = job;
        curDriver = driver;
        if (!driver.TryMakePreToilReservations(true))
        {
            EndCurrentJob(JobCondition.Incompletable);
            return;
        }
        driver.Notify_Starting();
        driver.SetupToils();
        driver.ReadyForNextToil();
    }

    /// <summary>
    /// Here this only clears the job and frees its reservations. The game also cleans up the driver
    /// and, by default, goes on to find the pawn a new job.
    /// </summary>
    public void EndCurrentJob(JobCondition condition)
    {
        if (curJob == null) return;
        pawn.Map.reservationManager.ReleaseAllForJob(curJob);
        lastJobEndCondition = condition;
        curJob = null;
        curDriver = null;
    }

    internal void JobTrackerTick() => curDriver?.DriverTick();
}

public static class ReservationUtility
{
    /// <summary>
    /// maxPawns, stackCount and layer are ignored in this stub, so each target can be held by one
    /// pawn at a time. In the game, maxPawns sets how many pawns may reserve the target.
    /// </summary>
    public static bool CanReserve(this Pawn p, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1,
        ReservationLayerDef? layer = null, bool ignoreOtherReservations = false) =>
        ignoreOtherReservations || p.Map.reservationManager.CanReserve(p, target);

    public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1,
        ReservationLayerDef? layer = null, bool errorOnFailed = true)
    {
        bool reserved = p.Map.reservationManager.Reserve(p, job, target);
        if (!reserved && errorOnFailed) Log.Error($"{p} could not reserve {target} for {job}");
        return reserved;
    }
}

public static class ToilFailConditions
{
    public static T FailOn<T>(this T f, Func<bool> condition) where T : IJobEndable
    {
        f.AddEndCondition(() => condition() ? JobCondition.Incompletable : JobCondition.Ongoing);
        return f;
    }

    private static LocalTargetInfo Target(IJobEndable f, TargetIndex ind) => f.GetActor().jobs.curJob!.GetTarget(ind);

    public static T FailOnDestroyedOrNull<T>(this T f, TargetIndex ind) where T : IJobEndable =>
        f.FailOn(() => !Target(f, ind).HasThing || Target(f, ind).Thing.Destroyed);

    public static T FailOnDespawnedNullOrForbidden<T>(this T f, TargetIndex ind) where T : IJobEndable =>
        f.FailOn(() => !Target(f, ind).HasThing || !Target(f, ind).Thing.Spawned || Target(f, ind).Thing.IsForbidden(f.GetActor()));

    public static T FailOnForbidden<T>(this T f, TargetIndex ind) where T : IJobEndable =>
        f.FailOn(() => Target(f, ind).HasThing ? Target(f, ind).Thing.IsForbidden(f.GetActor()) : Target(f, ind).Cell.IsForbidden(f.GetActor()));
}

public static class Toils_Goto
{
    public static Toil GotoThing(TargetIndex ind, PathEndMode peMode) => Goto("GotoThing", ind, peMode);

    public static Toil GotoCell(TargetIndex ind, PathEndMode peMode) => Goto("GotoCell", ind, peMode);

    private static Toil Goto(string name, TargetIndex ind, PathEndMode peMode)
    {
        var toil = ToilMaker.MakeToil(name);
        // The pawn is set onto the end cell as soon as the toil starts, and the toil then ends at
        // once. The game works differently: a goto toil starts a path and ends only when the pawn
        // arrives.
        toil.initAction = () =>
        {
            var actor = toil.actor;
            var target = actor.jobs.curJob!.GetTarget(ind);
            if (peMode == PathEndMode.OnCell) actor.Position = target.Cell;
            else if (peMode == PathEndMode.InteractionCell) actor.Position = target.Thing.InteractionCell;
            else
            {
                var cells = GenAdjFast.AdjacentCells8Way(target.Cell).Where(c => c.Standable(actor.Map)).ToList();
                if (cells.Count > 0) actor.Position = cells.OrderBy(c => c.DistanceToSquared(actor.Position)).First();
            }
        };
        return toil;
    }
}

public static class Toils_Haul
{
    public static Toil StartCarryThing(TargetIndex ind)
    {
        var toil = ToilMaker.MakeToil("StartCarryThing");
        toil.initAction = () =>
        {
            var job = toil.actor.jobs.curJob!;
            toil.actor.carryTracker.TryStartCarry(job.GetTarget(ind).Thing, job.count);
        };
        return toil;
    }
}

public static class Toils_Misc
{
    public static Toil TakeItemFromInventoryToCarrier(Pawn pawn, TargetIndex ind) => Toils_Haul.StartCarryThing(ind);
}

public static class Toils_Reserve
{
    public static Toil Release(TargetIndex ind)
    {
        var toil = ToilMaker.MakeToil("Release");
        // This drops the reservation on the target whoever holds it. The game releases only the
        // actor's reservation for the current job.
        toil.initAction = () => toil.actor.Map.reservationManager.Release(toil.actor.jobs.curJob!.GetTarget(ind));
        return toil;
    }
}

public static class Toils_Jump
{
    public static Toil JumpIf(Toil jumpTarget, Func<bool> condition)
    {
        var toil = ToilMaker.MakeToil("JumpIf");
        toil.initAction = () =>
        {
            if (condition()) toil.actor.jobs.curDriver!.JumpToToil(jumpTarget);
        };
        return toil;
    }
}
