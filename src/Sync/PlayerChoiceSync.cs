/*
 * Turns single-player choices into synced actions while lockstep interception is on. Each prefix
 * cancels the vanilla call and either calls a method registered with SyncMethods or serializes its
 * arguments into a Session command with a handler id. That synced method or handler then
 * re-invokes the vanilla code with passthrough set, so the same prefix lets it through. Where UI
 * code writes a field directly (quest dismiss, baby naming deadline), a prefix records the old
 * value. A finalizer then restores it and routes the new value through a synced method. Init must
 * run for any of this to be registered or patched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ProgressionMP.Net;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace ProgressionMP.Sync;

/// <summary>
/// Synced systems where a single player's click chooses what the colony does:
///  - research projects,
///  - quest acceptance,
///  - the quest log's dismiss mark,
///  - growth-moment choices,
///  - pawn names and the baby naming deadline,
///  - the forming-caravan tab's drop button.
/// </summary>
public static class PlayerChoiceSync
{
    /// <summary>
    /// Handler ids tie CommandHandlers.Register to the matching SendCommand and must stay identical
    /// on both sides.
    /// </summary>
    private const string NameHandler = "pmp.name";
    private const string CaravanDropHandler = "pmp.fcdrop";

    /// <summary>
    /// Set only around re-invoked vanilla calls, so Intercept turns false and the prefixes do not
    /// redirect their own replay. Every path clears it in a finally block so a throw cannot leave
    /// interception disabled.
    /// </summary>
    private static bool passthrough;

    /// <summary>
    /// Reflection handles for the drop-button closure, filled by Init's nested-type scan and used
    /// by both the drop prefix and its command handler.
    /// </summary>
    private static Type dropClosureType;
    private static MethodInfo dropMethod;
    private static FieldInfo f_dropThis, f_dropThing, f_dropDef, f_dropCount;

    public static void Init()
    {
        Harmony harmony = PMPMod.Harmony;
        SyncMethods.Register(typeof(PlayerChoiceSync), nameof(SetResearch));
        SyncMethods.Register(typeof(PlayerChoiceSync), nameof(StopResearch));
        Pre(AccessTools.Method(typeof(ResearchManager), nameof(ResearchManager.SetCurrentProject)),
            nameof(Prefix_SetCurrentProject));
        Pre(AccessTools.Method(typeof(ResearchManager), nameof(ResearchManager.StopProject)),
            nameof(Prefix_StopProject));

        SyncMethods.Register(typeof(PlayerChoiceSync), nameof(AcceptQuest));
        SyncMethods.Register(typeof(PlayerChoiceSync), nameof(SetQuestDismissed));
        Pre(AccessTools.Method(typeof(Quest), nameof(Quest.Accept)), nameof(Prefix_QuestAccept));
        // Found by name. If it is missing, dismiss clicks stay local.
        MethodInfo dismissButton = AccessTools.Method(typeof(MainTabWindow_Quests), "DoDismissButton");
        if (dismissButton != null)
        {
            harmony.Patch(dismissButton,
                prefix: new HarmonyMethod(typeof(PlayerChoiceSync), nameof(Prefix_Dismiss)),
                finalizer: new HarmonyMethod(typeof(PlayerChoiceSync), nameof(Finalizer_Dismiss)));
        }

        SyncMethods.Register(typeof(PlayerChoiceSync), nameof(GrowthChoices));
        Pre(AccessTools.Method(typeof(ChoiceLetter_GrowthMoment), nameof(ChoiceLetter_GrowthMoment.MakeChoices)),
            nameof(Prefix_MakeChoices));

        CommandHandlers.Register(NameHandler, ExecName);
        Pre(AccessTools.PropertySetter(typeof(Pawn), nameof(Pawn.Name)), nameof(Prefix_SetName));
        SyncMethods.Register(typeof(PlayerChoiceSync), nameof(SetBabyNamingDeadline));
        harmony.Patch(AccessTools.Method(typeof(Dialog_NamePawn), "DoWindowContents"),
            prefix: new HarmonyMethod(typeof(PlayerChoiceSync), nameof(Prefix_NamePawn)),
            finalizer: new HarmonyMethod(typeof(PlayerChoiceSync), nameof(Finalizer_NamePawn)));

        // Looks for a nested type with an instance method whose name contains DoDropThing and
        // which takes one int. The loop does not stop at a match, so the last matching type wins.
        foreach (Type nested in typeof(ITab_Pawn_FormingCaravan).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
        {
            MethodInfo doDrop = nested.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(x => x.Name.Contains("DoDropThing") && x.GetParameters().Length == 1
                    && x.GetParameters()[0].ParameterType == typeof(int));
            if (doDrop == null)
            {
                continue;
            }
            dropClosureType = nested;
            dropMethod = doDrop;
            // Fields are looked up by name and any may be null. Only the owner and def fields are
            // required below; the single-thing and count fields are treated as optional
            // throughout.
            f_dropThis = AccessTools.Field(nested, "<>4__this");
            f_dropThing = AccessTools.Field(nested, "singleThingForClosure");
            f_dropDef = AccessTools.Field(nested, "thingDef");
            f_dropCount = AccessTools.Field(nested, "count");
        }
        if (dropMethod != null && f_dropThis != null && f_dropDef != null)
        {
            CommandHandlers.Register(CaravanDropHandler, ExecCaravanDrop);
            Pre(dropMethod, nameof(Prefix_CaravanDrop));
        }
        else
        {
            PMPLog.Warning("Forming-caravan tab drop button not found; it is not synced.");
        }
        DialogTreeSync.Init();
    }

    /// <summary>
    /// Patches with highest priority so the redirect runs before other prefixes; a missing target
    /// is logged and skipped.
    /// </summary>
    private static void Pre(MethodBase m, string prefix)
    {
        if (m == null)
        {
            PMPLog.Warning($"Player choice sync: target for {prefix} not found.");
            return;
        }
        PMPMod.Harmony.Patch(m, prefix: new HarmonyMethod(typeof(PlayerChoiceSync), prefix) { priority = Priority.First });
    }

    private static bool Intercept => !passthrough && Lockstep.ShouldIntercept;

    // --- research ------------------------------------------------------------------------------

    private static bool Prefix_SetCurrentProject(ResearchProjectDef proj)
    {
        // With interception off, vanilla runs. With it on, the choice is redirected and the
        // original is skipped.
        if (!Intercept)
        {
            return true;
        }
        SetResearch(proj);
        return false;
    }

    private static bool Prefix_StopProject(ResearchProjectDef proj)
    {
        if (!Intercept)
        {
            return true;
        }
        StopResearch(proj);
        return false;
    }

    /// <summary>
    /// NoInlining keeps the JIT from inlining this method, so anything hooked onto it is not
    /// bypassed by callers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetResearch(ResearchProjectDef proj)
    {
        passthrough = true;
        try
        {
            Find.ResearchManager.SetCurrentProject(proj);
        }
        finally
        {
            passthrough = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StopResearch(ResearchProjectDef proj)
    {
        passthrough = true;
        try
        {
            Find.ResearchManager.StopProject(proj);
        }
        finally
        {
            passthrough = false;
        }
    }

    // --- quests --------------------------------------------------------------------------------

    private static Quest QuestById(int id) => Find.QuestManager.QuestsListForReading.FirstOrDefault(q => q.id == id);

    /// <summary>
    /// The quest travels as its id and is resolved again by QuestById on the receiving side.
    /// </summary>
    private static bool Prefix_QuestAccept(Quest __instance, Pawn by)
    {
        if (!Intercept)
        {
            return true;
        }
        AcceptQuest(__instance.id, by);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AcceptQuest(int questId, Pawn by)
    {
        // A missing quest warns. A quest already past NotYetAccepted returns quietly, so a second
        // accept of the same quest does nothing.
        Quest quest = QuestById(questId);
        if (quest == null)
        {
            PMPLog.Warning($"Synced quest accept skipped: quest {questId} not found.");
            return;
        }
        if (quest.State != QuestState.NotYetAccepted)
        {
            return;
        }
        passthrough = true;
        try
        {
            quest.Accept(by);
        }
        finally
        {
            passthrough = false;
        }
    }

    // The dismiss button flips the selected quest's field directly; the prefix records the
    // pre-value and the finalizer syncs whatever the click set it to.
    private static void Prefix_Dismiss(MainTabWindow_Quests __instance, out (Quest selected, bool before) __state)
    {
        // Records the selected quest and its prior dismissed flag; with no selection the flag
        // defaults to false.
        __state = (__instance.selected, __instance.selected?.dismissed ?? false);
    }

    private static Exception Finalizer_Dismiss(Exception __exception, (Quest selected, bool before) __state)
    {
        Quest quest = __state.selected;
        // Syncs only an actual change. The local field is put back so the new value arrives only
        // through SetQuestDismissed.
        if (quest != null && Lockstep.ShouldIntercept && quest.dismissed != __state.before)
        {
            bool after = quest.dismissed;
            quest.dismissed = __state.before;   // local-only until the command runs everywhere
            SetQuestDismissed(quest.id, after);
        }
        return __exception;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetQuestDismissed(int questId, bool dismissed)
    {
        Quest quest = QuestById(questId);
        // An unknown quest id is ignored without a warning.
        if (quest != null)
        {
            quest.dismissed = dismissed;
        }
    }

    // --- growth-moment choices: which skill gains a passion, which branch of a two-way trait ---

    /// <summary>Finds a letter by id in the letter stack, then in the archive.</summary>
    internal static Letter LetterById(int id)
        => Find.LetterStack.LettersListForReading.FirstOrDefault(l => l.ID == id)
            ?? Find.Archive.ArchivablesListForReading.OfType<Letter>().FirstOrDefault(l => l.ID == id);

    private static bool Prefix_MakeChoices(ChoiceLetter_GrowthMoment __instance, List<SkillDef> skills, Trait trait)
    {
        if (!Intercept)
        {
            return true;
        }
        // The letter goes by ID and the trait by def and degree. A null trait sends a null def and
        // degree 0.
        GrowthChoices(__instance.ID, skills, trait?.def, trait?.Degree ?? 0);
        return false;
    }

    /// <summary>traitDef null = no trait choice on this letter (skill-only gain). A missing
    /// letter skips with a warning; a trait not among the letter's choices is created.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GrowthChoices(int letterId, List<SkillDef> skills, TraitDef traitDef, int degree)
    {
        if (LetterById(letterId) is not ChoiceLetter_GrowthMoment letter)
        {
            PMPLog.Warning($"Synced growth moment skipped: letter {letterId} not found.");
            return;
        }
        // A letter whose choice is already made ignores further requests, which makes repeats
        // harmless.
        if (letter.choiceMade)
        {
            return;
        }
        Trait trait = null;
        if (traitDef != null)
        {
            // Reuses the letter's own trait instance when def and degree match; otherwise a new
            // Trait is built.
            trait = letter.traitChoices?.FirstOrDefault(t => t.def == traitDef && t.Degree == degree)
                    ?? new Trait(traitDef, degree);
        }
        passthrough = true;
        try
        {
            // A null skill list is replaced with an empty one before the call.
            letter.MakeChoices(skills ?? new List<SkillDef>(), trait);
        }
        finally
        {
            passthrough = false;
        }
    }

    // --- pawn naming ----------------------------------------------------------------------------

    /// <summary>Pawns that are part of the shared game state: spawned (or held by something
    /// spawned), world pawns and caravan members.</summary>
    private static bool IsShared(Pawn p)
        => p != null && !p.Destroyed
           && (p.SpawnedOrAnyParentSpawned || WorldPawnsUtility.IsWorldPawn(p) || CaravanUtility.IsCaravanMember(p));

    private static bool Prefix_SetName(Pawn __instance, Name value)
    {
        // Pawns outside shared state are renamed locally without a command.
        if (!Intercept || !IsShared(__instance))
        {
            return true;
        }
        // Only two concrete types cross the wire; anything exotic falls through to vanilla.
        if (value != null && value is not NameTriple && value is not NameSingle)
        {
            return true;
        }
        // Payload order is pawn, then name; ExecName reads them in the same order.
        ByteWriter w = new();
        SyncSerializer.Write(w, __instance);
        WriteName(w, value);
        Session.SendCommand(NameHandler, w.ToArray());
        return false;
    }

    /// <summary>
    /// Tag byte 1 is a triple (first, nick, last), 2 is a single name plus its numerical flag, and
    /// 0 is null or any other type.
    /// </summary>
    private static void WriteName(ByteWriter w, Name n)
    {
        switch (n)
        {
            case NameTriple t:
                w.WriteByte(1);
                w.WriteString(t.firstInt);
                w.WriteString(t.nickInt);
                w.WriteString(t.lastInt);
                break;
            case NameSingle s:
                w.WriteByte(2);
                w.WriteString(s.nameInt);
                w.WriteBool(s.numerical);
                break;
            default:
                w.WriteByte(0);
                break;
        }
    }

    private static Name ReadName(ByteReader r)
    {
        switch (r.ReadByte())
        {
            // C# evaluates arguments left to right, so the three reads match the first, nick, last
            // write order.
            case 1: return new NameTriple(r.ReadString(), r.ReadString(), r.ReadString());
            case 2: return new NameSingle(r.ReadString(), r.ReadBool());
            // Tag 0 or an unknown tag yields null, so clearing a name syncs as null.
            default: return null;
        }
    }

    private static void ExecName(SyncCommand cmd, ByteReader r)
    {
        Pawn pawn = SyncSerializer.Read(r) as Pawn;
        // The name is read before the pawn check, so the reader is consumed even when the pawn
        // does not resolve.
        Name name = ReadName(r);
        if (pawn == null)
        {
            return;
        }
        passthrough = true;
        try
        {
            pawn.Name = name;
        }
        finally
        {
            passthrough = false;
        }
    }

    /// <summary>A change the naming dialog makes to the pawn's baby naming deadline is
    /// reverted locally and synced.</summary>
    private static void Prefix_NamePawn(Dialog_NamePawn __instance, out int __state)
        => __state = __instance.pawn?.babyNamingDeadline ?? -1;

    private static Exception Finalizer_NamePawn(Exception __exception, Dialog_NamePawn __instance, int __state)
    {
        Pawn pawn = __instance.pawn;
        // Only a changed deadline on a shared pawn is synced; the local value is restored first.
        if (pawn != null && Lockstep.ShouldIntercept && IsShared(pawn) && pawn.babyNamingDeadline != __state)
        {
            int after = pawn.babyNamingDeadline;
            pawn.babyNamingDeadline = __state;
            SetBabyNamingDeadline(pawn, after);
        }
        return __exception;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetBabyNamingDeadline(Pawn pawn, int deadline)
    {
        // A null pawn is ignored.
        if (pawn != null)
        {
            pawn.babyNamingDeadline = deadline;
        }
    }

    // --- caravan formation ------------------------------------------------------------------

    /// <summary>The forming-caravan tab's drop button: the closure's inputs, the clicked count
    /// and the current selection are sent as a command and replayed on a fresh tab.</summary>
    private static bool Prefix_CaravanDrop(object __instance, int count)
    {
        if (!Intercept)
        {
            return true;
        }
        ByteWriter w = new();
        // Write order is def, single thing, the closure's count (or the clicked count if that
        // field is absent), the clicked count, then the selection. ExecCaravanDrop reads in
        // exactly this order.
        SyncSerializer.Write(w, f_dropDef.GetValue(__instance) as ThingDef);
        SyncSerializer.Write(w, f_dropThing?.GetValue(__instance) as Thing);
        w.WriteInt(f_dropCount != null ? (int)f_dropCount.GetValue(__instance) : count);
        w.WriteInt(count);
        SelectionContext.Write(w);
        Session.SendCommand(CaravanDropHandler, w.ToArray());
        return false;
    }

    private static void ExecCaravanDrop(SyncCommand cmd, ByteReader r)
    {
        ThingDef def = SyncSerializer.Read(r) as ThingDef;
        Thing single = SyncSerializer.Read(r) as Thing;
        int thingCount = r.ReadInt();
        int count = r.ReadInt();
        SelectionContext.Data sel = SelectionContext.Read(r);
        // Builds a new closure whose owner is a fresh tab instance, then fills in the received
        // inputs.
        object closure = Activator.CreateInstance(dropClosureType);
        f_dropThis.SetValue(closure, new ITab_Pawn_FormingCaravan());
        f_dropDef.SetValue(closure, def);
        f_dropThing?.SetValue(closure, single);
        f_dropCount?.SetValue(closure, thingCount);
        // The sender's selection is applied for the duration of the replay and scoped by using, so
        // it is disposed even if the call fails.
        using (SelectionContext.Apply(sel))
        {
            passthrough = true;
            try
            {
                dropMethod.Invoke(closure, new object[] { count });
            }
            catch (Exception e)
            {
                // Reflection wraps the method's exception in TargetInvocationException, so the
                // inner message is logged when present.
                PMPLog.Warning("Synced caravan drop failed: " + (e.InnerException ?? e).Message);
            }
            finally
            {
                passthrough = false;
            }
        }
    }

    /// <summary>
    /// Clears the dialog-tree sync's state when a game is loaded.
    /// </summary>
    public static void ResetForLoad()
    {
        DialogTreeSync.ResetForLoad();
    }
}
