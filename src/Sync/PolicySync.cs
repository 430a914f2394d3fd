using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ProgressionMP.Net;
using RimWorld;
using Verse;

namespace ProgressionMP.Sync;

/// <summary>
/// Syncs RimWorld's policy windows: creating, deleting and setting the default policy go through
/// the host as commands, renames through a synced setter, and edits in the open window are
/// watched while it draws. The policy window types are found by their generic base class instead
/// of being listed, so windows other mods add are patched too.
/// </summary>
public static class PolicySync
{
    /// <summary>
    /// Command name for policy operations; it must match on every machine.
    /// </summary>
    private const string Handler = "pmp.policy";

    /// <summary>A created policy, from the moment its box opens until the host's copy comes back</summary>
    private sealed class PendingCreate
    {
        /// <summary>
        /// Unique on this machine. When the creating player's command comes back, this number finds
        /// the pending entry again.
        /// </summary>
        public int request;
        public Type dialogType;
        public Window dialog;
        public Policy placeholder;
        public Policy copyFrom;
        /// <summary>
        /// Set once the create command has been sent. From then on CopyFrom no longer changes what
        /// is sent.
        /// </summary>
        public bool sent;
    }

    private static readonly List<PendingCreate> creates = new();
    /// <summary>
    /// Starts at 1, so placeholder IDs run -1001, -1002 and on.
    /// </summary>
    private static int nextRequest = 1;
    /// <summary>
    /// Caches null as well when a dialog type has no SelectedPolicy property.
    /// </summary>
    private static readonly Dictionary<Type, PropertyInfo> selectedProp = new();

    /// <summary>
    /// Written as the first byte of every command.
    /// </summary>
    private enum Op : byte { Create, Delete, SetDefault }

    public static void Init()
    {
        CommandHandlers.Register(Handler, Execute);

        var h = PMPMod.Harmony;
        var patched = new HashSet<MethodBase>();
        var windows = 0;

        void Patch(Type dialogType, string name, Func<MethodInfo, HarmonyMethod> prefix, HarmonyMethod finalizer = null)
        {
            MethodInfo method;
            try
            {
                // An ambiguous name can throw; that method is then left unpatched.
                method = AccessTools.Method(dialogType, name);
            }
            catch
            {
                return;
            }

            // Methods declared on a generic type are skipped. The set stops a method shared by
            // several window types from being patched twice.
            if (method == null || method.IsAbstract || method.DeclaringType.IsGenericType || !patched.Add(method))
                return;

            try
            {
                h.Patch(method, prefix: prefix(method), finalizer: finalizer);
            }
            catch (Exception e)
            {
                PMPLog.Warning($"Policy sync: could not patch {dialogType.Name}.{name}: {e.Message}");
            }
        }

        // Policy windows are found among all types rather than written out, so those other mods
        // add are patched as well
        foreach (var type in GenTypes.AllTypes)
        {
            if (type.IsAbstract || type.ContainsGenericParameters || PolicyTypeOf(type) == null)
                continue;

            windows++;

            // The prefix is made generic over the method's return type so that ref __result
            // matches it exactly.
            Patch(type, "CreateNewPolicy",
                m => new HarmonyMethod(AccessTools.Method(typeof(PolicySync), nameof(CreatePrefix)).MakeGenericMethod(m.ReturnType)) { priority = Priority.First });
            Patch(type, "TryDeletePolicy",
                _ => new HarmonyMethod(typeof(PolicySync), nameof(DeletePrefix)) { priority = Priority.First });
            Patch(type, "SetDefaultPolicy",
                _ => new HarmonyMethod(typeof(PolicySync), nameof(SetDefaultPrefix)) { priority = Priority.First });

            // Edits made while the window draws its contents are watched and synced
            Patch(type, "DoContentsRect",
                _ => new HarmonyMethod(typeof(PolicySync), nameof(ContentsPrefix)) { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(PolicySync), nameof(ContentsFinalizer)) { priority = Priority.Last });
        }

        // A new policy copied from another one remembers its source, which is sent along with it
        foreach (var type in GenTypes.AllSubclasses(typeof(Policy)))
        {
            var copy = AccessTools.DeclaredMethod(type, nameof(Policy.CopyFrom), [typeof(Policy)]);
            if (copy == null || copy.IsAbstract || !patched.Add(copy))
                continue;

            h.Patch(copy,
                prefix: new HarmonyMethod(typeof(PolicySync), nameof(CopyPrefix)) { priority = Priority.First });
        }

        // Policies created during a frame are sent once the frame is drawn
        h.Patch(AccessTools.Method(typeof(UIRoot_Play), nameof(UIRoot_Play.UIRootOnGUI)),
            finalizer: new HarmonyMethod(typeof(PolicySync), nameof(FrameFinalizer)));

        // Renames are synced through the setter rather than as a policy command.
        SyncMethods.RegisterSetter(typeof(Policy), nameof(Policy.RenamableLabel));

        // A drug policy entry is written as its drug policy and its drug.
        SyncSerializer.RegisterCustom(typeof(DrugPolicyEntry),
            (w, o) =>
            {
                var e = (DrugPolicyEntry)o;
                // The entry is found again on the reading side through its policy and its drug. An
                // entry that belongs to no drug policy cannot be written.
                var policy = Current.Game?.drugPolicyDatabase?.AllPolicies
                    ?.FirstOrDefault(p => Entries(p).Contains(e));
                if (policy == null || e.drug == null)
                    throw new SyncSerializerException("drug policy entry is not in a drug policy");

                SyncSerializer.Write(w, policy);
                SyncSerializer.Write(w, e.drug);
            },
            r =>
            {
                var p = SyncSerializer.Read(r) as DrugPolicy;
                var drug = SyncSerializer.Read(r) as ThingDef;
                if (p != null && drug != null)
                    return Entries(p).FirstOrDefault(x => x.drug == drug);

                // A missing policy or drug reads as null.
                return null;
            });

        PMPLog.Message($"Policy sync: {windows} policy windows, {patched.Count} methods patched.");
    }

    /// <summary>Pending creations taken between the last frame and a load belong to the world being left.</summary>
    public static void ResetForLoad() => creates.Clear();

    /// <summary>
    /// Which policy type a dialog edits, found through the generic dialog class rather than listed.
    /// </summary>
    private static Type PolicyTypeOf(Type dialogType)
    {
        // Walks up the base types. A window deriving from Dialog_ManagePolicies<DrugPolicy> gives
        // DrugPolicy; any other window gives null.
        for (var t = dialogType; t != null && t != typeof(object); t = t.BaseType)
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dialog_ManagePolicies<>))
                return t.GetGenericArguments()[0];

        return null;
    }

    /// <summary>
    /// The policy a dialog is showing, through a property lookup cached per dialog type.
    /// </summary>
    private static PropertyInfo SelectedProperty(Type dialogType) =>
        selectedProp.TryGetValue(dialogType, out var p)
            ? p
            : selectedProp[dialogType] = AccessTools.Property(dialogType, "SelectedPolicy");

    private static Policy Selected(Window w) => SelectedProperty(w.GetType())?.GetValue(w) as Policy;

    private static void Select(Window w, Policy p)
    {
        try
        {
            SelectedProperty(w.GetType())?.SetValue(w, p);
        }
        catch (Exception e)
        {
            PMPLog.Warning("Policy sync: could not select policy: " + (e.InnerException ?? e).Message);
        }
    }

    private static List<DrugPolicyEntry> Entries(DrugPolicy p)
    {
        // The entries are copied through the indexer into a list of their own.
        var l = new List<DrugPolicyEntry>(p.Count);
        for (var i = 0; i < p.Count; i++)
            l.Add(p[i]);

        return l;
    }

    /// <summary>
    /// Only placeholders whose creation has not come back yet count.
    /// </summary>
    private static bool IsPlaceholder(Policy p) =>
        p != null && creates.Any(c => c.placeholder == p);

    // The dialog methods called from commands are run on an instance that was never constructed.
    private static object Instance(Type dialogType) => RuntimeHelpers.GetUninitializedObject(dialogType);

    /// <summary>
    /// Creating a policy hands the window a placeholder; the real policy is created on every
    /// machine once the command comes back.
    /// </summary>
    private static bool CreatePrefix<TPolicy>(Window __instance, ref TPolicy __result)
        where TPolicy : Policy
    {
        // Outside interception, policies are created normally.
        if (!Lockstep.ShouldIntercept)
            return true;

        TPolicy placeholder;
        try
        {
            var ctor = AccessTools.Constructor(typeof(TPolicy), [typeof(int), typeof(string)]);
            // Uses the (int, string) constructor when there is one, otherwise the parameterless
            // one.
            placeholder = ctor != null
                ? (TPolicy)ctor.Invoke([-1000 - nextRequest, "..."])
                : (TPolicy)Activator.CreateInstance(typeof(TPolicy), true);

            // Set again because the parameterless path leaves them unset. The first request gets
            // ID -1001.
            placeholder.id = -1000 - nextRequest;
            placeholder.label = "...";
        }
        catch (Exception e)
        {
            PMPLog.WarningOnce($"Policy sync: no placeholder for {typeof(TPolicy).Name} ({e.Message}); the new policy is made on this machine only.", 28689);

            // Falls back to the original, which creates the policy on this machine only.
            return true;
        }

        creates.Add(new PendingCreate
        {
            request = nextRequest++,
            dialogType = __instance.GetType(),
            dialog = __instance,
            placeholder = placeholder
        });
        __result = placeholder;

        // The window receives the placeholder and the original does not run.
        return false;
    }

    /// <summary>A placeholder that copies another policy before it is sent remembers that policy.</summary>
    private static void CopyPrefix(Policy __instance, object[] __args)
    {
        var pending = creates.FirstOrDefault(x => x.placeholder == __instance && !x.sent);
        if (pending != null)
            pending.copyFrom = __args.Length != 0 ? __args[0] as Policy : null;
    }

    /// <summary>
    /// Sends the creations made during the frame, each with the policy it was copied from.
    /// </summary>
    private static Exception FrameFinalizer(Exception __exception)
    {
        foreach (var c in creates)
        {
            if (c.sent)
                continue;

            // Marked sent before writing, so a policy that cannot be encoded is not retried every
            // frame.
            c.sent = true;

            try
            {
                var w = new ByteWriter();
                w.WriteByte((byte)Op.Create);
                w.WriteString(c.dialogType.FullName);
                // Another placeholder exists only on this machine, so it is sent as no source.
                SyncSerializer.Write(w, IsPlaceholder(c.copyFrom) ? null : c.copyFrom);
                w.WriteInt(c.request);
                Session.SendCommand(Handler, w.ToArray());
            }
            catch (SyncSerializerException e)
            {
                PMPLog.Warning("Policy sync: the new policy could not be sent: " + e.Message);
            }
        }
        return __exception;
    }

    /// <summary>
    /// Deleting a policy is sent as a command; the deletion, or its refusal, happens when it comes back.
    /// </summary>
    private static bool DeletePrefix(Window __instance, object[] __args, ref AcceptanceReport __result)
    {
        if (!Lockstep.ShouldIntercept
            || __args[0] is not Policy p)
            return true;

        // A placeholder only exists on this machine, so there is nothing to send
        if (IsPlaceholder(p))
        {
            // Nothing is sent; the pending creation is not removed here.
            __result = AcceptanceReport.WasAccepted;
            return false;
        }

        // If the policy cannot be encoded, the original deletes it locally.
        if (!Send(Op.Delete, __instance.GetType(), p))
            return true;

        // Reported as accepted at once; the real result, or a refusal, comes with the command.
        __result = AcceptanceReport.WasAccepted;
        return false;
    }

    private static bool SetDefaultPrefix(Window __instance, object[] __args)
    {
        if (!Lockstep.ShouldIntercept || __args[0] is not Policy p)
            return true;

        // A placeholder cannot become the default; the call is dropped.
        if (IsPlaceholder(p))
            return false;

        // The original runs only when the command could not be sent.
        return !Send(Op.SetDefault, __instance.GetType(), p);
    }

    /// <summary>Sends a policy operation, false if the policy cannot be encoded (falls back to the per-machine copy).</summary>
    private static bool Send(Op op, Type dialogType, Policy policy)
    {
        try
        {
            var w = new ByteWriter();
            w.WriteByte((byte)op);
            w.WriteString(dialogType.FullName);
            SyncSerializer.Write(w, policy);
            Session.SendCommand(Handler, w.ToArray());

            return true;
        }
        catch (SyncSerializerException e)
        {
            PMPLog.Warning($"Policy sync: {op} could not be synced ({e.Message}). It ran on this machine only, which may desync.");
            return false;
        }
    }

    /// <summary>
    /// Watches the selected policy (and a drug policy's entries) while the window draws its
    /// contents, so edits made there are synced.
    /// </summary>
    private static void ContentsPrefix(Window __instance, out List<WatchSync.Snapshot> __state)
    {
        __state = null;
        if (!Lockstep.ShouldIntercept)
            return;

        // Placeholders are not watched, since no other machine has them.
        if (Selected(__instance) is not { } policy || IsPlaceholder(policy))
            return;

        var roots = new List<object> { policy };
        if (policy is DrugPolicy drugs)
            roots.AddRange(Entries(drugs));

        __state = WatchSync.Begin(roots.ToArray());
    }

    private static Exception ContentsFinalizer(Exception __exception, List<WatchSync.Snapshot> __state)
    {
        if (__state != null)
            WatchSync.End(__state);

        return __exception;
    }

    private static void Execute(SyncCommand cmd, ByteReader r)
    {
        var op = (Op)r.ReadByte();
        var dialogType = AccessTools.TypeByName(r.ReadString());
        var policy = SyncSerializer.Read(r) as Policy;

        // True only on the machine of the player who sent the command.
        var local = cmd.playerId == Session.LocalPlayerId;

        // A dialog type this machine does not have
        if (dialogType == null)
            return;

        switch (op)
        {
            // Every machine creates the policy and copies the sent source into it; the machine that
            // asked for it then selects it in place of its placeholder.
            case Op.Create:
            {
                var request = r.ReadInt();
                // Every machine creates the policy, so the policies stay the same across machines.
                var fresh = AccessTools.Method(dialogType, "CreateNewPolicy")?.Invoke(Instance(dialogType), null) as Policy;

                if (fresh != null && policy != null)
                    fresh.CopyFrom(policy);

                if (!local)
                    return;

                var pending = creates.FirstOrDefault(x => x.request == request);
                if (pending == null)
                    return;

                creates.Remove(pending);

                // The new policy is selected only if the window is still open and still shows the
                // placeholder, so a player who has moved on keeps their selection.
                if (fresh != null && Find.WindowStack.IsOpen(pending.dialog) && Selected(pending.dialog) == pending.placeholder)
                    Select(pending.dialog, fresh);
                return;
            }

            // Run on every machine: a refusal shows its reason to the player who asked, and an
            // accepted deletion clears the selection in windows showing the policy.
            case Op.Delete:
            {
                if (policy == null)
                    return;

                // Run on every machine, so every machine decides to accept or refuse in the same
                // way.
                var report = (AcceptanceReport)AccessTools.Method(dialogType, "TryDeletePolicy").Invoke(Instance(dialogType), [policy]);

                if (!report.Accepted)
                {
                    if (local && !report.Reason.NullOrEmpty())
                        Messages.Message(report.Reason, MessageTypeDefOf.RejectInput, historical: false);

                    return;
                }

                // Walks a copy of the window list; every policy window showing the deleted policy
                // loses its selection.
                foreach (var w in Find.WindowStack.Windows.ToList())
                    if (PolicyTypeOf(w.GetType()) != null && Selected(w) == policy)
                        Select(w, null);

                return;
            }

            case Op.SetDefault:
                if (policy != null)
                    AccessTools.Method(dialogType, "SetDefaultPolicy").Invoke(Instance(dialogType), [policy]);
                return;
        }
    }
}
