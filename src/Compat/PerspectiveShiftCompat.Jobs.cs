using System.Reflection;
using HarmonyLib;
using ProgressionMP.Net;
using ProgressionMP.Sync;
using RimWorld;
using Verse;
using Verse.AI;

namespace ProgressionMP.Compat;

public sealed partial class PerspectiveShiftCompat
{
    // ---------------- autonomous work ----------------
    // A controlled pawn takes no work, joy, meditation or area jobs on its own; its player
    // chooses them.

    private static FieldInfo f_allowAvatarJobs;

    /// <summary>
    /// Work is blocked only for pawns BlocksAutonomy accepts. Prioritized work is still allowed.
    /// </summary>
    private static bool Prefix_NoAutonomousWork(Pawn pawn, ref ThinkResult __result)
    {
        if (!BlocksAutonomy(pawn)) return true;
        // prioritized work still runs
        if (pawn.mindState?.priorityWork != null && pawn.mindState.priorityWork.IsPrioritized) return true;
        __result = ThinkResult.NoJob;
        return false;
    }

    /// <summary>
    /// Only deterministic code is affected; other callers get the original result.
    /// </summary>
    private static bool Prefix_NoAutonomousJob(Pawn pawn, ref Job __result)
    {
        if (!Lockstep.InDeterministic) return true;
        if (!BlocksAutonomy(pawn)) return true;
        __result = null;
        return false;
    }

    /// <summary>
    /// Affects controlled pawns in a session only. A pawn in a mental state, or a moment when the
    /// mod allows avatar jobs, lets the original run.
    /// </summary>
    private static bool BlocksAutonomy(Pawn pawn)
    {
        if (pawn == null || !Lockstep.Active || !Session.InSession) return false;
        var self = Instance;
        if (self == null || self.slots.Count == 0 || !self.slotByPawn.ContainsKey(pawn)) return false;
        // a pawn in a mental state keeps its own jobs
        if (pawn.InMentalState) return false;
        // jobs the mod itself allows for the avatar pass
        return !(f_allowAvatarJobs?.GetValue(null) is bool b && b);
    }

}
