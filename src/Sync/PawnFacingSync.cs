/*
 * Keeps pawn facing in step across lockstep peers. When lockstep is active, vanilla's per-frame
 * facing writer is skipped, and AfterTick calls UpdateRotation for every eligible spawned pawn on
 * every map. Patched facing methods raise a shared depth counter on entry and lower it on exit.
 * While the deterministic sim runs, the Pawn and Pawn_DrawTracker DrawPos getters return a
 * computed position instead of the vanilla one. Inside a facing call that position is the cell
 * center; otherwise, outside RandIsolation, it is SimDrawPos, which interpolates between cells
 * using the pather's move percentage.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Verse;

namespace ProgressionMP.Sync;

public static class PawnFacingSync
{
    /// <summary>
    /// Nesting count of patched facing calls now running. A facing method called from another
    /// facing method raises it again, so the inner return does not end cell-position mode for the
    /// outer call.
    /// </summary>
    private static int faceDepth;

    public static void Init()
    {
        Harmony harmony = PMPMod.Harmony;

        // ProcessPostTickVisuals is vanilla's per-frame facing writer. Under lockstep it is
        // skipped and AfterTick updates every spawned pawn's facing instead.
        harmony.Patch(
            AccessTools.Method(typeof(Pawn_RotationTracker), nameof(Pawn_RotationTracker.ProcessPostTickVisuals)),
            prefix: new HarmonyMethod(typeof(PawnFacingSync), nameof(Prefix_FrameRotation)) { priority = Priority.First });

        // While a facing call runs in the sim, pawn draw positions read by it return the
        // unjittered cell position.
        HarmonyMethod enter = new(typeof(PawnFacingSync), nameof(Prefix_Enter)) { priority = 810 };
        // A finalizer rather than a postfix, so the counter still drops when the facing method
        // throws. A postfix is skipped on exceptions and would leave faceDepth stuck above zero.
        HarmonyMethod leave = new(typeof(PawnFacingSync), nameof(Finalizer_Exit));
        foreach (MethodInfo m in new[]
                 {
                     AccessTools.Method(typeof(Pawn_RotationTracker), nameof(Pawn_RotationTracker.UpdateRotation)),
                     AccessTools.Method(typeof(Pawn_RotationTracker), nameof(Pawn_RotationTracker.FaceTarget)),
                     AccessTools.Method(typeof(Pawn_RotationTracker), nameof(Pawn_RotationTracker.Face), new[] { typeof(UnityEngine.Vector3) })
                 })
        {
            // AccessTools.Method yields null when a method is not found; such targets are left
            // unpatched.
            if (m != null)
            {
                harmony.Patch(m, prefix: enter, finalizer: leave);
            }
        }

        HarmonyMethod pos = new(typeof(PawnFacingSync), nameof(Prefix_PawnDrawPos)) { priority = Priority.First };
        // DeclaredPropertyGetter only finds a getter declared on the type itself. A null result
        // leaves that getter unpatched.
        MethodInfo getPos = AccessTools.DeclaredPropertyGetter(typeof(Pawn), nameof(Pawn.DrawPos));
        if (getPos != null)
        {
            harmony.Patch(getPos, prefix: pos);
        }
        MethodInfo getTrackerPos = AccessTools.DeclaredPropertyGetter(typeof(Pawn_DrawTracker), nameof(Pawn_DrawTracker.DrawPos));
        if (getTrackerPos != null)
        {
            // The tracker prefix reads the tracker's pawn field through Harmony's
            // triple-underscore field injection.
            harmony.Patch(getTrackerPos, prefix: new HarmonyMethod(typeof(PawnFacingSync), nameof(Prefix_TrackerDrawPos)) { priority = Priority.First });
        }
    }

    /// <summary>
    /// Runs in place of the skipped per-frame writer. It visits maps in Find.Maps order and pawns
    /// in AllPawnsSpawned order, so every peer updates facing in the same sequence.
    /// </summary>
    public static void AfterTick()
    {
        System.Collections.Generic.List<Map> maps = Find.Maps;
        for (int i = 0; i < maps.Count; i++)
        {
            System.Collections.Generic.IReadOnlyList<Pawn> pawns = maps[i].mapPawns.AllPawnsSpawned;
            for (int j = 0; j < pawns.Count; j++)
            {
                Pawn pawn = pawns[j];
                if (pawn.Suspended || !pawn.Spawned || pawn.rotationTracker == null)
                {
                    continue;
                }
                // Log and move on.
                try
                {
                    pawn.rotationTracker.UpdateRotation();
                }
                catch (Exception e)
                {
                    // The warning key mixes the pawn's id number into a fixed value, so each pawn
                    // has its own key.
                    PMPLog.WarningOnce(
                        $"Facing update failed for {pawn.ThingID}: {e.Message}",
                        0x2F4C0000 ^ pawn.thingIDNumber);
                }
            }
        }
    }

    private static bool InSim => Lockstep.Active && Lockstep.InDeterministic;

    /// <summary>
    /// A Harmony prefix that returns false skips the original, so vanilla runs only with lockstep
    /// off.
    /// </summary>
    private static bool Prefix_FrameRotation()
    {
        // Lockstep active -> skip; otherwise let vanilla run.
        return !Lockstep.Active;
    }

    private static void Prefix_Enter()
    {
        faceDepth++;
    }

    private static Exception Finalizer_Exit(Exception __exception)
    {
        // The guard keeps the counter from going negative if a finalizer runs without a matching
        // enter.
        if (faceDepth > 0)
        {
            faceDepth--;
        }
        // Returning the exception unchanged rethrows it; returning null would swallow it.
        return __exception;
    }

    private static bool Prefix_PawnDrawPos(Pawn __instance, ref UnityEngine.Vector3 __result)
    {
        // TryCellPos returning true means __result is set and the getter is skipped.
        return !TryCellPos(__instance, ref __result);
    }

    private static bool Prefix_TrackerDrawPos(Pawn ___pawn, ref UnityEngine.Vector3 __result)
    {
        return !TryCellPos(___pawn, ref __result);
    }

    /// <summary>
    /// Order of checks: outside the sim, vanilla is used. Inside a facing call, the result is the
    /// cell center. Under RandIsolation, vanilla is used. Otherwise the result is SimDrawPos,
    /// falling back to the cell center if that throws.
    /// </summary>
    private static bool TryCellPos(Pawn pawn, ref UnityEngine.Vector3 result)
    {
        if (pawn == null || !InSim)
        {
            return false;
        }
        if (faceDepth > 0)
        {
            // Example: at cell (10,0,5), ToVector3Shifted gives (10.5,0,5.5), and Y is then
            // replaced by the def's altitude.
            result = pawn.Position.ToVector3Shifted().WithY(pawn.def.Altitude);
            return true;
        }
        // Inside a RandIsolation scope the vanilla draw position is used.
        if (RandIsolation.Isolating)
        {
            return false;
        }
        try
        {
            result = SimDrawPos(pawn);
        }
        catch
        {
            result = pawn.Position.ToVector3Shifted().WithY(pawn.def.Altitude);  // cell-position fallback
        }
        return true;
    }

    /// <summary>Pawn_DrawTracker.DrawPos with the deltaTime jitter removed (the cell part
    /// of the vanilla result; the moving_tweener lerp is already cell math).</summary>
    public static UnityEngine.Vector3 SimDrawPos(Pawn pawn)
    {
        Pawn_DrawTracker dr = pawn.Drawer;
        if (!pawn.Spawned || dr == null)
        {
            // Unspawned pawns or pawns without a drawer use the held position's cell center.
            return pawn.PositionHeld.ToVector3Shifted().WithY(pawn.def.Altitude);
        }
        UnityEngine.Vector3 p;
        if (ProgressionMP.Compat.PerspectiveShiftCompat.TryPhysicsPosition(pawn, out var physics))
        {
            p = physics;
        }
        else
        {
            float y = 0f;
            var stage = pawn.ageTracker?.CurLifeStage;
            // The sitting offset applies only to a standing, non-moving pawn on a sittable
            // edifice, and it is added to z.
            if (stage?.sittingOffset != null && pawn.pather is { MovingNow: false }
                && RimWorld.PawnUtility.GetPosture(pawn) == RimWorld.PawnPosture.Standing)
            {
                var edifice = pawn.Position.GetEdifice(pawn.Map);
                if (edifice?.def.building is { isSittable: true })
                {
                    y = stage.sittingOffset.Value;
                }
            }
            float t = pawn.pather?.MovePercentage ?? 0f;
            if (pawn.Crawling)
            {
                // The move is eased within each third of the step. Example: t=0.5 gives remainder
                // 0.1667, scaled to 0.5, cubed to 0.125, and back to 0.0417, so t becomes
                // 0.3333+0.0417=0.375.
                t = t - t % (1f / 3f) + UnityEngine.Mathf.Pow(t % (1f / 3f) * 3f, 3f) * (1f / 3f);
            }
            // Linear blend from Position to nextCell. Example: t=0.25 from x 10.5 to 11.5 gives
            // 10.75. With no pather, t is 0 and the result is Position.
            p = (pawn.pather?.nextCell ?? pawn.Position).ToVector3Shifted() * t
                + pawn.Position.ToVector3Shifted() * (1f - t)
                + new UnityEngine.Vector3(0f, 0f, y);
        }
        p += dr.OffsetForcedByJob() + dr.FlyingOffset();
        // Job and flying offsets are added to the ground point; Y is rebuilt from altitude plus
        // flight and seeded offsets.
        return p.WithY(pawn.def.Altitude + dr.FlightYOffset() + dr.SeededYOffset);
    }
}
