using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Verse;
using ProgressionMP.Sync;

namespace ProgressionMP.Compat
{
    // The registry of compatibility modules. Init creates every CompatModule subclass and keeps
    // those whose mod is running; each hook below is passed on to every active module in turn.
    // A module that throws from a hook is logged once and the other modules still get the call.
    public static class ModCompat
    {
        /// <summary>
        /// The modules whose mod is running and whose Init succeeded, in the order they were found.
        /// </summary>
        public static readonly List<CompatModule> Active = new List<CompatModule>();

        public static void Init()
        {
            Active.Clear();
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(CompatModule).Assembly))
            {
                if (t == null || t.IsAbstract || !typeof(CompatModule).IsAssignableFrom(t)) continue;
                CompatModule module = null;
                try
                {
                    module = (CompatModule)Activator.CreateInstance(t);
                    if (!IsModActive(module.PackageId)) continue;
                    // Init throwing means the mod's code is not what the module expects.
                    module.Init();
                }
                catch (Exception e)
                {
                    PMPLog.Warning($"{module?.Name ?? t.Name}: compatibility left off. {e}");
                    continue;
                }
                Active.Add(module);
            }
            if (Active.Count > 0)
                PMPLog.Message("Compatibility layers: " + string.Join(", ", Active.Select(m => m.Name)) + ".");
        }

        /// <summary>
        /// Whether a mod with this package id is running, ignoring case.
        /// </summary>
        public static bool IsModActive(string packageId) =>
            !string.IsNullOrEmpty(packageId)
            && LoadedModManager.RunningModsListForReading.Any(m => string.Equals(m.PackageId, packageId, StringComparison.OrdinalIgnoreCase));

        static void Each(string hook, Action<CompatModule> call)
        {
            foreach (CompatModule m in Active)
            {
                try { call(m); }
                catch (Exception e) { PMPLog.ErrorOnce($"{m.Name}: {hook} failed: {e}", m.GetType().GetHashCode() ^ hook.GetHashCode()); }
            }
        }

        public static void FrameUpdate() => Each("FrameUpdate", m => m.FrameUpdate());
        public static void BeforeSessionSave() => Each("BeforeSessionSave", m => m.BeforeSessionSave());
        public static void BeforeLoad() => Each("BeforeLoad", m => m.BeforeLoad());
        public static void AfterWorldLoaded() => Each("AfterWorldLoaded", m => m.AfterWorldLoaded());
        public static void OnPlayerLeft(int playerId) => Each("OnPlayerLeft", m => m.OnPlayerLeft(playerId));
        public static void BeginTick() => Each("BeginTick", m => m.BeginTick());
        public static void EndTick() => Each("EndTick", m => m.EndTick());
        public static void AbortTick() => Each("AbortTick", m => m.AbortTick());
        public static void BeginCommand(SyncCommand cmd) => Each("BeginCommand", m => m.BeginCommand(cmd));
        public static void EndCommand(SyncCommand cmd) => Each("EndCommand", m => m.EndCommand(cmd));

        public static void OnSessionEnded()
        {
            Each("OnSessionEnded", m => m.OnSessionEnded());
            // A client gets its own mod settings back once it no longer plays with the host's.
            ModSettingsMirror.RestoreOwn();
        }

        /// <summary>
        /// Things besides the selection whose gizmos a replayed click may come from, from every
        /// active module.
        /// </summary>
        public static IEnumerable<ISelectable> ExtraGizmoOwners() => Active.SelectMany(m => m.ExtraGizmoOwners()).ToList();

        /// <summary>
        /// The owner's gizmos as they are listed while every module's gizmo scope is open. The
        /// order is GetGizmos' own, which the replayed ordinals count on. The scopes are closed in
        /// reverse order before returning.
        /// </summary>
        public static IEnumerable<Gizmo> GizmosForReplay(ISelectable owner)
        {
            var undo = new List<Action>();
            try
            {
                foreach (CompatModule m in Active)
                {
                    try
                    {
                        Action close = m.BeginGizmoList(owner);
                        if (close != null) undo.Add(close);
                    }
                    catch (Exception e) { PMPLog.ErrorOnce($"{m.Name}: BeginGizmoList failed: {e}", m.GetType().GetHashCode() ^ 0x47495A); }
                }
                return owner.GetGizmos()?.ToList() ?? new List<Gizmo>();
            }
            finally
            {
                for (int i = undo.Count - 1; i >= 0; i--)
                {
                    try { undo[i](); }
                    catch (Exception e) { PMPLog.ErrorOnce("Closing a gizmo scope failed: " + e, 0x47495B); }
                }
            }
        }
    }
}
