using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ProgressionMP.Sync;

namespace ProgressionMP.Compat
{
    // Mods written for the Multiplayer mod declare their sync points with its public API: the
    // attributes [SyncMethod] and [SyncField], and calls such as MP.RegisterSyncMethod(typeof(T),
    // "Name") that only run when that mod is present. The bridge finds both kinds in the loaded
    // mods, by attribute name and by reading the IL of their registration calls, and registers
    // them with this mod's own sync: methods are synced calls and fields are watched while the UI
    // draws. Nothing of the API is called, so a mod's own copy of it never needs to be active.
    public static class MultiplayerApiBridge
    {
        private const string Api = "Multiplayer.API.";

        /// <summary>
        /// SyncContext flags (MapSelected, WorldSelected) that ask for the selection to travel with
        /// the call.
        /// </summary>
        private const int SelectionContext = 2 | 4;

        public static void Init()
        {
            int methods = 0, fields = 0, missed = 0;
            foreach (Assembly asm in ILScan.ModAssemblies())
            {
                // Only assemblies built against the API can use it.
                if (!asm.GetReferencedAssemblies().Any(a => a.Name.IndexOf("Multiplayer", StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;
                foreach (MethodBase m in ILScan.MethodsOf(asm))
                {
                    if (m is MethodInfo mi && ApiAttribute(mi, "SyncMethodAttribute") is CustomAttributeData a)
                        Count(RegisterMethod(mi, ContextOf(a)), ref methods, ref missed);
                    foreach (var (type, name, call) in ILScan.TypeNameCalls(m, IsRegistration))
                    {
                        if (call.Name == "RegisterSyncField")
                            Count(WatchField(AccessTools.Field(type, name), type, name), ref fields, ref missed);
                        else
                            Count(RegisterMethod(MethodNamed(type, name), 0), ref methods, ref missed);
                    }
                }
                foreach (Type t in AccessTools.GetTypesFromAssembly(asm))
                {
                    if (t == null) continue;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (ApiAttribute(f, "SyncFieldAttribute") != null)
                            Count(WatchField(f, t, f.Name), ref fields, ref missed);
                }
            }
            if (methods + fields + missed > 0)
                PMPLog.Message($"Multiplayer API: {methods} sync methods and {fields} sync fields registered{(missed > 0 ? $", {missed} could not be used" : "")}.");
        }

        /// <summary>
        /// null means already registered, which counts neither way.
        /// </summary>
        private static void Count(bool? done, ref int ok, ref int missed)
        {
            if (done == true) ok++;
            else if (done == false) missed++;
        }

        private static bool IsRegistration(MethodBase callee) =>
            callee.DeclaringType?.FullName == Api + "MP" && (callee.Name == "RegisterSyncMethod" || callee.Name == "RegisterSyncField");

        private static CustomAttributeData ApiAttribute(MemberInfo member, string name)
        {
            try { return member.GetCustomAttributesData().FirstOrDefault(a => a.AttributeType.FullName == Api + name); }
            catch { return null; }
        }

        /// <summary>
        /// The attribute's context field, a SyncContext flag set; 0 when not given.
        /// </summary>
        private static int ContextOf(CustomAttributeData a)
        {
            foreach (CustomAttributeNamedArgument arg in a.NamedArguments)
                if (arg.MemberName == "context" && arg.TypedValue.Value != null)
                    return Convert.ToInt32(arg.TypedValue.Value);
            return 0;
        }

        /// <summary>
        /// As the API does, a property name means its setter. An overloaded name is left out: the
        /// registration call names the argument types, which the IL scan does not read.
        /// </summary>
        private static MethodInfo MethodNamed(Type type, string name)
        {
            if (type == null || name == null) return null;
            MethodInfo setter = AccessTools.PropertySetter(type, name);
            if (setter != null) return setter;
            try { return AccessTools.Method(type, name); }
            catch (AmbiguousMatchException)
            {
                PMPLog.Warning($"Multiplayer API: {type.Name}.{name} has overloads; it is not synced.");
                return null;
            }
        }

        private static bool? RegisterMethod(MethodInfo m, int context)
        {
            if (m == null) return false;
            if (SyncMethods.IsRegistered(m)) return null;
            return (context & SelectionContext) != 0 ? SyncMethods.RegisterWithSelection(m) : SyncMethods.Register(m);
        }

        private static bool WatchField(FieldInfo f, Type type, string name)
        {
            if (WatchSync.WatchField(f)) return true;
            PMPLog.Warning($"Multiplayer API: field {type?.Name}.{name} cannot be watched; it is not synced.");
            return false;
        }
    }
}
