using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ProgressionMP.Net;
using UnityEngine;
using Verse;

namespace ProgressionMP.Sync
{
    // Whole-method sync. A Harmony prefix on each registered method sends the call as a
    // command instead of running it locally; the command handler then runs it on every
    // machine.
    public static class SyncMethods
    {
        /// <summary>
        /// Commands are routed by this name, so it must be identical on every machine.
        /// </summary>
        public const string Handler = "m";

        // Synced methods by key (declaring type's FullName, method name and parameter
        // types), and the key of each synced method.
        static readonly Dictionary<string, MethodBase> byKey = new Dictionary<string, MethodBase>();
        static readonly Dictionary<MethodBase, string> keyOf = new Dictionary<MethodBase, string>();
        /// <summary>
        /// Hashes of keys that have already been warned about.
        /// </summary>
        static readonly HashSet<int> warned = new HashSet<int>();

        // Methods that send the inspect selection along with the call.
        static readonly HashSet<MethodBase> withSelection = new HashSet<MethodBase>();

        // Methods that are only synced while their calls look like a player's action.
        static readonly HashSet<MethodBase> userActions = new HashSet<MethodBase>();

        // User actions found to run as window code; these are no longer synced.
        static readonly HashSet<MethodBase> passive = new HashSet<MethodBase>();

        // Per method: start of the current two-second window and the calls counted in it.
        static readonly Dictionary<MethodBase, (int start, int count)> actionRate = new Dictionary<MethodBase, (int, int)>();

        static SyncMethods()
        {
            // The handler is registered the first time this class is used.
            CommandHandlers.Register(Handler, Execute);
        }

        public static int Count => byKey.Count;
        public static bool IsRegistered(MethodBase m) => m != null && keyOf.ContainsKey(m);

        // Registers a method that is synced only while it is called by a player's action.
        public static bool RegisterUserAction(MethodBase m)
        {
            if (!Register(m))
            {
                return false;
            }
            // This flag is set only when Register succeeded.
            userActions.Add(m);
            return true;
        }

        // A user action is synced unless it runs during a repaint or layout event, or more
        // than ten times within two seconds; once either happens it stays local for good.
        static bool UserActionAllowed(MethodBase m)
        {
            if (passive.Contains(m))
            {
                return false;
            }
            var evt = Event.current;
            string why = null;
            // Unity runs GUI code for Layout and Repaint events on every frame. A call made during
            // them comes from drawing, not from a click.
            if (evt != null && (evt.type == EventType.Repaint || evt.type == EventType.Layout))
            {
                why = "it also runs while the window draws";
            }
            else
            {
                int now = Environment.TickCount;
                actionRate.TryGetValue(m, out var rate);
                // The window restarts once more than 2000 ms have passed since its start. The
                // eleventh call inside one window makes the method passive.
                if (now - rate.start > 2000)
                {
                    rate = (start: now, count: 0);
                }
                rate.count++;
                actionRate[m] = rate;
                if (rate.count > 10)
                {
                    why = "it is called many times in a row";
                }
            }
            if (why == null)
            {
                return true;
            }
            // Passive lasts for the rest of the session. One burst of calls stops syncing of that
            // method for good, even for later real clicks.
            passive.Add(m);
            PMPLog.Message($"{m.DeclaringType?.Name}.{m.Name} is no longer synced from mod windows: {why}, so it is window code, not a player action.");
            return false;
        }

        public static string Key(MethodBase m)
        {
            // Every machine must build the same key, because Execute finds the method only by it.
            // For example, Run(int, string) on type A.B gives
            // "A.B:Run(System.Int32,System.String)", and a method with no parameters ends in "()".
            return $"{m.DeclaringType.FullName}:{m.Name}({string.Join(",", m.GetParameters().Select(p => p.ParameterType.FullName))})";
        }

        public static bool Register(Type type, string methodName, Type[] args = null)
        {
            var m = args == null ? AccessTools.Method(type, methodName)
                                 : AccessTools.Method(type, methodName, args);
            if (m == null)
            {
                PMPLog.Warning($"Sync target not found: {type?.FullName}.{methodName}");
                return false;
            }
            return Register(m);
        }

        // Registers the setter of a property.
        public static bool RegisterSetter(Type type, string property)
        {
            var m = AccessTools.PropertySetter(type, property);
            if (m == null)
            {
                PMPLog.Warning($"Sync setter not found: {type?.FullName}.{property}");
                return false;
            }
            return Register(m);
        }

        // Whether a method's signature and declaring type allow it to be synced.
        public static bool CanSync(MethodInfo m)
        {
            // Generic or abstract methods cannot be patched and replayed as one fixed method.
            if (m == null || m.IsAbstract || m.ContainsGenericParameters)
            {
                return false;
            }
            if (m.ReturnType != typeof(void) && m.ReturnType != typeof(bool))
            {
                return false;
            }
            if (m.GetParameters().Any(p => p.IsOut || p.ParameterType.IsByRef || !SyncSerializer.CanHandle(p.ParameterType)))
            {
                return false;
            }
            if (m.IsStatic)
            {
                return true;
            }
            var t = m.DeclaringType;
            return typeof(InspectTabBase).IsAssignableFrom(t)
                || typeof(Thing).IsAssignableFrom(t)
                || typeof(ThingComp).IsAssignableFrom(t)
                || typeof(Verb).IsAssignableFrom(t)
                || (SyncSerializer.CanHandle(t) && t != typeof(object));
        }

        // Like Register, but the inspect selection is sent with the call and applied
        // around it on every machine.
        public static bool RegisterWithSelection(MethodBase m)
        {
            if (!Register(m))
            {
                return false;
            }
            withSelection.Add(m);
            return true;
        }

        public static bool Register(MethodBase m)
        {
            // A method already registered is refused. Because of this, RegisterUserAction and
            // RegisterWithSelection cannot add their flag to an existing registration.
            if (m == null || keyOf.ContainsKey(m))
            {
                return false;
            }
            // A method with no body can only be patched if it is virtual. Abstract methods are
            // always refused.
            if (m.IsAbstract || (m.GetMethodBody() == null && !m.IsVirtual))
            {
                return false;
            }
            // Hard stop on non-serializable params at registration time.
            foreach (var p in m.GetParameters())
            {
                if (p.ParameterType.IsByRef || p.IsOut || !SyncSerializer.CanHandle(p.ParameterType))
                {
                    PMPLog.Warning($"Cannot sync {m.DeclaringType.Name}.{m.Name}: parameter '{p.Name}' of type {p.ParameterType.Name} is not serializable.");
                    return false;
                }
            }

            var retType = (m as MethodInfo)?.ReturnType ?? typeof(void);
            string pre;
            if (m.IsStatic)
            {
                pre = retType == typeof(bool) ? nameof(PrefixStaticBool) : nameof(PrefixStatic);
            }
            else
            {
                pre = retType == typeof(bool) ? nameof(PrefixBool) : nameof(Prefix);
            }
            // This is checked before patching, so a method with an unsupported return type is
            // never patched.
            if (retType != typeof(void) && retType != typeof(bool))
            {
                PMPLog.Warning($"Cannot sync {m.DeclaringType.Name}.{m.Name}: return type {retType.Name} is not supported.");
                return false;
            }

            try
            {
                // Prefix First lets the send-and-skip decision come before other prefixes act.
                // Finalizer Last ends the guard after the other finalizers have run.
                PMPMod.Harmony.Patch(m,
                    prefix: new HarmonyMethod(typeof(SyncMethods), pre) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(SyncMethods), nameof(GuardFinalizer)) { priority = Priority.Last });
            }
            catch (Exception e)
            {
                PMPLog.Warning($"Failed to patch {m.DeclaringType.Name}.{m.Name}: {e.Message}");
                return false;
            }
            // The method is recorded only after patching succeeds, so a failed patch leaves
            // nothing registered.
            var key = Key(m);
            byKey[key] = m;
            keyOf[m] = key;
            return true;
        }

        static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod, out InterceptGuard __state)
        {
            return !Intercept(__instance, __args, __originalMethod, out __state);
        }
        static bool PrefixBool(object __instance, object[] __args, MethodBase __originalMethod, ref bool __result, out InterceptGuard __state)
        {
            if (!Intercept(__instance, __args, __originalMethod, out __state))
            {
                return true;
            }
            // The caller sees true as soon as the call is sent, before it has run anywhere.
            __result = true;
            return false;
        }
        static bool PrefixStatic(object[] __args, MethodBase __originalMethod, out InterceptGuard __state)
        {
            return !Intercept(null, __args, __originalMethod, out __state);
        }
        static bool PrefixStaticBool(object[] __args, MethodBase __originalMethod, ref bool __result, out InterceptGuard __state)
        {
            if (!Intercept(null, __args, __originalMethod, out __state))
            {
                return true;
            }
            __result = true;
            return false;
        }

        // Returns true when the call was sent and the local body must not run.
        static bool Intercept(object instance, object[] args, MethodBase method, out InterceptGuard guard)
        {
            guard = null;
            // When interception is off, for example during replay, the body runs as usual and no
            // guard is opened.
            if (!Lockstep.ShouldIntercept)
            {
                return false;
            }
            // The guard is opened before sending. When the call is sent, it is handed to
            // GuardFinalizer through __state and ended there, after the skipped body.
            var g = InterceptGuard.Begin(instance);
            if (!TrySend(instance, args, method))
            {
                // Not sent, so the body runs locally.
                g.End();
                return false;
            }
            guard = g;
            return true;
        }

        static Exception GuardFinalizer(Exception __exception, InterceptGuard __state)
        {
            __state?.End();
            // Unchanged: swallowing the exception here would hide errors that escape a
            // synced method's body.
            return __exception;
        }

        static bool TrySend(object instance, object[] args, MethodBase method)
        {
            // A user action is not sent unless it looks like a player started it.
            if (userActions.Contains(method) && !UserActionAllowed(method))
            {
                return false;
            }
            if (!keyOf.TryGetValue(method, out var name))
            {
                // The fallback covers a method that was patched but never recorded. Execute cannot
                // find such a key in byKey and logs it as unknown.
                name = Key(method);
            }
            try
            {
                // The write order is name, then target (or tab type and selection), then the
                // selection if needed, then the arguments in parameter order. Execute reads them
                // back in that same order, so both sides must change together.
                var w = new ByteWriter();
                w.WriteString(name);
                if (!method.IsStatic)
                {
                    // An inspect tab is sent by its type name, together with the current
                    // selection.
                    if (instance is InspectTabBase)
                    {
                        w.WriteString(instance.GetType().FullName);
                        SelectionContext.Write(w);
                    }
                    else
                    {
                        SyncSerializer.Write(w, instance, null);
                    }
                }
                if (withSelection.Contains(method) && !(instance is InspectTabBase))
                {
                    SelectionContext.Write(w);
                }
                var ps = method.GetParameters();
                for (int i = 0; i < ps.Length; i++)
                {
                    SyncSerializer.Write(w, args[i], ps[i].ParameterType);
                }
                Session.SendCommand(Handler, w.ToArray());
                return true;
            }
            catch (SyncSerializerException e)
            {
                // Each key is warned about once. Returning false makes the body run on this
                // machine only.
                if (warned.Add(name.GetHashCode()))
                {
                    if (userActions.Contains(method))
                    {
                        PMPLog.Message($"{method.DeclaringType.Name}.{method.Name} was called on something the other players do not have ({e.Message}); it ran on this PC only.");
                    }
                    else
                    {
                        PMPLog.Warning($"Could not sync {method.DeclaringType.Name}.{method.Name} ({e.Message}). It ran locally only, which may desync.");
                    }
                }
                return false;
            }
        }

        static void Execute(SyncCommand cmd, ByteReader r)
        {
            string name = r.ReadString();
            if (!byKey.TryGetValue(name, out var method))
            {
                PMPLog.ErrorOnce("Unknown synced method " + name, name.GetHashCode());
                return;
            }
            SelectionContext.Data selData = null;
            object target = null;
            if (!method.IsStatic && typeof(InspectTabBase).IsAssignableFrom(method.DeclaringType))
            {
                // The tab instance is looked up on this machine by its type.
                var tabType = AccessTools.TypeByName(r.ReadString()) ?? method.DeclaringType;
                selData = SelectionContext.Read(r);
                // The tab type comes from the sender's type name. If that name does not resolve
                // here, the method's declaring type is used.
                target = InspectTabManager.GetSharedInstance(tabType);
            }
            else if (!method.IsStatic)
            {
                target = SyncSerializer.Read(r, method.DeclaringType);
            }
            if (withSelection.Contains(method) && selData == null)
            {
                selData = SelectionContext.Read(r);
            }
            if (!method.IsStatic && target == null)
            {
                // The target no longer exists on this machine, so the call is skipped.
                PMPLog.Warning($"Synced call {method.DeclaringType.Name}.{method.Name} skipped: its target no longer exists.");
                return;
            }
            var ps = method.GetParameters();
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                args[i] = SyncSerializer.ConvertForField(SyncSerializer.Read(r, ps[i].ParameterType), ps[i].ParameterType);
            }
            if (selData == null)
            {
                // Exceptions from the body reach the command handler wrapped in
                // TargetInvocationException.
                method.Invoke(target, args);
                return;
            }
            // The sent selection is applied only for the duration of the call and is undone when
            // the scope is disposed.
            using (SelectionContext.Apply(selData))
            {
                method.Invoke(target, args);
            }
        }
    }

    // Thrown when a value cannot be serialized for a sync call.
    public class SyncSerializerException : Exception
    {
        public SyncSerializerException(string msg) : base(msg) { }
    }
}
