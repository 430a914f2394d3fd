/*
 * Turns designator use into sync commands. Harmony prefixes on each DesignateSingleCell,
 * DesignateMultiCell and DesignateThing declared by Designator or its subclasses stop the local
 * call when Lockstep.ShouldIntercept holds. Instead they send the designator type, its placed def,
 * a snapshot of supported fields, the selection, the map and the argument. Execute reads that
 * layout back and finds a matching designator among the category and reverse designators, or
 * constructs one. It copies the sent field values onto it, switches the current map, applies the
 * selection and runs the call, then restores the designator's own fields and the previous map. An
 * InterceptGuard begun by a prefix is ended at once when sending fails, or otherwise by the
 * finalizer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ProgressionMP.Net;
using RimWorld;
using Verse;

namespace ProgressionMP.Sync
{
    // Hub for synchronized designator clicks: a local Designate* call is sent as a sync
    // command instead of running, and every peer replays it with the sender's designator
    // type, identity def, field values, selection and map.
    public static class DesignatorSync
    {
        private const string Handler = "d";

        /// <summary>
        /// Written as the first payload byte; it selects which Designate* call Execute replays.
        /// </summary>
        private enum Op : byte { SingleCell, MultiCell, Thing }
        /// <summary>
        /// Per-type field lists, built once per designator type and reused by the writing, reading,
        /// snapshot and restore code.
        /// </summary>
        private static readonly Dictionary<Type, List<FieldInfo>> instanceFields =
            new Dictionary<Type, List<FieldInfo>>();
        private static readonly Dictionary<Type, List<FieldInfo>> staticFields =
            new Dictionary<Type, List<FieldInfo>>();

        public static void Init()
        {
            CommandHandlers.Register(Handler, Execute);
            // Priority.First runs these prefixes before other prefixes on the same methods, and
            // the finalizer is set to run last.
            var preSingleCell = new HarmonyMethod(typeof(DesignatorSync), nameof(PrefixSingleCell)) { priority = Priority.First };
            var preMultiCell = new HarmonyMethod(typeof(DesignatorSync), nameof(PrefixMultiCell)) { priority = Priority.First };
            var preThing = new HarmonyMethod(typeof(DesignatorSync), nameof(PrefixThing)) { priority = Priority.First };
            var fin = new HarmonyMethod(typeof(DesignatorSync), nameof(GuardFinalizer)) { priority = Priority.Last };
            int count = 0;
            // Designator itself is included so that its own declared methods are patched as well.
            IEnumerable<Type> types = GenTypes.AllSubclasses(typeof(Designator)).Concat(new[] { typeof(Designator) });
            foreach (Type t in types)
            {
                count += PatchDeclared(t, nameof(Designator.DesignateSingleCell), new[] { typeof(IntVec3) }, preSingleCell, fin);
                count += PatchDeclared(t, nameof(Designator.DesignateMultiCell), new[] { typeof(IEnumerable<IntVec3>) }, preMultiCell, fin);
                count += PatchDeclared(t, nameof(Designator.DesignateThing), new[] { typeof(Thing) }, preThing, fin);
            }

            PMPLog.Message($"Designator sync: {count} methods patched.");
        }

        // Patches only what the type declares itself, so an inherited Designate* method is
        // not wrapped again for every subclass.
        private static int PatchDeclared(Type type, string name, Type[] args, HarmonyMethod prefix, HarmonyMethod finalizer)
        {
            MethodInfo m = AccessTools.DeclaredMethod(type, name, args);
            // Abstract methods and methods without an IL body cannot be patched, so they are
            // skipped and count zero.
            if (m is null || m.IsAbstract || m.GetMethodBody() is null)
            {
                return 0;
            }

            try
            {
                PMPMod.Harmony.Patch(m, prefix: prefix, finalizer: finalizer);
                return 1;
            }
            catch (Exception e)
            {
                // A failed patch is logged and not counted, and patching carries on with the
                // remaining methods.
                PMPLog.Warning($"Designator patch failed {type.Name}.{name}: {e.Message}");
                return 0;
            }
        }

        private static bool PrefixSingleCell(Designator __instance, object[] __args, out InterceptGuard __state) => Intercept(__instance, Op.SingleCell, __args[0], out __state);
        /// <summary>
        /// The cell sequence is copied into a list here, so it is enumerated once before
        /// serialization; a null argument stays null.
        /// </summary>
        private static bool PrefixMultiCell(Designator __instance, object[] __args, out InterceptGuard __state) => Intercept(__instance, Op.MultiCell, (__args[0] as IEnumerable<IntVec3>)?.ToList(), out __state);
        private static bool PrefixThing(Designator __instance, object[] __args, out InterceptGuard __state) => Intercept(__instance, Op.Thing, __args[0], out __state);

        private static bool Intercept(Designator des, Op op, object arg, out InterceptGuard guard)
        {
            guard = null;
            // Outside interception the original runs normally and no guard is created.
            if (!Lockstep.ShouldIntercept) return true;
            InterceptGuard started = InterceptGuard.Begin(des);
            // When serialization fails, the guard is ended at once and the original runs locally,
            // so the click still has an effect.
            if (!Send(des, op, arg))
            {
                started.End();
                return true;
            }

            // Passing the guard through __state lets GuardFinalizer end it after the skipped
            // original, even when an exception is thrown.
            guard = started;
            return false;
        }

        private static Exception GuardFinalizer(Exception __exception, InterceptGuard __state)
        {
            __state?.End();
            // The exception is returned unchanged, so errors still propagate after the guard ends.
            return __exception;
        }

        // Payload: op, type, identity def, field snapshot, selection context, map, argument.
        private static bool Send(Designator des, Op op, object arg)
        {
            try
            {
                var w = new ByteWriter();
                w.WriteByte((byte)op);
                w.WriteString(des.GetType().FullName);
                // The defName is also sent as text, so a receiver whose database lacks the def can
                // still name it in its warning.
                w.WriteString(IdentityDef(des)?.defName ?? "");
                SyncSerializer.Write(w, IdentityDef(des));
                WriteFields(w, des);
                SelectionContext.Write(w);
                w.WriteInt(Find.CurrentMap?.uniqueID ?? -1);
                SyncSerializer.Write(w, arg);
                Session.SendCommand(Handler, w.ToArray());
                return true;
            }
            catch (SyncSerializerException e)
            {
                // Warned once per designator type, keyed on the type's hash code.
                PMPLog.WarningOnce("Could not sync designator " + des.GetType().Name + ": " + e.Message, des.GetType().GetHashCode());
                return false;
            }
        }

        private static void Execute(SyncCommand cmd, ByteReader r)
        {
            // Reads in exactly the order Send wrote.
            var op = (Op)r.ReadByte();
            Type desType = SyncSerializer.ResolveType(r.ReadString());
            string defName = r.ReadString();
            var def = SyncSerializer.Read(r) as BuildableDef;
            List<(FieldInfo f, object v)> fieldValues = ReadFields(r, desType);
            SelectionContext.Data sel = SelectionContext.Read(r);
            Map map = SyncSerializer.FindMap(r.ReadInt());
            object arg = SyncSerializer.Read(r);
            // Commands whose designator type or map does not resolve on this peer are dropped.
            if (desType is null || map is null) return;
            // A non-empty defName with no resolved def means the sender used a def this game
            // lacks; an empty defName marks a designator with no identity def.
            if (def is null && defName.Length > 0)
            {
                PMPLog.Warning((Session.PlayerName(cmd.playerId) ?? "A player") + " placed " + defName +
                    ", which this game does not have: the players' game data differs (different mod versions or Cherry Picker settings).");
                return;
            }

            Designator des = FindOrCreate(desType, def);
            if (des is null)
            {
                PMPLog.Warning("Could not recreate designator " + desType.FullName);
                return;
            }

            Map previousMap = Current.Game.CurrentMap;
            // The designator may be one the local player also uses, so its fields are backed up
            // before the sender's values overwrite them and are put back in finally.
            List<(FieldInfo f, object v)> backup = Snapshot(des);
            try
            {
                // The current map is switched by list index for the call; the previous map is
                // restored only if it is still in Find.Maps.
                Current.Game.currentMapIndex = (sbyte)Find.Maps.IndexOf(map);
                using (SelectionContext.Apply(sel))
                {
                    ApplyFields(des, fieldValues);
                    switch (op)
                    {
                        case Op.SingleCell:
                            // Single cells and things are rechecked with CanDesignate* on the
                            // receiver and skipped when refused, while cell lists go straight to
                            // DesignateMultiCell.
                            if (arg is IntVec3 cell && des.CanDesignateCell(cell).Accepted) des.DesignateSingleCell(cell);
                            break;
                        case Op.MultiCell:
                            // Cells are recovered from whatever sequence the serializer produced,
                            // keeping only the IntVec3 items.
                            if (arg is IEnumerable cells) des.DesignateMultiCell(cells.Cast<object>().OfType<IntVec3>().ToList());
                            break;
                        case Op.Thing:
                            if (arg is Thing thing && des.CanDesignateThing(thing).Accepted) des.DesignateThing(thing);
                            break;
                    }
                }
            }
            finally
            {
                Restore(des, backup);
                if (previousMap != null && Find.Maps.Contains(previousMap))
                {
                    Current.Game.currentMapIndex = (sbyte)Find.Maps.IndexOf(previousMap);
                }
            }
        }

        /// <summary>
        /// Only Designator_Place subclasses have an identity def, their PlacingDef; all others give
        /// null.
        /// </summary>
        private static BuildableDef IdentityDef(Designator des) => (des as Designator_Place)?.PlacingDef;

        private static Designator FindOrCreate(Type type, BuildableDef identity)
        {
            // An existing designator of the exact type is preferred; when an identity def was
            // sent, it must also place that same def.
            foreach (Designator d in AllKnownDesignators())
            {
                if (d.GetType() == type && (identity is null || IdentityDef(d) == identity)) return d;
            }

            try
            {
                // Otherwise a new instance is built with the BuildableDef constructor when there
                // is an identity def, or else the parameterless one; the result is null if neither
                // exists or construction throws.
                if (identity is not null && AccessTools.Constructor(type, new[] { typeof(BuildableDef) }) is not null)
                {
                    return (Designator)Activator.CreateInstance(type, identity);
                }

                if (AccessTools.Constructor(type, Type.EmptyTypes) is not null) return (Designator)Activator.CreateInstance(type);
            }
            catch (Exception e)
            {
                PMPLog.Warning("Designator " + type.Name + " construction failed: " + e.Message);
            }

            return null;
        }

        // Standard designators are category lists (designator dropdown entries are nested);
        // reverse designators come from the database.
        private static IEnumerable<Designator> AllKnownDesignators()
        {
            // Category designators are expanded through Flatten, and reverse designators are
            // appended after them.
            foreach (DesignationCategoryDef c in DefDatabase<DesignationCategoryDef>.AllDefsListForReading)
            {
                foreach (Designator d in c.AllResolvedDesignators)
                {
                    foreach (Designator x in Flatten(d))
                    {
                        yield return x;
                    }
                }
            }

            foreach (Designator d in Find.ReverseDesignatorDatabase.AllDesignators)
            {
                yield return d;
            }
        }

        /// <summary>
        /// Depth-first with each parent before its children, so dropdowns nested to any depth are
        /// reached.
        /// </summary>
        internal static IEnumerable<Designator> Flatten(Designator d)
        {
            yield return d;
            if (d is Designator_Dropdown dd)
            {
                foreach (Designator child in dd.Elements)
                {
                    foreach (Designator x in Flatten(child))
                    {
                        yield return x;
                    }
                }
            }
        }

        // Walks up to (not into) Designator; readonly fields and caches are left out.
        private static List<FieldInfo> InstanceFields(Type t)
        {
            if (instanceFields.TryGetValue(t, out List<FieldInfo> cached))
            {
                return cached;
            }

            var list = new List<FieldInfo>();
            for (Type at = t; at != null && at != typeof(Designator); at = at.BaseType)
            {
                foreach (FieldInfo f in at.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // The cache filter is case-sensitive on "cache" and "Cache", and only field
                    // types accepted by Supported are kept.
                    if (!f.IsInitOnly && !f.Name.Contains("cache") && !f.Name.Contains("Cache") && Supported(f.FieldType)) list.Add(f);
                }
            }

            // Sorting by declaring type name plus field name gives every peer the same order,
            // whatever order reflection returns.
            list.Sort((a, b) => string.CompareOrdinal(a.DeclaringType.Name + a.Name, b.DeclaringType.Name + b.Name));
            instanceFields[t] = list;
            return list;
        }

        private static List<FieldInfo> StaticFields(Type t)
        {
            if (staticFields.TryGetValue(t, out List<FieldInfo> cached))
            {
                return cached;
            }

            var list = new List<FieldInfo>();
            for (Type at = t; at != null && at != typeof(Designator); at = at.BaseType)
            {
                foreach (FieldInfo f in at.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Static fields are synced as well; constants, readonly fields, names
                    // containing lowercase "cache" and names starting with "tmp" are excluded.
                    if (!f.IsInitOnly && !f.IsLiteral && !f.Name.Contains("cache") && !f.Name.StartsWith("tmp") && Supported(f.FieldType)) list.Add(f);
                }
            }

            list.Sort((a, b) => string.CompareOrdinal(a.DeclaringType.Name + a.Name, b.DeclaringType.Name + b.Name));
            staticFields[t] = list;
            return list;
        }

        /// <summary>
        /// Only primitives, enums, Rot4 and references to Def, Area, Zone, Thing or Precept pass;
        /// other field types, such as collections or IntVec3, are never sent.
        /// </summary>
        private static bool Supported(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(Rot4) || typeof(Def).IsAssignableFrom(t) ||
            typeof(Area).IsAssignableFrom(t) || typeof(Zone).IsAssignableFrom(t) || typeof(Thing).IsAssignableFrom(t) || typeof(Precept).IsAssignableFrom(t);

        private static void WriteFields(ByteWriter w, Designator des)
        {
            List<FieldInfo> instance = InstanceFields(des.GetType());
            List<FieldInfo> statics = StaticFields(des.GetType());
            // A single count covers both lists, and each field is written as its declaring type
            // name, a dot and its field name, followed by its value.
            w.WriteInt(instance.Count + statics.Count);
            foreach (FieldInfo f in instance)
            {
                w.WriteString(f.DeclaringType.Name + "." + f.Name);
                SyncSerializer.Write(w, f.GetValue(des));
            }

            foreach (FieldInfo f in statics)
            {
                w.WriteString(f.DeclaringType.Name + "." + f.Name);
                SyncSerializer.Write(w, f.GetValue(null));
            }
        }

        private static List<(FieldInfo f, object v)> ReadFields(ByteReader r, Type t)
        {
            int n = r.ReadInt();
            var values = new List<(FieldInfo f, object v)>();
            // Names are matched against this peer's own field lists; an unmatched name still has
            // its value read with no field type, so the reader stays aligned, and the value is
            // then discarded.
            List<FieldInfo> known = t is null ? new List<FieldInfo>() : InstanceFields(t).Concat(StaticFields(t)).ToList();
            for (int i = 0; i < n; i++)
            {
                string name = r.ReadString();
                FieldInfo f = known.FirstOrDefault(x => x.DeclaringType.Name + "." + x.Name == name);
                object v = SyncSerializer.Read(r, f?.FieldType);
                if (f != null) values.Add((f, v));
            }

            return values;
        }

        private static void ApplyFields(Designator des, List<(FieldInfo f, object v)> values)
        {
            foreach ((FieldInfo f, object v) in values)
            {
                try
                {
                    // ConvertForField adapts the decoded value to the field type; a field that
                    // fails is logged and the remaining fields are still applied.
                    f.SetValue(f.IsStatic ? null : des, SyncSerializer.ConvertForField(v, f.FieldType));
                }
                catch (Exception e)
                {
                    PMPLog.Warning("Designator field " + f.Name + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Captures the current values of the same instance and static fields that WriteFields
        /// sends.
        /// </summary>
        private static List<(FieldInfo f, object v)> Snapshot(Designator des) =>
            InstanceFields(des.GetType()).Select(f => (f, f.GetValue(des))).Concat(StaticFields(des.GetType()).Select(f => (f, f.GetValue(null)))).ToList();

        private static void Restore(Designator des, List<(FieldInfo f, object v)> backup)
        {
            foreach ((FieldInfo f, object v) in backup)
            {
                try
                {
                    // Errors are ignored so that every remaining field is still restored.
                    f.SetValue(f.IsStatic ? null : des, v);
                }
                catch
                {
                }
            }
        }
    }
}
