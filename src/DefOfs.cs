/*
 * Binds the TakeBabyToToilet job definition by field name when definitions load.
 */
using RimWorld;
using Verse;

namespace ChildcareHygienePatch;

[DefOf]
public static class DefOfs
{
    public static JobDef TakeBabyToToilet = null!;

    static DefOfs()
    {
        DefOfHelper.EnsureInitializedInCtor(typeof(DefOfs));
    }
}
