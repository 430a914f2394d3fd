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
    public static class ModCompat
    {
        /// <summary>
        /// The modules whose mod is running and whose Init succeeded, in the order they were found.
        /// </summary>
        public static readonly List<CompatModule> Active = new List<CompatModule>();

        public static void Init()
        {
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(CompatModule).Assembly))
            {
                if (t.IsAbstract || !typeof(CompatModule).IsAssignableFrom(t)) continue;
                var module = (CompatModule)Activator.CreateInstance(t);
                if (!IsModActive(module.PackageId)) continue;
                try
                {
                    // Init throwing means the mod's code is not what the module expects.
                    module.Init();
                }
                catch (Exception e)
                {
                    PMPLog.Warning($"{module.Name}: compatibility left off. {e}");
                    continue;
                }
                Active.Add(module);
            }
        }

        /// <summary>
        /// Whether a mod with this package id is running, ignoring case.
        /// </summary>
        public static bool IsModActive(string packageId) =>
            LoadedModManager.RunningModsListForReading.Any(m => string.Equals(m.PackageId, packageId, StringComparison.OrdinalIgnoreCase));

        static void Each(Action<CompatModule> call)
        {
            foreach (CompatModule m in Active) call(m);
        }

        public static void FrameUpdate() => Each(m => m.FrameUpdate());
        public static void BeforeSessionSave() => Each(m => m.BeforeSessionSave());
        public static void BeforeLoad() => Each(m => m.BeforeLoad());
        public static void AfterWorldLoaded() => Each(m => m.AfterWorldLoaded());
        public static void OnPlayerLeft(int playerId) => Each(m => m.OnPlayerLeft(playerId));
        public static void BeginTick() => Each(m => m.BeginTick());
        public static void EndTick() => Each(m => m.EndTick());
        public static void AbortTick() => Each(m => m.AbortTick());
        public static void BeginCommand(SyncCommand cmd) => Each(m => m.BeginCommand(cmd));
        public static void EndCommand(SyncCommand cmd) => Each(m => m.EndCommand(cmd));

        public static void OnSessionEnded()
        {
            Each(m => m.OnSessionEnded());
            // A client gets its own mod settings back once it no longer plays with the host's.
            ModSettingsMirror.RestoreOwn();
        }

        /// <summary>
        /// Things besides the selection whose gizmos a replayed click may come from, from every
        /// active module.
        /// </summary>
        public static IEnumerable<ISelectable> ExtraGizmoOwners() => Active.SelectMany(m => m.ExtraGizmoOwners());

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
                    Action close = m.BeginGizmoList(owner);
                    if (close != null) undo.Add(close);
                }
                return owner.GetGizmos().ToList();
            }
            finally
            {
                for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            }
        }
    }
}
