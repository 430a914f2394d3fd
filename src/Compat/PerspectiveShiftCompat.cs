/*
 * Keeps one Slot per player, holding the mod's Avatar object, its pawn and the player's latest
 * replayed input, where the mod itself keeps a single static State.Avatar. CurrentAvatar swaps
 * that static around each piece of code that reads it: commands in BeginCommand, pawn ticks and
 * job-tracker calls in the scope prefixes, and the per-slot replay in EndTick. Each swap also
 * swaps the Fulfill needs statics. On each machine LocalFrameUpdate samples keys into a
 * PlayerInput and sends "ps.input" only on change. Click, fire and right-click prefixes send
 * commands, and the Exec handlers replay them under the issuer's avatar with a virtualized input
 * snapshot. In a session the mod's own Update, Tick and physics calls are suppressed, so only
 * EndTick advances avatars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ProgressionMP.Net;
using ProgressionMP.Sync;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace ProgressionMP.Compat;

// Perspective Shift reads raw Unity input and its statics to drive a single player-controlled
// pawn. Per player, its input, physics and aim are replayed from that player's commands, its
// command paths run under that player's avatar and view, clicks, right-clicks and firing are
// applied under the issuer, its work-giver cache is pinned to its owner, and the pawn's job
// engine and tick run under its controller's avatar.
public sealed partial class PerspectiveShiftCompat : CompatModule
{
    /// <summary>
    /// Set in Init; the static Harmony prefixes reach the module's state through it.
    /// </summary>
    public static PerspectiveShiftCompat Instance;

    public override string Name => "Perspective Shift";
    public override string PackageId => "ferny.PerspectiveShift";

    // one player's avatar and its replayed per-frame state
    public sealed class Slot
    {
        public int playerId;
        /// <summary>
        /// An instance of the mod's Avatar type, built per player (through SetAvatar, or c_avatar
        /// on load).
        /// </summary>
        public object avatar;
        public Pawn pawn;
        /// <summary>
        /// The input last received through "ps.input"; aim -1 means none.
        /// </summary>
        public PlayerInput input;
        public NeedPrefs needs;  // per-player Fulfill needs options
        public string name;      // the player's name, still known after the player has left
    }

    /// <summary>
    /// x and z are -1, 0 or 1 from the movement keys; aim is in 5-degree steps from 0 to 355, or -1
    /// for none.
    /// </summary>
    public struct PlayerInput
    {
        public sbyte x, z;
        public bool sprint, walk, mouse0;
        public short aim;
        /// <summary>
        /// Field-by-field comparison that lets SampleAndSendInput skip unchanged input.
        /// </summary>
        public bool Same(PlayerInput o) =>
            x == o.x && z == o.z && sprint == o.sprint && walk == o.walk && mouse0 == o.mouse0 && aim == o.aim;
    }

    /// <summary>
    /// Sorted by player id, so EndTick and other loops visit slots in the same order on every
    /// machine.
    /// </summary>
    private readonly SortedDictionary<int, Slot> slots = new();
    /// <summary>
    /// Reverse lookups kept in step with slots by SetSlot.
    /// </summary>
    private readonly Dictionary<Pawn, Slot> slotByPawn = new();
    private readonly Dictionary<object, Slot> slotByAvatar = new();

    // Types, fields and methods.
    private Type stateType, avatarType;
    private FieldInfo stateAvatarField;
    private PropertyInfo stateAvatarProp;
    private FieldInfo f_pawn, f_moveInput, f_isSprinting, f_isWalking, f_aimAngle, f_physicsPosition;
    private FieldInfo f_leanSmoothed, f_leanVelocity;
    private MethodInfo m_avatarTick, m_updatePhysics, m_renderPawn;
    private MethodInfo m_handleLeftClick, m_handleFiring;
    private MethodInfo m_setAvatar, m_clearAvatar, m_cleanupPawnState;
    private FieldInfo f_lastAvatarPawn;
    private static bool runningOriginal;       // set while the mod's own SetAvatar/ClearAvatar run
    private static bool runningTickPhysics;    // set while the tick runs an avatar's physics
    private static FieldInfo f_isActiveCacheFrame;

    // Avatar tick state.
    private ConstructorInfo c_avatar;
    private PropertyInfo p_controlsFrozen;
    private FieldInfo f_cameraLock, f_grabRange;
    private MethodInfo m_inInteractionRange, m_isMouseOverUI, m_isMouseOverColonistBar;

    // Settings and key bindings.
    private object psSettings;
    private FieldInfo f_sprintMode, f_sneakMode, f_enableSprinting, f_enableSneaking;
    private KeyBindingDef kForward, kBack, kLeft, kRight, kSprint, kWalk;
    private PlayerInput lastSent;
    private float lastSendTime;
    private bool sprintToggle, sneakToggle, sprintHeld, sneakHeld;
    private float firePendingUntil;

    // Aim/input state.
    private bool clickHeld;
    /// <summary>
    /// Set while ExecClick replays, so Prefix_TakeOrderedJob does not record the click's own jobs.
    /// </summary>
    private static bool inClickReplay;

    // The map Game.CurrentMap reports while an avatar's work runs.
    public static Map forcedCurrentMap;

    /// <summary>
    /// Only these Pawn_JobTracker methods are run under the pawn's controller's avatar.
    /// </summary>
    private static readonly HashSet<string> JobScopeMethods = new()
    {
        "TryFindAndStartJob", "CheckForJobOverride", "EndCurrentJob", "StartJob",
        "DetermineNextJob", "TryTakeOrderedJob", "EndCurrentOrQueuedJob", "JobTrackerTickInterval"
    };
    /// <summary>
    /// Direct access to Pawn_WorkSettings' cache flag; null if the field was not found.
    /// </summary>
    private static AccessTools.FieldRef<Pawn_WorkSettings, bool> fr_workGiversDirty;

    private static FieldInfo f_drawingTopRight;

    /// <summary>
    /// Reset on world load, so the first tick afterwards invalidates every avatar's work-giver
    /// cache.
    /// </summary>
    private bool workGiversRebuilt;
    /// <summary>
    /// Actions RunLocal deferred out of deterministic code; FrameUpdate runs them.
    /// </summary>
    private readonly List<Action> localActions = new();
    /// <summary>
    /// Keeps the character chooser from opening on its own more than once per session.
    /// </summary>
    private bool promptedThisSession;

    // Storage menu, interactions, Fulfill needs and fishing.
    private Type storeMenuType, slotCompType, storeSettingsType, choiceType, fishDialogType, fishDriverType;
    private ConstructorInfo c_storeMenu;
    private FieldInfo f_storeStorage, f_storeCursor, f_storeSlotComp;
    private FieldInfo f_idToSlot, f_gapSlots;
    private FieldInfo f_settingsStorage;
    private MethodInfo m_storeHandleClick, m_reconcile, m_buildSlots;
    private static FieldInfo f_lastInteractionByTarget, f_skipDialog, f_forcedInteraction, f_currentMode;
    private ConstructorInfo c_choice;
    private FieldInfo f_choiceInitiator, f_choiceRecipient, f_choiceIntDef;
    private MethodInfo m_setAutoNeedEnabled, m_setAutoNeedThreshold;
    private Type autoNeedType;
    private FieldInfo f_fishPawn, f_fishCell, f_fishResolved, f_fishWon, f_fishResultTimer;
    private MethodInfo m_fishStopReel, m_resolveCatch;
    private FieldInfo f_modSettingsField;

    // Storage menus.
    private static Window storeHeadless;
    private static bool storeHeadlessClosed;
    /// <summary>
    /// Need id to the local threshold not yet confirmed, and to the value last sent.
    /// </summary>
    private readonly Dictionary<int, float> pendingThreshold = new();
    private readonly Dictionary<int, float> sentThreshold = new();
    /// <summary>
    /// Pawn thingIDNumber to the player whose minigame is running on it.
    /// </summary>
    private readonly Dictionary<int, int> activeFishing = new();
    private float lastNeedSend;

    /// <summary>
    /// Op bytes of "ps.store".
    /// </summary>
    private const byte StoreClick = 1, StoreAction = 2, StoreClose = 3;
    private const byte NeedEnabled = 0, NeedThreshold = 1;
    /// <summary>
    /// Outcome bytes of "ps.fish".
    /// </summary>
    private const byte FishLost = 0, FishWon = 1, FishAbandoned = 2;

    // Fulfill needs preferences are kept per player and copied into the mod's statics while
    // that player's avatar is in scope.
    private static FieldInfo f_fulfillNeeds, f_returnAfter, f_disabledNeeds, f_needThresholds;
    private static Type needDialogType;
    public sealed class NeedPrefs
    {
        public bool fulfill;
        public bool returnAfter = true;
        public object disabled;
        public object thresholds;
    }
    /// <summary>
    /// The slot whose options are in the mod's statics right now.
    /// </summary>
    private Slot prefsSlot;
    /// <summary>
    /// The options the game was loaded with, used for players with no saved set.
    /// </summary>
    private NeedPrefs savedGlobal;
    /// <summary>
    /// Third op of "ps.needs", after NeedEnabled (0) and NeedThreshold (1).
    /// </summary>
    private const byte NeedReturn = 2;

    /// <summary>
    /// Finds the mod's members, throws if the required ones are absent, registers the core
    /// commands, applies the patches, then runs the feature inits.
    /// </summary>
    public override void Init()
    {
        Instance = this;

        stateType   = AccessTools.TypeByName("PerspectiveShift.State") ?? throw new Exception("PerspectiveShift.State not found");
        avatarType  = AccessTools.TypeByName("PerspectiveShift.Avatar") ?? throw new Exception("PerspectiveShift.Avatar not found");
        // State.Avatar may be a field or a property; CurrentAvatar uses whichever was found.
        stateAvatarField = AccessTools.Field(stateType, "Avatar");
        if (stateAvatarField == null)
            stateAvatarProp = AccessTools.Property(stateType, "Avatar");
        f_pawn            = AccessTools.Field(avatarType, "pawn");
        f_moveInput       = AccessTools.Field(avatarType, "moveInput");
        f_isSprinting     = AccessTools.Field(avatarType, "isSprinting");
        f_isWalking       = AccessTools.Field(avatarType, "isWalking");
        f_aimAngle        = AccessTools.Field(avatarType, "aimAngle");
        f_physicsPosition = AccessTools.Field(avatarType, "physicsPosition");
        f_leanSmoothed    = AccessTools.Field(avatarType, "LeanSmoothed");
        f_leanVelocity    = AccessTools.Field(avatarType, "_leanVelocity");
        m_avatarTick      = AccessTools.Method(avatarType, "Tick", Type.EmptyTypes);
        // Found by name whatever its signature; EndTick passes true when it takes a parameter.
        m_updatePhysics   = AccessTools.GetDeclaredMethods(avatarType).FirstOrDefault(m => m.Name == "UpdatePhysics");
        m_renderPawn      = AccessTools.Method(avatarType, "RenderPawn");
        m_handleLeftClick = AccessTools.Method(avatarType, "HandleLeftClick");
        m_handleFiring    = AccessTools.Method(avatarType, "HandleFiring");
        c_avatar          = AccessTools.Constructor(avatarType, new[] { typeof(Pawn) });
        p_controlsFrozen  = AccessTools.Property(stateType, "ControlsFrozen");
        m_setAvatar       = AccessTools.Method(stateType, "SetAvatar");
        m_clearAvatar     = AccessTools.Method(stateType, "ClearAvatar");
        m_cleanupPawnState = AccessTools.Method(stateType, "CleanupPawnState");
        f_lastAvatarPawn  = AccessTools.Field(stateType, "lastAvatarPawn");
        f_cameraLock      = AccessTools.Field(stateType, "CameraLockPosition");
        Type settingsType = AccessTools.TypeByName("PerspectiveShift.PerspectiveShiftMod");
        // Captured once here; PsSettingsObj re-reads the live field later.
        psSettings = settingsType == null ? null : AccessTools.Field(settingsType, "settings")?.GetValue(null);
        if (psSettings != null)
        {
            Type st = psSettings.GetType();
            f_sprintMode      = AccessTools.Field(st, "sprintMode");
            f_sneakMode       = AccessTools.Field(st, "sneakMode");
            f_enableSprinting = AccessTools.Field(st, "enableSprinting");
            f_enableSneaking  = AccessTools.Field(st, "enableSneaking");
            f_grabRange       = AccessTools.Field(st, "grabRange");
        }
        kForward = DefDatabase<KeyBindingDef>.GetNamedSilentFail("PS_MoveForward");
        kBack    = DefDatabase<KeyBindingDef>.GetNamedSilentFail("PS_MoveBack");
        kLeft    = DefDatabase<KeyBindingDef>.GetNamedSilentFail("PS_MoveLeft");
        kRight   = DefDatabase<KeyBindingDef>.GetNamedSilentFail("PS_MoveRight");
        kSprint  = DefDatabase<KeyBindingDef>.GetNamedSilentFail("PS_Sprint");
        kWalk    = DefDatabase<KeyBindingDef>.GetNamedSilentFail("PS_Walk");
        // Without these an avatar can be neither built nor swapped, so Init throws.
        if (f_pawn == null || m_updatePhysics == null || c_avatar == null || m_setAvatar == null ||
            (stateAvatarField == null && stateAvatarProp == null))
            throw new Exception("This Perspective Shift version is not supported (missing Avatar members).");

        CommandHandlers.Register("ps.take", ExecTake);
        // "ps.release" also forgets the saved pawn mapping; "ps.drop" keeps it.
        CommandHandlers.Register("ps.release", (c, r) => ReleaseFor(c.playerId, false));
        CommandHandlers.Register("ps.drop", (c, r) => ReleaseFor(c.playerId, true));
        CommandHandlers.Register("ps.input", ExecInput);
        CommandHandlers.Register("ps.click", ExecClick);
        CommandHandlers.Register("ps.fire", ExecFire);
        CommandHandlers.Register("ps.rclick", ExecRightClick);

        m_inInteractionRange   = AccessTools.Method(avatarType, "IsWithinInteractionRange");
        m_isMouseOverUI        = AccessTools.Method(avatarType, "IsMouseOverUI");
        m_isMouseOverColonistBar = AccessTools.Method(avatarType, "IsMouseOverColonistBar");
        Harmony h = PMPMod.Harmony;
        // Every prefix here goes in at Priority.First, and a failed patch is logged without
        // stopping Init.
        void Patch(MethodBase target, string prefix)
        {
            if (target == null) { PMPLog.Warning("Perspective Shift: patch target for " + prefix + " not found."); return; }
            try { h.Patch(target, prefix: new HarmonyMethod(typeof(PerspectiveShiftCompat), prefix) { priority = Priority.First }); }
            catch (Exception e) { PMPLog.Error($"Perspective Shift: {prefix} failed to patch {target.Name}: {e.Message}"); }
        }
        Patch(m_setAvatar, nameof(Prefix_SetAvatar));
        Patch(m_clearAvatar, nameof(Prefix_ClearAvatar));
        Patch(AccessTools.Method(stateType, "Update"), nameof(Prefix_StateUpdate));
        Patch(AccessTools.Method(stateType, "Tick"), nameof(Prefix_StateTick));
        Patch(m_updatePhysics, nameof(Prefix_UpdatePhysics));
        Patch(AccessTools.PropertyGetter(stateType, "ControlsFrozen"), nameof(Prefix_ControlsFrozen));
        Patch(AccessTools.Method(avatarType, "UpdateInput"), nameof(Prefix_UpdateInput));
        Patch(AccessTools.Method(avatarType, "GameSecondsThisFrame"), nameof(Prefix_GameSeconds));
        Patch(AccessTools.Method(avatarType, "RotateTowardsMouse"), nameof(Prefix_RotateTowardsMouse));
        Patch(m_handleLeftClick, nameof(Prefix_HandleLeftClick));
        Patch(m_handleFiring, nameof(Prefix_HandleFiring));
        Patch(AccessTools.Method(avatarType, "HandleSelectorClick"), nameof(Prefix_HandleSelectorClick));

        // keep the avatar's drawn position in step with where the player physics puts it
        MethodInfo preDraw = AccessTools.Method(typeof(PawnTweener), nameof(PawnTweener.PreDrawPosCalculation));
        // Both the tweener method and the physics position field are needed for the draw-position
        // prefix.
        if (preDraw != null && f_physicsPosition != null)
            h.Patch(preDraw, prefix: new HarmonyMethod(typeof(PerspectiveShiftCompat), nameof(Prefix_PreDrawPos)) { priority = Priority.First });
        else
            PMPLog.Warning("Perspective Shift: avatar draw position not patched. Avatars may jitter while standing still.");

        // a controlled pawn ticks under its player's avatar
        HarmonyMethod scopePrefix = new(typeof(PerspectiveShiftCompat), nameof(Prefix_PawnTick)) { priority = Priority.First };
        HarmonyMethod finalizer = new(typeof(PerspectiveShiftCompat), nameof(Finalizer_PawnTick));
        // Tick and TickInterval share the scope prefix and the finalizer that restores it.
        foreach (MethodBase tick in new[]
            { AccessTools.DeclaredMethod(typeof(Pawn), "Tick"), AccessTools.DeclaredMethod(typeof(Pawn), "TickInterval") })
            if (tick != null) h.Patch(tick, prefix: scopePrefix, finalizer: finalizer);

        // a controlled pawn's job engine runs under the controlling player's avatar
        HarmonyMethod jobScopePrefix = new(typeof(PerspectiveShiftCompat), nameof(Prefix_JobScope)) { priority = Priority.First };
        foreach (MethodInfo jt in AccessTools.GetDeclaredMethods(typeof(Pawn_JobTracker)))
        {
            // Only methods named in JobScopeMethods that have a body.
            if (!JobScopeMethods.Contains(jt.Name) || jt.IsAbstract || jt.GetMethodBody() == null) continue;
            // The shared finalizer puts back whatever avatar the prefix saved.
            try { h.Patch(jt, prefix: jobScopePrefix, finalizer: finalizer); }
            catch (Exception e) { PMPLog.Warning($"Perspective Shift: could not scope Pawn_JobTracker.{jt.Name}: {e.Message}"); }
        }
        MethodInfo priorityGetter = AccessTools.DeclaredMethod(typeof(Pawn_WorkSettings), nameof(Pawn_WorkSettings.GetPriority));
        // GetPriority runs under the controlling avatar, like the job methods.
        if (priorityGetter != null)
            h.Patch(priorityGetter, prefix: new HarmonyMethod(typeof(PerspectiveShiftCompat), nameof(Prefix_WorkScope)) { priority = Priority.First }, finalizer: finalizer);
        MethodInfo cacheWorkGivers = AccessTools.DeclaredMethod(typeof(Pawn_WorkSettings), "CacheWorkGiversInOrder");
        if (cacheWorkGivers != null)
            h.Patch(cacheWorkGivers,
                prefix: new HarmonyMethod(typeof(PerspectiveShiftCompat), nameof(Prefix_WorkGiverCache)) { priority = Priority.First }, finalizer: finalizer);
        else
            PMPLog.Warning("Perspective Shift: Pawn_WorkSettings.CacheWorkGiversInOrder not found. Avatar work clicks may desync.");
        // FieldRefAccess throws when the field does not exist; the flag then stays null and
        // InvalidateWorkGivers does nothing.
        try { fr_workGiversDirty = AccessTools.FieldRefAccess<Pawn_WorkSettings, bool>("workGiversDirty"); }
        catch (Exception e) { PMPLog.Warning($"Perspective Shift: work giver cache flag not found ({e.Message}). Avatar work clicks may desync."); }

        // the avatar's HUD gizmos are read with State.DrawingTopRightGizmos set
        f_drawingTopRight = AccessTools.Field(stateType, "DrawingTopRightGizmos");
        if (f_drawingTopRight == null)
            PMPLog.Warning("Perspective Shift: State.DrawingTopRightGizmos not found. HUD gizmo clicks (draft, fulfil needs...) will not replay.");

        // a controlled pawn takes no work, joy, meditation or area jobs on its own
        f_allowAvatarJobs = AccessTools.Field(AccessTools.TypeByName("PerspectiveShift.JobGivers_DisableForAvatar_Patch"), "allowAvatarJobs");
        MethodInfo tryIssue = AccessTools.DeclaredMethod(typeof(JobGiver_Work), nameof(JobGiver_Work.TryIssueJobPackage));
        if (tryIssue != null)
            h.Patch(tryIssue, prefix: new HarmonyMethod(typeof(PerspectiveShiftCompat), nameof(Prefix_NoAutonomousWork)) { priority = Priority.First });
        else
            PMPLog.Warning("Perspective Shift: JobGiver_Work.TryIssueJobPackage not found. Avatars may take work on their own.");
        // The prefix on these job givers returns no job for a controlled pawn in deterministic
        // code.
        foreach (Type use in new[] { typeof(JobGiver_GetJoy), typeof(JobGiver_Meditate), typeof(JobGiver_SeekAllowedArea), typeof(JobGiver_SeekSafeTemperature) })
        {
            MethodInfo give = AccessTools.DeclaredMethod(use, "TryGiveJob");
            if (give != null)
                h.Patch(give, prefix: new HarmonyMethod(typeof(PerspectiveShiftCompat), nameof(Prefix_NoAutonomousJob)) { priority = Priority.First });
        }

        // overlay drawing runs in the UI sandbox
        UISandbox.Wrap(AccessTools.Method(stateType, "OnGUI"));
        UISandbox.Wrap(AccessTools.Method(avatarType, "OnGUI"));
        f_isActiveCacheFrame = AccessTools.Field(stateType, "_isActiveCacheFrame");
        MethodInfo isActiveGetter = AccessTools.PropertyGetter(stateType, "IsActive");
        // The IsActive prefix needs both the cache field and the getter.
        if (f_isActiveCacheFrame != null && isActiveGetter != null)
            Patch(isActiveGetter, nameof(Prefix_IsActive));

        // The number of avatar methods whose input reads were virtualized is logged.
        int virtualized = InputVirtualizer.VirtualizeType(avatarType);
        PMPLog.Message($"Perspective Shift: input virtualized in {virtualized} avatar methods.");
        // job failure reports name the avatar in scope and the reporting player's avatar
        JobFailTrace.ExtraContext = () =>
        {
            // The avatar in scope when a job failure is reported, next to the reporting player's
            // own.
            Pawn scoped = PawnOf(CurrentAvatar);
            Pawn focus = LocalSlot?.pawn;
            return "PS avatar in scope " + (scoped?.ThingID ?? "none")
                 + " (the avatar of the player writing this report: " + (focus?.ThingID ?? "none") + ")";
        };
        // a command's own issuer, for when the avatar in scope is someone else's
        JobFailTrace.CommandContext = pid =>
            slots.TryGetValue(pid, out Slot s) && s?.pawn != null ? "issuer's avatar " + s.pawn.ThingID : "issuer has no avatar";

        // InitInteractions registers the remaining commands and finds the need enum type the
        // need-prefs code relies on.
        InitInteractions();
        InitNeedPrefs(stateType);
        InitOrders();
        InitHud();
    }

    // The slot of the local player's avatar.
    private Slot LocalSlot => slots.TryGetValue(Session.LocalPlayerId, out var s) ? s : null;

    // The mod's ambient State.Avatar; setting it also swaps in that player's Fulfill needs options.
    private object CurrentAvatar
    {
        // The getter and setter both go through whichever member was found in Init.
        get => stateAvatarField != null ? stateAvatarField.GetValue(null) : stateAvatarProp.GetValue(null);
        set
        {
            if (stateAvatarField != null) stateAvatarField.SetValue(null, value);
            else stateAvatarProp.SetValue(null, value);
            // Every set also swaps the Fulfill needs statics; a null or slotless value leaves them
            // as they are.
            SwapNeedPrefs(value);
        }
    }

    // The slot of the current ambient avatar, for routing avatar commands.
    private Slot CurrentSlot
    {
        get
        {
            // Null when no avatar is in scope or the one in scope has no slot.
            var av = CurrentAvatar;
            return av != null && slotByAvatar.TryGetValue(av, out var s) ? s : null;
        }
    }

    private object LocalAvatar => LocalSlot?.avatar;

    /// <summary>
    /// Reads the avatar's pawn field; null for a null avatar.
    /// </summary>
    private Pawn PawnOf(object avatar) => avatar == null ? null : f_pawn.GetValue(avatar) as Pawn;

    /// <summary>
    /// Replaces a player's slot with one for the given avatar, or removes it when the avatar is
    /// null, keeping the reverse lookups and the need options in step.
    /// </summary>
    private void SetSlot(int playerId, object avatar)
    {
        bool wasPrefs = false;
        if (slots.TryGetValue(playerId, out var old))
        {
            // If the old slot held the active options, they are stored back into it and the active
            // marker moves to the new slot.
            if (ReferenceEquals(prefsSlot, old))
            {
                StoreNeedPrefs();
                prefsSlot = null;
                wasPrefs = true;
            }
            // On removal the options are saved under the slot's stored name, so a player who comes
            // back gets them from NeedPrefsFor.
            if (old.needs != null && avatar == null)
            {
                var comp = PMPGameComponent.Get();
                string name = old.name;
                if (comp != null && name != null) comp.psNeedPrefs[name] = Encode(old.needs);
            }
            if (old.pawn != null)
            {
                slotByPawn.Remove(old.pawn);
                // Both the old and the new pawn's caches are marked, since a cache is built under
                // the avatar owning its pawn.
                InvalidateWorkGivers(old.pawn);
            }
            if (old.avatar != null) slotByAvatar.Remove(old.avatar);
            slots.Remove(playerId);
        }
        if (avatar == null) return;
        // aim -1 means no aim until the first "ps.input" arrives.
        var s = new Slot { playerId = playerId, avatar = avatar, pawn = PawnOf(avatar), input = new PlayerInput { aim = -1 }, name = Session.PlayerName(playerId) };
        // A replaced slot keeps its options; a new one loads the saved or global set.
        s.needs = old?.needs ?? NeedPrefsFor(playerId);
        if (wasPrefs) prefsSlot = s;
        slots[playerId] = s;
        if (s.pawn != null) { slotByPawn[s.pawn] = s; InvalidateWorkGivers(s.pawn); }
        slotByAvatar[avatar] = s;
    }

    // Marks a pawn's work-giver cache for rebuilding.
    private static void InvalidateWorkGivers(Pawn pawn)
    {
        // No-op without work settings or the cache flag accessor.
        var ws = pawn?.workSettings;
        if (ws == null || fr_workGiversDirty == null) return;
        try { fr_workGiversDirty(ws) = true; } catch { }
    }

    // The work-giver cache is built under its own pawn's avatar. Returns the scope to leave, or null.
    private static void Prefix_WorkGiverCache(Pawn_WorkSettings __instance, out object __state)
    {
        // The avatar to restore goes in __state for the shared finalizer.
        __state = EnterOwnAvatarScope(__instance.pawn);
    }

    /// <summary>
    /// Returns the avatar to restore: DBNull.Value stands for a previous null, and null means
    /// nothing changed.
    /// </summary>
    private static object EnterOwnAvatarScope(Pawn pawn)
    {
        var self = Instance;
        if (self == null || pawn == null || !Session.InSession) return null;
        object own = self.slotByPawn.TryGetValue(pawn, out var s) ? s.avatar : null;
        object amb = self.CurrentAvatar;
        // For example, a pawn with no slot while the avatar in scope still points at it: own is
        // null, so the scope is cleared while its cache builds; any other slotless pawn leaves the
        // scope alone.
        if (own == null)
        {
            // a pawn without a player only leaves the scope of an avatar that still points at it
            if (amb == null || self.PawnOf(amb) != pawn) return null;
        }
        if (ReferenceEquals(amb, own)) return null;
        self.CurrentAvatar = own;
        return amb ?? DBNull.Value;
    }

    // The avatar's HUD gizmos are read for its owner, with only its pawn selected.
    public override Action BeginGizmoList(ISelectable owner)
    {
        // Returns the action that restores the scope, or null when nothing was changed; the caller
        // must run it after reading the gizmos.
        if (!Lockstep.Active || f_drawingTopRight == null) return null;
        if (!(owner is Pawn pawn) || !slotByPawn.TryGetValue(pawn, out Slot slot)) return null;
        // While a command runs, the issuer; otherwise the local player.
        int player = Lockstep.ExecutingCommand ? Lockstep.ExecutingPlayer : Session.LocalPlayerId;
        // a command may only read its issuer's avatar's gizmos
        if (slot.playerId != player) return null;
        object prevAvatar = CurrentAvatar;
        object prevDrawing = f_drawingTopRight.GetValue(null);
        // The selection list is edited in place and refilled from the copy when the returned
        // action runs.
        List<object> sel = Find.Selector.selected;
        var prevSel = new List<object>(sel);
        CurrentAvatar = slot.avatar;
        f_drawingTopRight.SetValue(null, true);
        sel.Clear();
        sel.Add(pawn);
        // The returned action undoes the changes in reverse order: selection, drawing flag, then
        // avatar.
        return () =>
        {
            sel.Clear();
            sel.AddRange(prevSel);
            f_drawingTopRight.SetValue(null, prevDrawing);
            CurrentAvatar = prevAvatar;
        };
    }

    // The ambient avatar is cleared for the tick; the work-giver caches are rebuilt once after load.
    public override void BeginTick()
    {
        if (!Lockstep.Active) return;
        // No avatar left over from the local frame reaches tick code.
        CurrentAvatar = null;
        // Once per load, every avatar pawn's work-giver cache is marked for rebuilding.
        if (!workGiversRebuilt)
        {
            workGiversRebuilt = true;
            foreach (Pawn pawn in slotByPawn.Keys) InvalidateWorkGivers(pawn);
        }
    }

    // Each avatar's input, tick and physics run under its player's avatar and view.
    public override void EndTick()
    {
        if (!Lockstep.Active) return;
        // Ordered jobs no avatar holds any more are dropped before the replay.
        try { PruneOrderedJobs(); }
        catch (Exception e) { PMPLog.ErrorOnce($"Perspective Shift ordered jobs: {e.Message}", 23059); }

        try
        {
            // Iterates a copy, since code run under an avatar can release slots.
            foreach (Slot s in slots.Values.ToList())
            {
                Pawn pawn = s.pawn;
                if (pawn == null || pawn.Destroyed) continue;
                CurrentAvatar = s.avatar;
                // The replayed move, gait and aim are written into the avatar before its Tick.
                ApplyInput(s);
                // Disposed at the end of each iteration, so every slot sees only its own snapshot.
                using var _input = InputVirtualizer.Use(SnapshotFor(s));
                // The player's view is entered for the tick and left in finally with the same
                // token.
                int tok = ViewSwitch.Enter(s.playerId);
                try { m_avatarTick?.Invoke(s.avatar, null); }
                catch (Exception e) { PMPLog.ErrorOnce("Perspective Shift avatar tick: " + e.InnerException?.ToString(), 23057); }
                finally { ViewSwitch.Exit(tok); }

                // physics runs on the pawn's map with the camera lock lifted
                forcedCurrentMap = pawn.MapHeld;
                // The camera lock is lifted for physics and put back in finally.
                object savedCameraLock = f_cameraLock?.GetValue(null);
                if (savedCameraLock != null) f_cameraLock.SetValue(null, null);
                // Lets Prefix_UpdatePhysics allow this call.
                runningTickPhysics = true;
                try
                {
                    if (pawn.Spawned)
                    {
                        var up = m_updatePhysics.GetParameters();
                        // true is passed when UpdatePhysics takes a parameter.
                        m_updatePhysics.Invoke(s.avatar, up.Length == 0 ? null : new object[] { true });
                        m_renderPawn?.Invoke(s.avatar, null);
                    }
                }
                catch (Exception e) { PMPLog.ErrorOnce("Perspective Shift avatar physics: " + e.InnerException?.ToString(), 23058); }
                finally { runningTickPhysics = false; forcedCurrentMap = null; if (savedCameraLock != null) f_cameraLock.SetValue(null, savedCameraLock); }
            }
        }
        finally { CurrentAvatar = LocalAvatar; }
    }

    public override void AbortTick()
    {
        // An aborted tick leaves no forced map; in lockstep the local avatar goes back in scope.
        forcedCurrentMap = null;
        if (Lockstep.Active) CurrentAvatar = LocalAvatar;
    }

    public override void BeginCommand(SyncCommand cmd)
    {
        if (!Lockstep.Active) return;
        // The issuer's avatar, or none if the issuer has no slot.
        CurrentAvatar = slots.TryGetValue(cmd.playerId, out var s) ? s.avatar : null;
        // note each avatar order with the avatar's own state
        if (cmd.handler != null && cmd.handler.StartsWith("ps.") && cmd.handler != "ps.input")
            JobAudit.Note($"{cmd.handler} from {Session.PlayerName(cmd.playerId)}: avatar "
                          + (s?.pawn == null ? "none" : AvatarState(s.pawn)));
    }

    // One line about an avatar, for order failure diagnostics.
    public static string AvatarState(Pawn pawn)
    {
        // Builds one line of diagnostics: id, cell or "(not spawned)", current and queued jobs,
        // carried stack, and draft, downed, mental and non-mobile stance flags where they apply.
        if (pawn == null) return "none";
        var sb = new System.Text.StringBuilder(160);
        sb.Append(pawn.ThingID);
        sb.Append(pawn.Spawned ? $" @{pawn.Position}" : " (not spawned)");
        Job job = pawn.jobs?.curJob;
        sb.Append(" job=").Append(JobAudit.Describe(job));
        if (job != null && !job.def.playerInterruptible) sb.Append(" (not interruptible)");
        if (pawn.jobs?.jobQueue?.Count > 0)
            sb.Append(" queue=").Append(string.Join(",", pawn.jobs.jobQueue.Select(q => JobAudit.Describe(q.job))));
        if (pawn.carryTracker?.CarriedThing is Thing carry)
            sb.Append(" carry=").Append(carry.ThingID).Append('x').Append(carry.stackCount);
        if (pawn.Drafted) sb.Append(" drafted");
        if (pawn.Downed) sb.Append(" downed");
        if (pawn.InMentalState) sb.Append(" mental=").Append(pawn.MentalStateDef?.defName);
        if (pawn.stances?.curStance is Stance st && !(st is Stance_Mobile))
            sb.Append(" stance=").Append(st.GetType().Name);
        return sb.ToString();
    }

    public override void EndCommand(SyncCommand cmd)
    {
        forcedCurrentMap = null;
        // Inside a tick the scope is left to the tick code, which restores it itself.
        if (Lockstep.Active && !Lockstep.InTick) CurrentAvatar = LocalAvatar;
    }

    public override IEnumerable<ISelectable> ExtraGizmoOwners()
    {
        // The local avatar's pawn joins the gizmo owners even when it is not selected.
        Pawn p = LocalSlot?.pawn;
        if (p != null) yield return p;
    }

    // GUI API for the client-side character prompt
    public static bool Available =>
        Instance != null && ModCompat.Active.Contains(Instance);

    public Pawn LocalPawn => LocalSlot?.pawn;

    /// <summary>
    /// The pawn the local player watches as a spectator, or null. Nothing sets one yet, so it is
    /// null and readers fall back to the local player's own view.
    /// </summary>
    public static Pawn Spectated;

    public Pawn PawnOfPlayer(int playerId) => slots.TryGetValue(playerId, out var s) ? s.pawn : null;

    /// <summary>
    /// -1 for a null pawn or a pawn with no controller.
    /// </summary>
    public int ControllerId(Pawn pawn) => pawn != null && slotByPawn.TryGetValue(pawn, out var s) ? s.playerId : -1;

    public string ControllerName(Pawn pawn) =>
        slotByPawn.TryGetValue(pawn, out var s) ? Session.PlayerName(s.playerId) : null;

    // Pawns an avatar could possess: free, humanlike, on a spawned map.
    public static IEnumerable<Pawn> Candidates()
    {
        // Pawns other players control are included; TakeFor refuses them.
        foreach (Map map in Find.Maps)
            foreach (Pawn p in map.mapPawns.FreeColonistsSpawned)
                if (!p.Dead && !p.Downed && p.RaceProps.Humanlike)
                    yield return p;
    }

    public void RequestTake(Pawn pawn)
    {
        if (pawn == null) return;
        Session.SendCommand("ps.take", SyncSerializer.WriteArgs(pawn));
    }

    public void RequestRelease() => Session.SendCommand("ps.release");

    // ---------------- lifecycle ----------------

    private void MaybePrompt()
    {
        // Opens the chooser at most once per session, only for a player without an avatar while a
        // candidate exists.
        if (promptedThisSession || !Lockstep.Active) return;
        if (LocalSlot != null) return;
        if (!Candidates().Any()) return;
        promptedThisSession = true;
        ProgressionMP.UI.Dialog_ChooseCharacter.Open();
    }

    /// <summary>
    /// Null with no avatars; otherwise player=pawn pairs in id order.
    /// </summary>
    public override string StatusLine =>
        slots.Count == 0 ? null :
        "Avatars: " + string.Join(", ", slots.Values.Select(s => Session.PlayerName(s.playerId) + "=" + (s.pawn?.LabelShort ?? "?")));

    public override void BeforeSessionSave()
    {
        // Only the host writes avatar state into the save.
        if (!Session.IsHost) return;
        SaveSharedSettings();
        // A retained last-avatar pawn that is discarded or not spawned anywhere is cleared before
        // saving.
        if (f_lastAvatarPawn?.GetValue(null) is Pawn retained &&
            (retained.Discarded || !retained.SpawnedOrAnyParentSpawned))
            f_lastAvatarPawn.SetValue(null, null);
        var comp = PMPGameComponent.Get();
        if (comp == null) return;
        object avatar = CurrentAvatar;
        Pawn host = PawnOf(avatar);
        // The host's current avatar is added only when no entry under its name exists yet.
        if (host != null && !comp.psAvatars.ContainsKey(Session.LocalName))
            comp.psAvatars[Session.LocalName] = host.thingIDNumber;
    }

    public override void BeforeLoad()
    {
        // Slots and scope are cleared before the load begins.
        slots.Clear();
        slotByPawn.Clear();
        slotByAvatar.Clear();
        prefsSlot = null;
        CurrentAvatar = null;
        ResetInteractionState();
    }

    public override void AfterWorldLoaded()
    {
        slots.Clear();
        slotByPawn.Clear();
        slotByAvatar.Clear();
        // Taken before slots are built, so NeedPrefsFor has a fallback for players with no saved
        // set.
        CaptureGlobalNeedPrefs();
        PMPGameComponent comp = PMPGameComponent.Get();
        // Saved name-to-pawn mappings are rebuilt in ascending player id order; a pawn already
        // claimed by a lower id, or one that is dead or not found, is skipped.
        if (comp != null)
            foreach (PlayerInfo info in Session.Players.OrderBy(p => p.id))
                if (comp.psAvatars.TryGetValue(info.name, out int tid))
                    if (ThingLookup.Find(tid) is Pawn pawn && !pawn.Dead && !slotByPawn.ContainsKey(pawn))
                        SetSlot(info.id, c_avatar.Invoke(new object[] { pawn }));
        CurrentAvatar = LocalAvatar;
        // The next tick invalidates every avatar's work-giver cache.
        workGiversRebuilt = false;
        // Reset so the first input sample after loading is sent.
        lastSent = new PlayerInput { aim = -1 };
        clickHeld = false;
        ResetInteractionState();
        // Last, after the slots and interaction state are back.
        LoadSharedSettings();
    }

    public override void OnSessionEnded()
    {
        promptedThisSession = false;
        ResetInteractionState();
        RestoreLocalSettings();
        // single player Perspective Shift state takes back over; the local player's id is already
        // gone, but outside a tick the avatar in scope is the local one
        var avatar = CurrentAvatar;
        // The active options are stored back into their slot before the slots go.
        StoreNeedPrefs();
        prefsSlot = null;
        // Caches are marked before the mapping is cleared, so they rebuild without avatar scopes.
        foreach (Pawn pawn in slotByPawn.Keys) InvalidateWorkGivers(pawn);
        slots.Clear();
        slotByPawn.Clear();
        slotByAvatar.Clear();
        // The saved avatar goes back into State.Avatar; with no slots left, SwapNeedPrefs changes
        // nothing.
        CurrentAvatar = avatar;
    }

    public override void OnPlayerLeft(int playerId)
    {
        // The host sends "ps.drop" on the leaving player's behalf, which keeps the saved mapping.
        if (slots.ContainsKey(playerId)) Session.HostSendSystemCommand(playerId, "ps.drop");
    }

    private void ExecTake(SyncCommand cmd, ByteReader r)
    {
        if (SyncSerializer.Read(r) is Pawn pawn) TakeFor(cmd.playerId, pawn);
    }

    private void TakeFor(int playerId, Pawn pawn)
    {
        if (pawn == null || pawn.Dead) return;
        // A pawn another player controls is refused, and only the issuer is told. Taking one's own
        // pawn again changes nothing.
        if (slotByPawn.TryGetValue(pawn, out var owner))
        {
            if (owner.playerId != playerId && playerId == Session.LocalPlayerId)
                Messages.Message(pawn.LabelShort + " is already controlled by " + Session.PlayerName(owner.playerId) + ".",
                    MessageTypeDefOf.RejectInput, false);
            return;
        }
        // The player's current avatar (or none) is put in scope so the mod's SetAvatar replaces
        // that player's avatar; the new avatar is then read back from State.Avatar.
        CurrentAvatar = slots.TryGetValue(playerId, out var cur) ? cur.avatar : null;
        // The two-argument SetAvatar gets true only on the issuer's own machine.
        object[] args = m_setAvatar.GetParameters().Length == 2
            ? new object[] { pawn, playerId == Session.LocalPlayerId }
            : new object[] { pawn };
        // Lets Prefix_SetAvatar pass this call through.
        runningOriginal = true;
        try { m_setAvatar.Invoke(null, args); }
        finally { runningOriginal = false; }
        SetSlot(playerId, CurrentAvatar);
        var comp = PMPGameComponent.Get();
        // The mapping is kept by player name in the game component, for AfterWorldLoaded.
        if (comp != null) comp.psAvatars[Session.PlayerName(playerId)] = pawn.thingIDNumber;
        // The local input state is reset so the next sample is sent.
        if (playerId == Session.LocalPlayerId) { lastSent = new PlayerInput { aim = -1 }; clickHeld = false; }
    }

    // keepMapping: host kept a disconnected player's avatar; restore host control but keep the pick
    private void ReleaseFor(int playerId, bool keepMapping)
    {
        if (!slots.TryGetValue(playerId, out var s)) return;
        // The player's avatar is in scope while the mod's cleanup runs.
        CurrentAvatar = s.avatar;
        runningOriginal = true;
        try
        {
            // ClearAvatar runs only on the releasing player's machine; elsewhere only the pawn's
            // state is cleaned up.
            if (playerId == Session.LocalPlayerId) m_clearAvatar?.Invoke(null, null);
            else if (s.pawn != null) m_cleanupPawnState?.Invoke(null, new object[] { s.pawn });
        }
        finally { runningOriginal = false; }
        // Dropped before the slot goes, since DropHeld falls back to the slot pawn and the held
        // item is keyed by the slot's name.
        DropHeld(playerId, s.pawn);
        SetSlot(playerId, null);
        if (!keepMapping) PMPGameComponent.Get()?.psAvatars.Remove(Session.PlayerName(playerId));
    }

    private void ExecInput(SyncCommand cmd, ByteReader r)
    {
        // Read in the order SampleAndSendInput writes; the byte 255 becomes -1 again.
        PlayerInput input = new PlayerInput
        {
            x = (sbyte)r.ReadByte(), z = (sbyte)r.ReadByte(),
            sprint = r.ReadBool(), walk = r.ReadBool(),
            mouse0 = r.ReadBool(), aim = r.ReadShort()
        };
        // Input from a player with no slot is ignored.
        if (slots.TryGetValue(cmd.playerId, out var s)) s.input = input;
    }

    // A click replays HandleLeftClick under the issuer's avatar, with float menus made for its pawn.
    private void ExecClick(SyncCommand cmd, ByteReader r)
    {
        // mouse0 is set so the click counts as held in the tick's snapshot. A missing slot makes
        // Replay return early.
        if (slots.TryGetValue(cmd.playerId, out var owner)) owner.input.mouse0 = true;
        // Float menus are built for the issuer's pawn; the previous value comes back in finally.
        Pawn saved = FloatMenuMakerMap.makingFor;
        FloatMenuMakerMap.makingFor = owner?.pawn;
        inClickReplay = true;
        try { Replay(cmd, r, m_handleLeftClick); }
        finally { FloatMenuMakerMap.makingFor = saved; inClickReplay = false; }
    }

    private void ExecFire(SyncCommand cmd, ByteReader r)
    {
        // The issuer's own fire arriving ends its 0.5 s send block, so the next fire can go out at
        // once.
        if (cmd.playerId == Session.LocalPlayerId) firePendingUntil = 0f;
        Replay(cmd, r, m_handleFiring);
    }

    private void Replay(SyncCommand cmd, ByteReader r, MethodInfo method)
    {
        // The snapshot is read first, so the payload is consumed even when the replay is skipped.
        InputSnapshot snap = InputSnapshot.Read(r);
        if (method == null || !slots.TryGetValue(cmd.playerId, out var s) || s.pawn == null || !s.pawn.Spawned) return;
        CurrentAvatar = s.avatar;
        // Game.CurrentMap reports the pawn's map during the replay; EndCommand clears it.
        forcedCurrentMap = s.pawn.Map;
        using (InputVirtualizer.Use(snap))
            method.Invoke(s.avatar, null);
    }

    // The player's replayed input becomes the avatar's move, gait and aim; an exhausted pawn
    // cannot sprint.
    private void ApplyInput(Slot slot)
    {
        PlayerInput inp = slot.input;
        Vector3 move = new Vector3(inp.x, 0f, inp.z);
        // A diagonal such as (1, 1) has sqrMagnitude 2 and becomes about (0.707, 0.707); a single
        // key stays at length 1.
        if (move.sqrMagnitude > 1f) move.Normalize();
        f_moveInput.SetValue(slot.avatar, move);
        // A rest level at or below 1% counts as exhausted and blocks sprinting.
        bool exhausted = slot.pawn.needs?.rest != null && slot.pawn.needs.rest.CurLevelPercentage <= 0.01f;
        f_isSprinting?.SetValue(slot.avatar, inp.sprint && !exhausted);
        f_isWalking?.SetValue(slot.avatar, inp.walk);
        // aim -1 leaves the avatar's aim angle as it was.
        if (inp.aim >= 0) f_aimAngle?.SetValue(slot.avatar, (float)inp.aim);
    }

    /// <summary>
    /// The virtual mouse sits at the pawn's own cell, and mouse0 stays down while its current job
    /// is an ordered one, so the avatar keeps working it.
    /// </summary>
    private InputSnapshot SnapshotFor(Slot slot) => new InputSnapshot
    {
        mouseMapPos = slot.pawn != null ? slot.pawn.Position.ToVector3Shifted() : Vector3.zero,
        mouse0 = slot.input.mouse0 || IsOrderedJob(slot.pawn?.jobs?.curJob)
    };

    private void LocalFrameUpdate()
    {
        // The chooser prompt waits until loading and the ready wait are over.
        if (!promptedThisSession && !Session.Loading && !Session.WaitingForReady)
            MaybePrompt();
        Slot mine = LocalSlot;
        if (mine == null || mine.pawn == null)
        {
            // without an avatar the cursor is shown again
            if (!Cursor.visible) Cursor.visible = true;
            return;
        }

        // Rendered only when the local avatar is on the map being shown.
        if (mine.pawn.Spawned && mine.pawn.Map == Find.CurrentMap)
        {
            // the local avatar is rendered every frame, keeping its lean state as it was
            object savedSm = f_leanSmoothed?.GetValue(mine.avatar);
            object savedVel = f_leanVelocity?.GetValue(mine.avatar);
            // Rendering errors here only affect the look and are ignored.
            try { m_renderPawn?.Invoke(mine.avatar, null); }
            catch { /* cosmetic */ }
            finally
            {
                if (savedSm != null) f_leanSmoothed.SetValue(mine.avatar, savedSm);
                if (savedVel != null) f_leanVelocity.SetValue(mine.avatar, savedVel);
            }
        }

        // Runs each frame; the method itself decides whether anything goes out.
        SampleAndSendInput(mine);
    }

    private void SampleAndSendInput(Slot slot)
    {
        PlayerInput input = new PlayerInput { aim = -1 };
        // movement, gait and aim are sampled only while the avatar's map is shown and no field has focus
        bool controlsFrozen = p_controlsFrozen != null && (bool)p_controlsFrozen.GetValue(null);
        bool cameraLock = f_cameraLock != null && f_cameraLock.GetValue(null) != null;
        // A nonzero keyboard control means a text field has focus.
        bool editingField = GUIUtility.keyboardControl != 0;
        if (!controlsFrozen && !cameraLock && !editingField &&
            !RimWorld.Planet.WorldRendererUtility.WorldSelected && slot.pawn.Map == Find.CurrentMap)
        {
            // Right minus left, so holding both gives 0.
            input.x = (sbyte)((Down(kRight) ? 1 : 0) - (Down(kLeft) ? 1 : 0));
            input.z = (sbyte)((Down(kForward) ? 1 : 0) - (Down(kBack) ? 1 : 0));

            bool sprintKey = Down(kSprint), walkKey = Down(kWalk);
            // Each key press flips its toggle; holding the key does not flip it again.
            if (sprintKey && !sprintHeld) sprintToggle = !sprintToggle;
            if (walkKey && !sneakHeld) sneakToggle = !sneakToggle;
            sprintHeld = sprintKey; sneakHeld = walkKey;
            // The mode is compared by its enum name "Toggle".
            bool sprintToggleMode = f_sprintMode?.GetValue(psSettings)?.ToString() == "Toggle";
            bool sneakToggleMode = f_sneakMode?.GetValue(psSettings)?.ToString() == "Toggle";
            bool canSprint = f_enableSprinting == null || (bool)f_enableSprinting.GetValue(psSettings);
            bool canSneak = f_enableSneaking == null || (bool)f_enableSneaking.GetValue(psSettings);
            input.sprint = canSprint && (sprintToggleMode ? sprintToggle : sprintKey);
            input.walk = canSneak && (sneakToggleMode ? sneakToggle : walkKey);

            input.mouse0 = Input.GetMouseButton(0);

            // Aim is sampled only while drafted; otherwise it stays -1.
            if (slot.pawn.Drafted)
            {
                Vector3 toMouse = Verse.UI.MouseMapPosition() - slot.pawn.DrawPos;
                if (toMouse.sqrMagnitude > 0.01f)
                {
                    // Atan2(x, z) puts 0 degrees along +z and 90 along +x; negative results are
                    // moved into 0 to 360.
                    float angle = Mathf.Atan2(toMouse.x, toMouse.z) * Mathf.Rad2Deg;
                    if (angle < 0) angle += 360f;
                    // Rounded to 5-degree steps: 93 becomes 95, and 358 rounds to 360, which the
                    // modulo turns into 0.
                    input.aim = (short)((Mathf.RoundToInt(angle / 5f) * 5) % 360);
                }
            }
        }
        // a click sent as an order stays held until the button is released
        if (clickHeld)
        {
            bool still = Input.GetMouseButton(0);
            input.mouse0 = still;
            if (!still) clickHeld = false;
        }

        // Unchanged input sends nothing.
        if (input.Same(lastSent)) return;
        // aim-only changes are sent at most every 0.1 s
        if (input.x == lastSent.x && input.z == lastSent.z && input.sprint == lastSent.sprint &&
            input.walk == lastSent.walk && input.mouse0 == lastSent.mouse0 &&
            Time.realtimeSinceStartup - lastSendTime < 0.1f)
            return;
        lastSent = input;
        lastSendTime = Time.realtimeSinceStartup;
        ByteWriter w = new ByteWriter();
        // Written in the order ExecInput reads.
        w.WriteByte((byte)input.x);
        w.WriteByte((byte)input.z);
        w.WriteBool(input.sprint);
        w.WriteBool(input.walk);
        w.WriteBool(input.mouse0);
        w.WriteShort(input.aim);
        Session.SendCommand("ps.input", w.ToArray());
    }

    /// <summary>
    /// A key binding that was not found never reads as down.
    /// </summary>
    private static bool Down(KeyBindingDef k) => k != null && k.IsDown;

    // ---------------- avatar state patches ----------------

    // Taking an avatar goes through a command; the command's issuer (or the avatar in scope) takes it.
    private static bool Prefix_SetAvatar(object[] __args)
    {
        // The issuer's prefix sends "ps.take"; deterministic code takes the avatar for the
        // executing player or the avatar in scope; runningOriginal lets TakeFor's own call
        // through.
        if (!Lockstep.Active || runningOriginal || !(__args[0] is Pawn pawn)) return true;
        if (Lockstep.ShouldIntercept)
        {
            Session.SendCommand("ps.take", SyncSerializer.WriteArgs(pawn));
            return false;
        }
        var self = Instance;
        // The executing player, or the owner of the avatar in scope; with neither, the mod's
        // SetAvatar runs.
        int player = Lockstep.ExecutingCommand ? Lockstep.ExecutingPlayer : self.CurrentSlot?.playerId ?? -1;
        if (player < 0) return true;
        self.TakeFor(player, pawn);
        return false;
    }

    private static bool Prefix_ClearAvatar()
    {
        if (!Lockstep.Active || runningOriginal) return true;
        if (Lockstep.ShouldIntercept)
        {
            Session.SendCommand("ps.release");
            return false;
        }
        var self = Instance;
        int player = Lockstep.ExecutingCommand ? Lockstep.ExecutingPlayer : self.CurrentSlot?.playerId ?? -1;
        // A player without a slot has nothing to clear; the call is swallowed.
        if (player < 0 || !self.slots.ContainsKey(player)) return false;
        self.ReleaseFor(player, false);
        return false;
    }

    // In a session the mod's own per-frame update and tick are replaced by the replay.
    private static bool Prefix_StateUpdate()
    {
        // In a session the mod's Update never runs; the local frame work replaces it only while
        // lockstep is active.
        if (!Session.InSession) return true;
        if (Lockstep.Active) Instance.LocalFrameUpdate();
        return false;
    }

    /// <summary>
    /// In a session the mod's own tick never runs; EndTick drives avatars instead.
    /// </summary>
    private static bool Prefix_StateTick() => !Session.InSession;

    // The avatar's physics position, while it is inside the pawn's cell.
    public static bool TryPhysicsPosition(Pawn pawn, out Vector3 pos)
    {
        pos = default;
        var self = Instance;
        if (self == null || pawn == null || self.f_physicsPosition == null || self.slotByPawn.Count == 0) return false;
        if (!self.slotByPawn.TryGetValue(pawn, out Slot slot)) return false;
        if (!(self.f_physicsPosition.GetValue(slot.avatar) is Vector3 physics) || physics.ToIntVec3() != pawn.Position) return false;
        pos = physics;
        return true;
    }

    /// <summary>
    /// The drawn position is set to the physics position and the tweener's own step is skipped.
    /// Once physics has left the pawn's cell, the tweener runs as usual.
    /// </summary>
    private static bool Prefix_PreDrawPos(PawnTweener __instance)
    {
        var self = Instance;
        if (self == null || !Lockstep.Active || self.slotByPawn.Count == 0) return true;
        Pawn pawn = __instance.pawn;
        if (pawn == null || !pawn.Spawned || !self.slotByPawn.TryGetValue(pawn, out Slot slot)) return true;
        if (!(self.f_physicsPosition.GetValue(slot.avatar) is Vector3 physics)) return true;
        if (physics.ToIntVec3() != pawn.Position) return true;
        __instance.tweenedPos = physics;
        __instance.lastTickSpringPos = physics;
        __instance.lastDrawFrame = RealTime.frameCount;
        __instance.lastDrawTick = GenTicks.TicksGame;
        return false;
    }

    /// <summary>
    /// In a session only EndTick's call, with runningTickPhysics set, runs physics.
    /// </summary>
    private static bool Prefix_UpdatePhysics() => !Session.InSession || runningTickPhysics;

    // In deterministic code controls are frozen only by an uninterruptible job.
    private static bool Prefix_ControlsFrozen(ref bool __result)
    {
        // Outside deterministic code the mod decides freezing as usual.
        if (!Lockstep.Active || !Lockstep.InDeterministic) return true;
        var self = Instance;
        Job job = self?.PawnOf(self.CurrentAvatar)?.CurJob;
        __result = job != null && !job.def.playerInterruptible;
        return false;
    }

    private static void Prefix_IsActive()
    {
        // The mod's cache frame field is reset before each IsActive read in deterministic code.
        if (Lockstep.Active && Lockstep.InDeterministic)
            f_isActiveCacheFrame.SetValue(null, -999);
    }

    /// <summary>
    /// In deterministic code the avatar reads no live input; ApplyInput has already written the
    /// replayed input.
    /// </summary>
    private static bool Prefix_UpdateInput() => !Lockstep.Active || !Lockstep.InDeterministic;

    private static bool Prefix_GameSeconds(ref float __result)
    {
        if (!Lockstep.Active || !Lockstep.InDeterministic) return true;
        // A fixed 1/60 s per call, so the step is the same on every machine whatever its frame
        // rate.
        __result = 1f / 60f;
        return false;
    }

    private static bool Prefix_RotateTowardsMouse(object __instance)
    {
        if (!Lockstep.Active || !Lockstep.InDeterministic) return true;
        // The pawn turns to the replayed aim; without an aim it keeps its rotation, and the mod's
        // own turning never runs here.
        if (Instance.slotByAvatar.TryGetValue(__instance, out Slot slot) && slot.input.aim >= 0 && slot.pawn != null)
        {
            slot.pawn.Rotation = Rot4.FromAngleFlat(slot.input.aim);
            Instance.f_aimAngle?.SetValue(__instance, (float)slot.input.aim);
        }
        return false;
    }

    // A left click the avatar would act on is sent as a command with the input it saw.
    private static bool Prefix_HandleLeftClick(object __instance, ref bool __result)
    {
        // Only clicks the avatar would act on are sent; any other click reports unhandled.
        if (!Lockstep.ShouldIntercept) return true;
        var self = Instance;
        Pawn pawn = self.PawnOf(__instance);
        bool claims;
        try { claims = pawn != null && self.WouldClaimLeftClick(__instance, pawn); }
        catch (Exception e)
        {
            PMPLog.WarningOnce("Perspective Shift: click check failed: " + e.Message, 1347636291);
            // A check that throws counts as not claimed.
            claims = false;
        }
        if (!claims)
        {
            __result = false;
            return false;
        }
        ByteWriter w = new ByteWriter();
        // The local input state at the click travels with the command for Replay.
        InputSnapshot.Capture().Write(w);
        Session.SendCommand("ps.click", w.ToArray());
        // lastSent already carries mouse0 true, so the next sample does not resend it; clickHeld
        // keeps mouse0 true until release.
        self.lastSent.mouse0 = true;
        self.clickHeld = true;
        __result = true;
        return false;
    }

    /// <summary>
    /// 1.5 cells when the setting cannot be read.
    /// </summary>
    private float GrabRange =>
        f_grabRange != null && psSettings != null && f_grabRange.GetValue(psSettings) is float range ? range : 1.5f;

    private bool WouldClaimLeftClick(object avatar, Pawn pawn)
    {
        // A local decision, made on the issuer's machine only.
        Map map = pawn.Map;
        if (map == null || !pawn.Spawned) return false;
        // the fishing minigame takes every click
        if (pawn.jobs?.curDriver != null && pawn.jobs.curDriver.GetType().Name == "JobDriver_PSFishMinigame") return true;
        IntVec3 cell = Verse.UI.MouseCell();
        if (!cell.InBounds(map)) return false;
        // From (10,10), cell (11,11) is about 1.41 away and in range with the 1.5 default; (12,10)
        // at 2 is not.
        bool inRange = pawn.Position.DistanceTo(cell) <= GrabRange;
        // Clicking one's own burning cell is always claimed.
        if (cell == pawn.Position && pawn.GetAttachment(ThingDefOf.Fire) != null) return true;
        if (pawn.carryTracker?.CarriedThing != null)
            return inRange || Event.current != null && Event.current.clickCount == 2;
        // Shift-clicking within range is left to the mod's other handling.
        if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && inRange) return false;
        foreach (Thing t in cell.GetThingList(map))
        {
            // The pawn itself, filth, motes and ethereal things do not make a click count.
            if (t == pawn || t is Filth || t is Mote || t.def.category == ThingCategory.Ethereal) continue;
            if (inRange) return true;
            if (m_inInteractionRange != null && m_inInteractionRange.Invoke(avatar, new object[] { t }) is bool reachable && reachable)
                return true;
        }
        return false;
    }

    // A right click stashes the carried thing, or stops an interruptible job, through a command.
    private static bool Prefix_HandleSelectorClick(object __instance, ref bool __result)
    {
        if (!Lockstep.ShouldIntercept) return true;
        Event ev = Event.current;
        // Only a right mouse-down; anything else goes to the mod.
        if (ev == null || ev.type != EventType.MouseDown || ev.button != 1) return true;
        var self = Instance;
        Pawn pawn = self.PawnOf(__instance);
        if (pawn == null || pawn.Downed || pawn.InMentalState || Find.Targeter.IsTargeting || Find.TickManager.Paused) return true;
        if (!pawn.Spawned) return true;
        if (self.f_cameraLock != null && self.f_cameraLock.GetValue(null) != null) return true;
        if (self.m_isMouseOverUI?.Invoke(__instance, null) is bool overUI && overUI) return true;
        if (self.m_isMouseOverColonistBar?.Invoke(__instance, null) is bool overBar && overBar) return true;
        Thing carried = pawn.carryTracker?.CarriedThing;
        // Same stash rule as ExecRightClick: a carried thing that is neither a pawn nor a corpse,
        // with an inventory to take it.
        bool stash = carried != null && pawn.inventory != null && !(carried is Pawn) && !(carried is Corpse);
        bool interruptible = pawn.jobs?.curJob != null && pawn.jobs.curJob.def.playerInterruptible;
        bool otherSelected = Find.Selector.SelectedObjects.Any(o => o is Pawn other && other != pawn);
        __result = false;
        // When not even one item fits, the player is told locally and no command is sent.
        if (stash && MassUtility.WillBeOverEncumberedAfterPickingUp(pawn, carried, carried.stackCount) &&
            MassUtility.CountToPickUpUntilOverEncumbered(pawn, carried) <= 0)
        {
            Messages.Message((string)"PS_CannotCarryMoreWeight".Translate(), MessageTypeDefOf.RejectInput, false);
            ev.Use();
            __result = true;
            return false;
        }
        // Nothing to stash, no interruptible job and not drafted: unhandled, nothing sent.
        if (!stash && !interruptible && !pawn.Drafted) return false;
        if (!stash && pawn.Drafted && otherSelected) return false;
        JobAudit.Note($"right-click sent (stash={stash}, interruptible={interruptible}, otherSelected={otherSelected}): avatar {AvatarState(pawn)}");
        ByteWriter w = new ByteWriter();
        w.WriteBool(otherSelected);
        Session.SendCommand("ps.rclick", w.ToArray());
        // The event is consumed only for a stash or while drafted; stopping a job leaves it for
        // other handlers.
        if (stash || pawn.Drafted)
        {
            ev.Use();
            __result = true;
        }
        return false;
    }

    private void ExecRightClick(SyncCommand cmd, ByteReader r)
    {
        bool otherSelected = r.ReadBool();
        // Re-checked on execution against the pawn's current state, not the sender's.
        if (!slots.TryGetValue(cmd.playerId, out var s) || s.pawn == null || !s.pawn.Spawned)
        {
            JobAudit.Note($"ps.rclick: ignored, no spawned avatar for p{cmd.playerId} (slot {(s == null ? "missing" : s.pawn == null ? "without pawn" : s.pawn.ThingID + " not spawned")})");
            return;
        }
        Pawn pawn = s.pawn;
        Thing carried = pawn.carryTracker?.CarriedThing;
        if (carried != null && pawn.inventory != null && !(carried is Pawn) && !(carried is Corpse))
        {
            int count = carried.stackCount;
            if (MassUtility.WillBeOverEncumberedAfterPickingUp(pawn, carried, count))
                count = MassUtility.CountToPickUpUntilOverEncumbered(pawn, carried);
            if (count <= 0)
            {
                JobAudit.Note("ps.rclick: " + carried.ThingID + " not stashed, too heavy");
                return;
            }
            int moved = pawn.carryTracker.innerContainer.TryTransferToContainer(carried, pawn.inventory.innerContainer, count, true);
            JobAudit.Note($"ps.rclick: stashed {moved} of {carried.ThingID}");
            // When nothing moved, the checks fall through to stopping the job.
            if (moved > 0)
            {
                if (cmd.playerId == Session.LocalPlayerId)
                    DefDatabase<SoundDef>.GetNamedSilentFail("PS_PackInventory")?.PlayOneShotOnCamera();
                return;
            }
        }
        if (pawn.Drafted && otherSelected)
        {
            JobAudit.Note("ps.rclick: drafted with another pawn selected, nothing to do");
            return;
        }
        if (pawn.jobs?.curJob != null && pawn.jobs.curJob.def.playerInterruptible)
        {
            JobAudit.Note("ps.rclick: stopping " + JobAudit.Describe(pawn.jobs.curJob));
            // A forced interrupt of the current job.
            pawn.jobs.EndCurrentJob(JobCondition.InterruptForced, true, true);
            return;
        }
        JobAudit.Note("ps.rclick: job " + JobAudit.Describe(pawn.jobs?.curJob) + " cannot be interrupted, nothing to do");
    }

    // Firing is sent as a command, at most every half second while one is pending.
    private static bool Prefix_HandleFiring(object __instance)
    {
        if (!Lockstep.ShouldIntercept) return true;
        var self = Instance;
        Pawn pawn = self.PawnOf(__instance);
        // A busy stance, such as mid-shot, sends nothing.
        if (pawn == null || pawn.stances?.curStance is Stance_Busy) return false;
        if (Time.realtimeSinceStartup < self.firePendingUntil) return false;
        // Further fire is blocked for 0.5 s, or until the issuer's own "ps.fire" arrives.
        self.firePendingUntil = Time.realtimeSinceStartup + 0.5f;
        ByteWriter w = new ByteWriter();
        InputSnapshot.Capture().Write(w);
        Session.SendCommand("ps.fire", w.ToArray());
        return false;
    }

    // ---------------- avatar scopes ----------------

    private static void Prefix_PawnTick(Pawn __instance, out object __state)
    {
        __state = null;
        var self = Instance;
        // Only inside a lockstep tick, and only for pawns with a slot.
        if (!Lockstep.Active || !Lockstep.InTick || self.slots.Count == 0) return;
        if (!self.slotByPawn.TryGetValue(__instance, out Slot slot)) return;
        // DBNull stands for "no avatar before", so the finalizer can tell it from "nothing
        // changed".
        __state = self.CurrentAvatar ?? DBNull.Value;
        self.CurrentAvatar = slot.avatar;
    }

    private static Exception Finalizer_PawnTick(Exception __exception, object __state)
    {
        // Shared by the tick, job, work and cache patches: null means leave the scope, DBNull
        // means put null back.
        if (__state != null) Instance.CurrentAvatar = __state is DBNull ? null : __state;
        return __exception;
    }

    private static void Prefix_JobScope(Pawn_JobTracker __instance, out object __state)
    {
        __state = EnterAvatarScope(__instance.pawn);
    }

    private static void Prefix_WorkScope(Pawn_WorkSettings __instance, out object __state)
    {
        __state = EnterAvatarScope(__instance.pawn);
    }

    private static object EnterAvatarScope(Pawn pawn)
    {
        var self = Instance;
        // Unlike EnterOwnAvatarScope, this acts only in deterministic lockstep code and never
        // clears the scope for a slotless pawn.
        if (pawn == null || self.slots.Count == 0 || !Lockstep.Active || !Lockstep.InDeterministic) return null;
        if (!self.slotByPawn.TryGetValue(pawn, out Slot slot)) return null;
        object prev = self.CurrentAvatar;
        // Already in scope: nothing to restore.
        if (ReferenceEquals(prev, slot.avatar)) return null;
        self.CurrentAvatar = slot.avatar;
        return prev ?? DBNull.Value;
    }

    /// <summary>
    /// While forcedCurrentMap is set, Game.CurrentMap returns it instead of the map on screen.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.CurrentMap), MethodType.Getter)]
    private static class Patch_CurrentMap
    {
        private static bool Prefix(ref Map __result)
        {
            if (forcedCurrentMap == null) return true;
            __result = forcedCurrentMap;
            return false;
        }
    }
}
