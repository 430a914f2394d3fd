using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace ProgressionMP.Sync
{
    // Other mods' windows change game state from the UI. Two things make those changes reach every
    // player. The methods of the window's own mod that its DoWindowContents calls, directly or
    // through its helpers and lambdas (button callbacks, float menu options), are registered as
    // user actions: a call made by a click is synced, and one made while drawing turns the method
    // local for good (SyncMethods.UserActionAllowed). And while such a window draws, the game
    // objects it holds in its fields are watched, so fields its widgets write are sent (WatchSync).
    public static class ModWindowWatch
    {
        /// <summary>
        /// How many calls deep the scan follows a window's helpers and lambdas.
        /// </summary>
        const int ScanDepth = 3;

        /// <summary>
        /// Per window type, its fields that can hold an object worth watching.
        /// </summary>
        static readonly Dictionary<Type, List<FieldInfo>> targetFields = new Dictionary<Type, List<FieldInfo>>();

        /// <summary>
        /// VanillaSync.Init runs this first, before any method is registered. The windows'
        /// actions and fields need no type beyond those the serializer already writes.
        /// </summary>
        public static void RegisterSerializers()
        {
        }

        public static void Init()
        {
            int windows = 0, actions = 0;
            foreach (Assembly asm in ILScan.ModAssemblies())
            {
                foreach (Type t in AccessTools.GetTypesFromAssembly(asm))
                {
                    if (t == null || t.ContainsGenericParameters || !typeof(Window).IsAssignableFrom(t)) continue;
                    MethodInfo draw = AccessTools.DeclaredMethod(t, "DoWindowContents");
                    if (draw == null || draw.IsAbstract || draw.GetMethodBody() == null) continue;
                    try
                    {
                        // The same priorities as WatchSync's own watched methods.
                        PMPMod.Harmony.Patch(draw,
                            prefix: new HarmonyMethod(typeof(ModWindowWatch), nameof(Prefix)) { priority = 800 },
                            finalizer: new HarmonyMethod(typeof(ModWindowWatch), nameof(Finalizer)) { priority = 0 });
                        windows++;
                    }
                    catch (Exception e)
                    {
                        PMPLog.Warning($"Mod window {t.FullName} is not watched: {e.Message}");
                    }
                    actions += RegisterActions(draw);
                }
            }
            PMPLog.Message($"Mod windows: {windows} watched, {actions} player actions registered.");
        }

        /// <summary>
        /// Walks the calls of DoWindowContents. A method of the window's own assembly that can be
        /// synced is registered as a user action; any other method of that assembly with a body
        /// (a helper, a lambda) is read in turn.
        /// </summary>
        static int RegisterActions(MethodInfo draw)
        {
            Assembly own = draw.DeclaringType.Assembly;
            var seen = new HashSet<MethodBase> { draw };
            var frontier = new List<MethodBase> { draw };
            int count = 0;
            for (int depth = 0; depth < ScanDepth && frontier.Count > 0; depth++)
            {
                var next = new List<MethodBase>();
                foreach (MethodBase m in frontier)
                {
                    ILScan.Visit(m, (member, op) =>
                    {
                        if (member is MethodInfo callee && callee.DeclaringType?.Assembly == own && seen.Add(callee)
                            && !SyncMethods.IsRegistered(callee))
                        {
                            if (IsAction(callee, own))
                            {
                                if (SyncMethods.RegisterUserAction(callee)) count++;
                            }
                            else if (!callee.IsAbstract && callee.GetMethodBody() != null)
                                next.Add(callee);
                        }
                        return false;
                    });
                }
                frontier = next;
            }
            return count;
        }

        /// <summary>
        /// The mod's own method that changes state: not a getter or operator, not compiler
        /// generated, not an override of a game method (the game calls those), and syncable.
        /// </summary>
        static bool IsAction(MethodInfo m, Assembly own)
        {
            if (m.IsSpecialName && !m.Name.StartsWith("set_")) return false;
            if (m.Name.Contains("<")) return false;
            if (m.GetBaseDefinition().DeclaringType?.Assembly != own) return false;
            return SyncMethods.CanSync(m);
        }

        static void Prefix(Window __instance, out List<WatchSync.Snapshot> __state)
        {
            __state = null;
            if (!Lockstep.ShouldIntercept) return;
            var settings = new List<object>();
            var modFieldsOnly = new List<object>();
            foreach (FieldInfo f in TargetFields(__instance.GetType()))
            {
                object v = f.GetValue(__instance);
                if (v == null) continue;
                // Settings objects are the player's choices through and through; of anything else
                // only the fields that mods declare are watched, since the game's own are synced
                // where they are changed.
                if (v is StorageSettings || SyncSerializer.IsPawnComponent(v.GetType())) settings.Add(v);
                else modFieldsOnly.Add(v);
            }
            if (settings.Count > 0 || modFieldsOnly.Count > 0)
                __state = WatchSync.BeginMixed(settings, modFieldsOnly);
        }

        static Exception Finalizer(Exception __exception, List<WatchSync.Snapshot> __state)
        {
            if (__state != null) WatchSync.End(__state);
            return __exception;
        }

        /// <summary>
        /// Instance fields of the window, up to Window itself, whose type the serializer can
        /// reference: things, comps, components, pawn trackers, storage settings and the like.
        /// </summary>
        static List<FieldInfo> TargetFields(Type t)
        {
            if (targetFields.TryGetValue(t, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type cur = t; cur != null && cur != typeof(Window); cur = cur.BaseType)
            {
                foreach (FieldInfo f in cur.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Type ft = f.FieldType;
                    if (ft.IsValueType || ft == typeof(string) || ft == typeof(object) || typeof(Def).IsAssignableFrom(ft)
                        || typeof(IEnumerable).IsAssignableFrom(ft) || !SyncSerializer.CanHandle(ft)) continue;
                    list.Add(f);
                }
            }
            targetFields[t] = list;
            return list;
        }
    }
}
