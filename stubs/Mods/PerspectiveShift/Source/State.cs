// Stand-in of Perspective Shift for this mod: the mod's static state, with the one avatar the local player
// controls, its options and the per-frame, per-tick and GUI entry points.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;

namespace PerspectiveShift
{
    public enum ControlMode
    {
        Standard,
        DeathOrKidnapOnly
    }

    public enum AutoNeed
    {
        Food,
        Rest,
        Joy
    }

    public enum InteractionChoice
    {
        None,
        Accept,
        Decline
    }

    public static class State
    {
        public static Avatar Avatar;
        public static Pawn lastAvatarPawn;
        public static Vector3? CameraLockPosition;
        public static bool DrawingTopRightGizmos;
        public static bool skipDialog;
        public static InteractionChoice forcedInteraction;
        public static ControlMode CurrentMode;
        public static bool fulfillNeeds;
        public static bool returnAfterFulfillment = true;
        public static HashSet<AutoNeed> disabledAutoNeeds = new HashSet<AutoNeed>();
        public static Dictionary<AutoNeed, float> autoNeedThresholds = new Dictionary<AutoNeed, float>();

        // A window that pauses the game freezes the avatar's controls.
        public static bool ControlsFrozen
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Find.WindowStack.WindowsForcePause;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetAvatar(Pawn pawn)
        {
            if (Avatar != null) CleanupPawnState(Avatar.pawn);
            Avatar = new Avatar(pawn);
            lastAvatarPawn = pawn;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClearAvatar()
        {
            if (Avatar == null) return;
            CleanupPawnState(Avatar.pawn);
            lastAvatarPawn = Avatar.pawn;
            Avatar = null;
        }

        // The pawn stops the movement its player gave it.
        public static void CleanupPawnState(Pawn pawn) => pawn?.pather?.StopDead();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Update()
        {
            if (Avatar == null) return;
            Avatar.UpdateInput();
            Avatar.UpdatePhysics();
            Avatar.RenderPawn();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick() => Avatar?.Tick();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnGUI() => Avatar?.OnGUI();

        // The player loses the avatar; in DeathOrKidnapOnly mode only death or kidnapping takes it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RevokeControl(Pawn pawn)
        {
            if (Avatar == null || Avatar.pawn != pawn) return;
            if (CurrentMode == ControlMode.DeathOrKidnapOnly && !pawn.Dead && !pawn.IsKidnapped()) return;
            ClearAvatar();
            Messages.Message((string)"PS_LostControl".Translate(), MessageTypeDefOf.NegativeEvent, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetAutoNeedEnabled(AutoNeed need, bool enabled)
        {
            if (enabled) disabledAutoNeeds.Remove(need);
            else disabledAutoNeeds.Add(need);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetAutoNeedThreshold(AutoNeed need, float threshold) => autoNeedThresholds[need] = threshold;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetAutoNeedThreshold(AutoNeed need) => autoNeedThresholds.TryGetValue(need, out float t) ? t : 0.3f;
    }
}
