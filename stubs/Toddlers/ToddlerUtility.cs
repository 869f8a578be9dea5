/*
 * Replacement for the toddler add-on, which can't be had here: the one check that the mod finds
 * by reflection, whether a pawn is in the add-on's toddler life stage.
 */
using Verse;

namespace Toddlers;

public static class ToddlerUtility
{
    public static bool IsToddler(Pawn pawn) => pawn.ageTracker.CurLifeStage?.defName == "HumanlikeToddler";
}
