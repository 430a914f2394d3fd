/*
 * Encodes values into a tagged byte stream and decodes them back, so peers can exchange call
 * arguments and references to live game objects. Each value starts with one Code byte chosen by
 * its runtime type. Plain data follows as raw fields, while game objects are written as lookup
 * keys (thing ids, map ids, load ids, type names) that Read resolves against the receiver's
 * current game. Reference types recurse through Write, and Read must consume exactly what Write
 * produced in the same order. Registered custom codecs, a reflection map of pawn sub-objects, a
 * type-name cache and the serialized Job field list are static state shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ProgressionMP.Net;
using UnityEngine;
using Verse;
using Verse.AI;
using RimWorld;
using RimWorld.Planet;

namespace ProgressionMP.Sync
{
    /// <summary>Tagged binary codec for RPC arguments and game state. Things/Defs become stable id references.</summary>
    public static class SyncSerializer
    {
        /// <summary>
        /// Each member's byte value is what goes on the wire, so inserting or reordering members
        /// changes how existing encodings are read; both peers need the same ordering.
        /// </summary>
        private enum Code : byte
        {
            /// <summary>
            /// Null is 0 and every later member counts up by one in declaration order.
            /// </summary>
            Null = 0, Bool, Int, Long, Float, Double, String, Enum, Def, Thing, IntVec3, Rot4, Vector3,
            LocalTargetInfo, TargetInfo, Map, Zone, Area, Bill, Faction, Verb, Ability, PawnComponent,
            ThingComp, BillStack, TickManager, List, Byte, UInt, Short, IntRange, FloatRange, QualityRange,
            Job, Ideo, Precept, Policy, StorageSettings, Vector2, ULong, Char, Array, WorkGiver,
            WorldObject, PlanetTile, TransferableImmutable, WorldComponent, MapComponent, GameComponent,
            PassingShip, Custom, Color,
        }

        /// <summary>
        /// Maps a full type name to its resolved Type; a failed lookup is stored as null and not
        /// retried.
        /// </summary>
        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        /// <summary>
        /// Built lazily by EnsurePawnComponents and null until then; maps a component type to the
        /// first Pawn field holding that type, and that field's name is what gets written.
        /// </summary>
        private static Dictionary<Type, FieldInfo> pawnComponentFields;
        /// <summary>
        /// Filled alongside pawnComponentFields: maps a component type to its own "pawn" field,
        /// which ComponentOwner uses to find the owning pawn.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> componentPawnField = new Dictionary<Type, FieldInfo>();
        /// <summary>
        /// Keyed by the registered type's FullName. Read uses it to find the decoder, and a later
        /// registration under the same name replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, CustomType> customByKey = new Dictionary<string, CustomType>();
        /// <summary>
        /// Kept in registration order for CustomFor's first-match search.
        /// </summary>
        private static readonly List<CustomType> customTypes = new List<CustomType>();
        /// <summary>
        /// Cached result of the JobFields property, built on first use.
        /// </summary>
        private static List<FieldInfo> jobFields;
        /// <summary>
        /// A Job built with its constructor on first write and reused as the baseline that WriteJob
        /// diffs against.
        /// </summary>
        private static Job defaultJob;
        /// <summary>
        /// These Job fields are never serialized, so the receiver keeps whatever values
        /// JobMaker.MakeJob gives them.
        /// </summary>
        private static readonly HashSet<string> JobFieldsSkipped = new HashSet<string>
            { "loadID", "cachedDriver", "startTick", "jobGiver" };

        /// <summary>
        /// Registers a codec pair. It is matched by assignability, so registering a base type also
        /// covers its subclasses, and it takes priority over every built-in case in Write.
        /// </summary>
        public static void RegisterCustom(Type type, Action<ByteWriter, object> write, Func<ByteReader, object> read)
        {
            var c = new CustomType { type = type, write = write, read = read };
            customByKey[type.FullName] = c;
            customTypes.Add(c);
        }
        /// <summary>
        /// Returns the first registered codec whose type is t or a base of t. Because registration
        /// order decides, a base type registered before a derived type shadows the derived codec.
        /// </summary>
        private static CustomType CustomFor(Type t)
        {
            for (int i = 0; i < customTypes.Count; i++)
            {
                if (customTypes[i].type.IsAssignableFrom(t)) return customTypes[i];
            }
            return null;
        }
        private sealed class CustomType
        {
            public Type type;
            public Action<ByteWriter, object> write;
            public Func<ByteReader, object> read;
        }

        /// <summary>
        /// Predicts whether Write can encode a value declared as t. It mirrors Write's cases but
        /// checks the declared type, so object and the storage interfaces pass here while the
        /// runtime value decides the outcome in Write.
        /// </summary>
        public static bool CanHandle(Type t)
        {
            if (t == null || t.IsByRef) return false;
            // Nullable<T> is checked through T; a null value itself is always encodable as
            // Code.Null.
            Type underlying = Nullable.GetUnderlyingType(t);
            if (underlying != null) return CanHandle(underlying);
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return true;
            if (t == typeof(IntVec3) || t == typeof(Rot4) || t == typeof(Vector3) || t == typeof(Vector2) || t == typeof(Color)
                || t == typeof(LocalTargetInfo) || t == typeof(TargetInfo) || t == typeof(IntRange) || t == typeof(FloatRange)
                || t == typeof(QualityRange)) return true;
            if (typeof(Def).IsAssignableFrom(t) || typeof(Thing).IsAssignableFrom(t) || typeof(Map).IsAssignableFrom(t)
                || typeof(Zone).IsAssignableFrom(t) || typeof(Area).IsAssignableFrom(t) || typeof(Bill).IsAssignableFrom(t)
                || typeof(Faction).IsAssignableFrom(t) || typeof(Verb).IsAssignableFrom(t) || typeof(Ability).IsAssignableFrom(t)
                || typeof(ThingComp).IsAssignableFrom(t) || t == typeof(BillStack) || t == typeof(TickManager)
                || t == typeof(Job) || typeof(Ideo).IsAssignableFrom(t) || typeof(Precept).IsAssignableFrom(t)
                || typeof(Policy).IsAssignableFrom(t) || t == typeof(StorageSettings) || typeof(WorkGiver).IsAssignableFrom(t)) return true;
            if (typeof(WorldObject).IsAssignableFrom(t) || t == typeof(PlanetTile) || t == typeof(TransferableImmutable)
                || typeof(WorldComponent).IsAssignableFrom(t) || typeof(MapComponent).IsAssignableFrom(t)
                || typeof(GameComponent).IsAssignableFrom(t) || typeof(PassingShip).IsAssignableFrom(t)) return true;
            if (IsPawnComponent(t)) return true;
            // These interfaces are accepted by declared type only. Write handles them through the
            // concrete runtime type, such as a Thing or Zone, and throws if that type has no case.
            if (t == typeof(IHaulDestination) || t == typeof(ISlotGroupParent) || t == typeof(IStoreSettingsParent) || t == typeof(IHaulSource)) return true;
            if (CustomFor(t) != null) return true;
            // Only single-dimension arrays are accepted, and their element type must itself be
            // encodable, so int[][] passes but int[,] does not.
            if (t.IsArray) return t.GetArrayRank() == 1 && CanHandle(t.GetElementType());
            if (t.IsGenericType)
            {
                Type g = t.GetGenericTypeDefinition();
                if (g == typeof(List<>) || g == typeof(IEnumerable<>) || g == typeof(IList<>) || g == typeof(ICollection<>)
                    || g == typeof(IReadOnlyList<>) || g == typeof(HashSet<>)) return CanHandle(t.GetGenericArguments()[0]);
            }
            // Accepted because Write dispatches on the runtime value, which may still throw for an
            // unsupported object.
            if (t == typeof(object)) return true;
            return false;
        }

        /// <summary>
        /// Writes one tagged value. The declared type is only used to pick a collection's element
        /// type when the runtime type is not generic.
        /// </summary>
        public static void Write(ByteWriter w, object value, Type declared = null)
        {
            CustomType cust;
            // Custom codecs are checked before the switch, so a registration can override a
            // built-in encoding. The registered type's name is written rather than the runtime
            // type's, which keeps it matching customByKey on read.
            if (value != null && customTypes.Count > 0 && (cust = CustomFor(value.GetType())) != null)
            {
                w.WriteByte((byte)Code.Custom);
                w.WriteString(cust.type.FullName);
                cust.write(w, value);
                return;
            }
            // Pattern cases are tried top to bottom and the first match wins, so a more specific
            // type must come before any base type it shares with a later case.
            switch (value)
            {
                case null: w.WriteByte((byte)Code.Null); return;
                case bool b: w.WriteByte((byte)Code.Bool); w.WriteBool(b); return;
                case int i: w.WriteByte((byte)Code.Int); w.WriteInt(i); return;
                case long l: w.WriteByte((byte)Code.Long); w.WriteLong(l); return;
                case float f: w.WriteByte((byte)Code.Float); w.WriteFloat(f); return;
                case double d: w.WriteByte((byte)Code.Double); w.WriteDouble(d); return;
                case string s: w.WriteByte((byte)Code.String); w.WriteString(s); return;
                case byte by: w.WriteByte((byte)Code.Byte); w.WriteByte(by); return;
                case uint ui: w.WriteByte((byte)Code.UInt); w.WriteUInt(ui); return;
                case ulong ul: w.WriteByte((byte)Code.ULong); w.WriteULong(ul); return;
                case short sh: w.WriteByte((byte)Code.Short); w.WriteShort(sh); return;
                // A char is widened to an int here and narrowed back with a cast in Read.
                case char ch: w.WriteByte((byte)Code.Char); w.WriteInt(ch); return;
                // Written as the enum's full type name plus its numeric value as a long. For
                // example, an enum value with underlying 3 becomes the name followed by 3L, and
                // Read rebuilds it with Enum.ToObject.
                case Enum en: w.WriteByte((byte)Code.Enum); w.WriteString(en.GetType().FullName); w.WriteLong(Convert.ToInt64(en)); return;
                // The def is written by its database type name and defName rather than its own
                // runtime class, so a subclass def is looked up in the database where it is
                // stored.
                case Def def: w.WriteByte((byte)Code.Def); w.WriteString(DefRootType(def.GetType()).FullName); w.WriteString(def.defName); return;
                // Only the id is sent; the receiver resolves it through ThingLookup, so the thing
                // must already exist there.
                case Thing th: w.WriteByte((byte)Code.Thing); w.WriteInt(th.thingIDNumber); return;
                case IntVec3 cv: w.WriteByte((byte)Code.IntVec3); w.WriteInt(cv.x); w.WriteInt(cv.y); w.WriteInt(cv.z); return;
                case Rot4 r4: w.WriteByte((byte)Code.Rot4); w.WriteByte(r4.AsByte); return;
                case Vector3 v3: w.WriteByte((byte)Code.Vector3); w.WriteFloat(v3.x); w.WriteFloat(v3.y); w.WriteFloat(v3.z); return;
                case Vector2 v2: w.WriteByte((byte)Code.Vector2); w.WriteFloat(v2.x); w.WriteFloat(v2.y); return;
                case Color col: w.WriteByte((byte)Code.Color); w.WriteFloat(col.r); w.WriteFloat(col.g); w.WriteFloat(col.b); w.WriteFloat(col.a); return;
                case IntRange ir: w.WriteByte((byte)Code.IntRange); w.WriteInt(ir.min); w.WriteInt(ir.max); return;
                case FloatRange fr: w.WriteByte((byte)Code.FloatRange); w.WriteFloat(fr.min); w.WriteFloat(fr.max); return;
                case QualityRange qr: w.WriteByte((byte)Code.QualityRange); w.WriteByte((byte)qr.min); w.WriteByte((byte)qr.max); return;
                // Mode byte 1 means thing id, 2 means cell x,y,z and 0 means invalid. A thing
                // target wins over its cell.
                case LocalTargetInfo lti:
                    w.WriteByte((byte)Code.LocalTargetInfo);
                    if (lti.HasThing) { w.WriteByte(1); w.WriteInt(lti.Thing.thingIDNumber); }
                    else if (lti.IsValid) { w.WriteByte(2); w.WriteInt(lti.Cell.x); w.WriteInt(lti.Cell.y); w.WriteInt(lti.Cell.z); }
                    else w.WriteByte(0);
                    return;
                // Same modes as LocalTargetInfo, but a cell target also carries its map id, or -1
                // when there is no map.
                case TargetInfo ti:
                    w.WriteByte((byte)Code.TargetInfo);
                    if (ti.HasThing) { w.WriteByte(1); w.WriteInt(ti.Thing.thingIDNumber); }
                    else if (ti.IsValid) { w.WriteByte(2); w.WriteInt(ti.Cell.x); w.WriteInt(ti.Cell.y); w.WriteInt(ti.Cell.z); w.WriteInt(ti.Map?.uniqueID ?? -1); }
                    else w.WriteByte(0);
                    return;
                case Map m: w.WriteByte((byte)Code.Map); w.WriteInt(m.uniqueID); return;
                // Zones and areas are keyed by map id plus their per-map ID. A -1 map id makes
                // FindMap return null, so the value decodes as null.
                case Zone z: w.WriteByte((byte)Code.Zone); w.WriteInt(z.Map?.uniqueID ?? -1); w.WriteInt(z.ID); return;
                case Area a: w.WriteByte((byte)Code.Area); w.WriteInt(a.Map?.uniqueID ?? -1); w.WriteInt(a.ID); return;
                case Bill bill: w.WriteByte((byte)Code.Bill); w.WriteInt(bill.loadID); return;
                case Faction f: w.WriteByte((byte)Code.Faction); w.WriteInt(f.loadID); return;
                // The caster is written as a nested tagged value, falling back to CasterPawn when
                // caster is null. Read then searches that caster's verbs for the loadID.
                case Verb verb:
                    w.WriteByte((byte)Code.Verb);
                    Write(w, verb.caster ?? verb.CasterPawn);
                    w.WriteString(verb.loadID);
                    return;
                // Identified by owning pawn and AbilityDef, so Read returns that pawn's ability of
                // the def.
                case Ability ab: w.WriteByte((byte)Code.Ability); Write(w, ab.pawn); Write(w, ab.def); return;
                case WorldObject wo: w.WriteByte((byte)Code.WorldObject); w.WriteInt(wo.ID); return;
                case PlanetTile pt: w.WriteByte((byte)Code.PlanetTile); w.WriteInt(pt.tileId); w.WriteInt(pt.layerId); return;
                case TransferableImmutable ti2:
                    w.WriteByte((byte)Code.TransferableImmutable);
                    w.WriteInt(ti2.things.Count);
                    foreach (var tt in ti2.things) Write(w, tt);
                    return;
                case WorldComponent wc: w.WriteByte((byte)Code.WorldComponent); w.WriteString(wc.GetType().FullName); return;
                case MapComponent mc: w.WriteByte((byte)Code.MapComponent); w.WriteInt(mc.map?.uniqueID ?? -1); w.WriteString(mc.GetType().FullName); return;
                case GameComponent gc: w.WriteByte((byte)Code.GameComponent); w.WriteString(gc.GetType().FullName); return;
                case PassingShip ps: w.WriteByte((byte)Code.PassingShip); w.WriteInt(ps.passingShipManager?.map?.uniqueID ?? -1); w.WriteInt(ps.loadID); return;
                // Written as parent, position in AllComps and type name. The index gives a direct
                // hit, and the type name lets Read catch a comp list ordered differently.
                case ThingComp comp:
                    w.WriteByte((byte)Code.ThingComp);
                    Write(w, comp.parent);
                    // -1 when there is no parent or the comp is not in its parent's list; that
                    // case throws instead of writing a reference that cannot be resolved.
                    int idx = comp.parent?.AllComps?.IndexOf(comp) ?? -1;
                    if (idx < 0) throw new SyncSerializerException($"ThingComp is not attached to its parent: {comp.GetType()}");
                    w.WriteInt(idx);
                    w.WriteString(comp.GetType().FullName);
                    return;
                // Only a Thing owner can be referenced. Read gets the stack back through the
                // owner's IBillGiver.BillStack.
                case BillStack bs:
                    w.WriteByte((byte)Code.BillStack);
                    if (bs.billGiver is Thing owner) Write(w, owner);
                    else throw new SyncSerializerException($"BillStack owner is not a Thing: {bs.billGiver?.GetType()}");
                    return;
                // No payload; Read returns the receiver's own Find.TickManager.
                case TickManager: w.WriteByte((byte)Code.TickManager); return;
                case Job job:
                    WriteJob(w, job);
                    return;
                case Ideo ideo: w.WriteByte((byte)Code.Ideo); w.WriteInt(ideo.id); return;
                case WorkGiver wg: w.WriteByte((byte)Code.WorkGiver); Write(w, wg.def); return;
                case Precept precept: w.WriteByte((byte)Code.Precept); w.WriteInt(precept.Id); return;
                case Policy policy: w.WriteByte((byte)Code.Policy); w.WriteString(policy.GetType().FullName); w.WriteInt(policy.id); return;
                // Settings are identified by their owner, which must be a Thing, Zone or
                // ThingComp, and Read asks that owner for its settings again.
                case StorageSettings ss: w.WriteByte((byte)Code.StorageSettings); WriteStorageOwner(w, ss.owner); return;
            }
            // value cannot be null here, because null matched the first case of the switch.
            Type vt = value.GetType();
            // Pawn sub-objects are matched by exact type and written as the Pawn field name plus
            // the owning pawn.
            if (IsPawnComponent(vt))
            {
                w.WriteByte((byte)Code.PawnComponent);
                w.WriteString(pawnComponentFields[vt].Name);
                Write(w, ComponentOwner(value));
                return;
            }
            // Written as element type name, length, then each element tagged on its own.
            if (vt.IsArray)
            {
                var arr = (Array)value;
                w.WriteByte((byte)Code.Array);
                w.WriteString(vt.GetElementType().FullName);
                w.WriteInt(arr.Length);
                foreach (object e in arr) Write(w, e);
                return;
            }
            // Strings never reach here because they matched earlier. Non-generic collections are
            // only accepted when the declared type is generic.
            if (value is System.Collections.IEnumerable && ((vt.IsGenericType) || declared != null && declared.IsGenericType))
            {
                // The runtime type is tried first, then the declared type, then object. For
                // example, a HashSet<int> gives int, and the set is written as a List code that
                // Read turns back into a HashSet only when its declared type says so.
                Type elem = EnumerableElementType(vt) ?? EnumerableElementType(declared) ?? typeof(object);
                // The sequence is materialized first so its count can be written before the
                // elements.
                var list = ((System.Collections.IEnumerable)value).Cast<object>().ToList();
                w.WriteByte((byte)Code.List);
                w.WriteString(elem.FullName);
                w.WriteInt(list.Count);
                foreach (object e in list) Write(w, e, elem);
                return;
            }
            throw new SyncSerializerException($"Cannot sync value of type {vt.FullName}");
        }

        /// <summary>
        /// Encodes a storage owner through the matching Write case. Any other owner type, including
        /// null, throws.
        /// </summary>
        private static void WriteStorageOwner(ByteWriter w, IStoreSettingsParent owner)
        {
            if (owner is Thing ownerThing) Write(w, ownerThing);
            else if (owner is Zone ownerZone) Write(w, ownerZone);
            else if (owner is ThingComp ownerComp) Write(w, ownerComp);
            else throw new SyncSerializerException($"Unsupported storage owner: {owner?.GetType()}");
        }

        /// <summary>
        /// Reads one tagged value. declared only changes the result for Int, List and the element
        /// types of arrays and lists; every other code decides its own type.
        /// </summary>
        public static object Read(ByteReader r, Type declared = null)
        {
            var code = (Code)r.ReadByte();
            switch (code)
            {
                case Code.Null: return null;
                case Code.Bool: return r.ReadBool();
                // Ints alone are coerced to the declared type, for example to a byte or enum
                // field. The other numeric codes come back in the exact type they were written
                // with.
                case Code.Int: return Coerce(r.ReadInt(), declared);
                case Code.Long: return r.ReadLong();
                case Code.Float: return r.ReadFloat();
                case Code.Double: return r.ReadDouble();
                case Code.String: return r.ReadString();
                case Code.Byte: return r.ReadByte();
                case Code.UInt: return r.ReadUInt();
                case Code.ULong: return r.ReadULong();
                case Code.Short: return r.ReadShort();
                case Code.Char: return (char)r.ReadInt();
                case Code.Enum:
                {
                    Type et = ResolveType(r.ReadString());
                    long v = r.ReadLong();
                    return Enum.ToObject(et, v);
                }
                // Lookup failures do not throw; they log a warning and return null, so the caller
                // receives a null Def.
                case Code.Def:
                {
                    Type dt = ResolveType(r.ReadString());
                    string name = r.ReadString();
                    Def def = GenDefDatabase.GetDefSilentFail(dt, name, false);
                    if (def == null) PMPLog.Warning($"Def not found: {dt?.Name}/{name}");
                    return def;
                }
                // Returns null when the receiver has no thing with that id.
                case Code.Thing: return ThingLookup.Find(r.ReadInt());
                case Code.IntVec3: return new IntVec3(r.ReadInt(), r.ReadInt(), r.ReadInt());
                case Code.Rot4: return new Rot4(r.ReadByte());
                case Code.Vector3: return new Vector3(r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
                case Code.Vector2: return new Vector2(r.ReadFloat(), r.ReadFloat());
                case Code.Color: return new Color(r.ReadFloat(), r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
                case Code.IntRange: return new IntRange(r.ReadInt(), r.ReadInt());
                case Code.FloatRange: return new FloatRange(r.ReadFloat(), r.ReadFloat());
                case Code.QualityRange: return new QualityRange((QualityCategory)r.ReadByte(), (QualityCategory)r.ReadByte());
                // A thing that cannot be found becomes Invalid rather than a null target.
                case Code.LocalTargetInfo:
                {
                    byte mode = r.ReadByte();
                    if (mode == 1) { Thing t = ThingLookup.Find(r.ReadInt()); return t != null ? new LocalTargetInfo(t) : LocalTargetInfo.Invalid; }
                    if (mode == 2) return new LocalTargetInfo(new IntVec3(r.ReadInt(), r.ReadInt(), r.ReadInt()));
                    return LocalTargetInfo.Invalid;
                }
                case Code.TargetInfo:
                {
                    byte mode = r.ReadByte();
                    if (mode == 1) { Thing t = ThingLookup.Find(r.ReadInt()); return t != null ? new TargetInfo(t) : TargetInfo.Invalid; }
                    if (mode == 2) return new TargetInfo(new IntVec3(r.ReadInt(), r.ReadInt(), r.ReadInt()), FindMap(r.ReadInt()));
                    return TargetInfo.Invalid;
                }
                case Code.Map: return FindMap(r.ReadInt());
                // Zones and areas are found by linear scan of the map's managers, and a missing
                // map or id yields null.
                case Code.Zone:
                {
                    Map m = FindMap(r.ReadInt());
                    int id = r.ReadInt();
                    return m?.zoneManager.AllZones.FirstOrDefault(z => z.ID == id);
                }
                case Code.Area:
                {
                    Map m = FindMap(r.ReadInt());
                    int id = r.ReadInt();
                    return m?.areaManager.AllAreas.FirstOrDefault(a => a.ID == id);
                }
                case Code.Bill: return FindBill(r.ReadInt());
                case Code.Faction:
                {
                    int id = r.ReadInt();
                    return Find.FactionManager.AllFactionsListForReading.FirstOrDefault(f => f.loadID == id);
                }
                case Code.Verb:
                {
                    // Recursive read of the nested caster value written by Write's Verb case.
                    Thing caster = Read(r) as Thing;
                    string loadId = r.ReadString();
                    return FindVerb(caster, loadId);
                }
                case Code.Ability:
                {
                    Pawn pawn = Read(r) as Pawn;
                    AbilityDef def = Read(r) as AbilityDef;
                    // GetAbility is asked to include temporary abilities, which is what the final
                    // true argument selects.
                    return pawn?.abilities?.GetAbility(def, true);
                }
                case Code.WorldObject: return FindWorldObject(r.ReadInt());
                case Code.PlanetTile: return new PlanetTile(r.ReadInt(), r.ReadInt());
                // Things that cannot be resolved are dropped, so the result may hold fewer things
                // than the written count.
                case Code.TransferableImmutable:
                {
                    int n = r.ReadInt();
                    var ti = new TransferableImmutable();
                    for (int i = 0; i < n; i++)
                    {
                        Thing t = Read(r) as Thing;
                        if (t != null) ti.things.Add(t);
                    }
                    return ti;
                }
                // World, map and game components are matched by exact runtime type, so the first
                // component of that type is returned.
                case Code.WorldComponent:
                {
                    Type t = ResolveType(r.ReadString());
                    return t != null ? Find.World?.components.FirstOrDefault(c => c.GetType() == t) : null;
                }
                case Code.MapComponent:
                {
                    Map m = FindMap(r.ReadInt());
                    Type t = ResolveType(r.ReadString());
                    return m != null && t != null ? m.components.FirstOrDefault(c => c.GetType() == t) : null;
                }
                case Code.GameComponent:
                {
                    Type t = ResolveType(r.ReadString());
                    return t != null ? Current.Game?.components.FirstOrDefault(c => c.GetType() == t) : null;
                }
                case Code.PassingShip:
                {
                    Map m = FindMap(r.ReadInt());
                    int id = r.ReadInt();
                    return m?.passingShipManager.passingShips.FirstOrDefault(s => s.loadID == id);
                }
                // The field is found by name on Pawn and read from the decoded pawn; if either is
                // missing, the result is null.
                case Code.PawnComponent:
                {
                    string fieldName = r.ReadString();
                    Pawn pawn = Read(r) as Pawn;
                    EnsurePawnComponents();
                    var f = AccessTools.Field(typeof(Pawn), fieldName);
                    return pawn != null && f != null ? f.GetValue(pawn) : null;
                }
                // Parent, index and type name are always read before validation, which keeps the
                // stream aligned even when the result is null.
                case Code.ThingComp:
                {
                    var parent = Read(r) as ThingWithComps;
                    int idx = r.ReadInt();
                    string typeName = r.ReadString();
                    if (parent?.AllComps == null || idx < 0 || idx >= parent.AllComps.Count) return null;
                    var c = parent.AllComps[idx];
                    // If the comp at the written index has a different type, the first comp with a
                    // matching type name is used instead, or null if none exists.
                    return c.GetType().FullName == typeName ? c : parent.AllComps.FirstOrDefault(x => x.GetType().FullName == typeName);
                }
                case Code.BillStack:
                    return (Read(r) as IBillGiver)?.BillStack;
                case Code.TickManager:
                    return Find.TickManager;
                case Code.Job: return ReadJob(r);
                case Code.Ideo:
                {
                    int id = r.ReadInt();
                    return Find.IdeoManager.IdeosListForReading.FirstOrDefault(i => i.id == id);
                }
                // Returns the def's shared Worker instance, not a new worker.
                case Code.WorkGiver: return (Read(r) as WorkGiverDef)?.Worker;
                // Scans every ideo's precepts for the id and returns null if none matches.
                case Code.Precept:
                {
                    int id = r.ReadInt();
                    foreach (var ideo in Find.IdeoManager.IdeosListForReading)
                    {
                        foreach (var p in ideo.PreceptsListForReading)
                            if (p.Id == id) return p;
                    }
                    return null;
                }
                // The type name picks which policy database to search, and the id selects within
                // it.
                case Code.Policy: return FindPolicy(ResolveType(r.ReadString()), r.ReadInt());
                case Code.StorageSettings:
                    return (Read(r) as IStoreSettingsParent)?.GetStoreSettings();
                case Code.Array:
                {
                    Type et = ResolveType(r.ReadString()) ?? typeof(object);
                    int len = r.ReadInt();
                    // A negative length throws before any allocation.
                    if (len < 0) throw new SyncSerializerException($"Invalid array length {len}");
                    var items = new List<object>();
                    // Elements are read with the array's element type as declared, so int elements
                    // coerce to it.
                    for (int i = 0; i < len; i++) items.Add(Read(r, et));
                    Array arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    return arr;
                }
                // Unknown keys throw, because the payload length is unknown and the rest of the
                // stream could not be read.
                case Code.Custom:
                {
                    string key = r.ReadString();
                    if (!customByKey.TryGetValue(key, out CustomType cust))
                        throw new SyncSerializerException($"Unknown custom sync type {key}");
                    return cust.read(r);
                }
                case Code.List:
                {
                    Type et = ResolveType(r.ReadString()) ?? typeof(object);
                    int len = r.ReadInt();
                    // A List of the named element type is built, which lets typed code cast the
                    // result directly.
                    var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
                    for (int i = 0; i < len; i++) list.Add(Read(r, et));
                    // A declared HashSet is built from the list through its collection
                    // constructor; duplicates in the stream collapse.
                    if (declared != null && declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(HashSet<>))
                    {
                        return Activator.CreateInstance(declared, list);
                    }
                    // A declared array receives a copy of the list in array form.
                    if (declared != null && declared.IsArray)
                    {
                        Array arr = Array.CreateInstance(et, list.Count);
                        list.CopyTo(arr, 0);
                        return arr;
                    }
                    return list;
                }
                // An unrecognized code byte stops decoding with an exception, since the stream can
                // no longer be followed.
                default:
                    throw new SyncSerializerException($"Unknown sync code {code}");
            }
        }

        /// <summary>
        /// Converts a decoded int to the declared type. For example, 2 with a declared byte becomes
        /// (byte)2, and 2 with a declared enum becomes that enum's value 2.
        /// </summary>
        private static object Coerce(int v, Type declared)
        {
            if (declared == null || declared == typeof(int) || declared == typeof(object)) return v;
            if (declared.IsEnum) return Enum.ToObject(declared, v);
            // Nullable targets convert to their underlying type; a failed conversion throws from
            // Convert.ChangeType.
            return Convert.ChangeType(v, Nullable.GetUnderlyingType(declared) ?? declared);
        }

        /// <summary>
        /// Lists Job fields that can be diffed: writable instance fields, not skipped by name,
        /// encodable and not typed object. Ordinal name order keeps the list identical on both
        /// peers.
        /// </summary>
        private static List<FieldInfo> JobFields
        {
            get
            {
                return jobFields ?? (jobFields = typeof(Job)
                    .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => !f.IsInitOnly && !JobFieldsSkipped.Contains(f.Name)
                        && CanHandle(f.FieldType) && f.FieldType != typeof(object))
                    .OrderBy(f => f.Name, StringComparer.Ordinal)
                    .ToList());
            }
        }

        /// <summary>
        /// Sends only fields that differ from a constructor-built Job, as a count followed by name
        /// and value pairs. For example, a job where only def and targetA are set writes count 2
        /// and those two pairs.
        /// </summary>
        private static void WriteJob(ByteWriter w, Job job)
        {
            w.WriteByte((byte)Code.Job);
            // The baseline is built once and reused for every job, so it must not be changed.
            var defaults = defaultJob ?? (defaultJob = new Job());
            var changed = new List<FieldInfo>();
            foreach (FieldInfo f in JobFields)
            {
                object v = f.GetValue(job), dv = f.GetValue(defaults);
                if (Equals(v, dv)) continue;
                // An empty collection is treated as unchanged when the default is null or also
                // empty, so the receiver keeps its own default value.
                if (v is System.Collections.ICollection vc && vc.Count == 0 && (dv == null || (dv as System.Collections.ICollection)?.Count == 0)) continue;
                changed.Add(f);
            }
            w.WriteInt(changed.Count);
            foreach (FieldInfo f in changed)
            {
                w.WriteString(f.Name);
                // The field type is passed as the declared type so collections keep their element
                // type.
                Write(w, f.GetValue(job), f.FieldType);
            }
        }

        /// <summary>
        /// Rebuilds a job from a JobMaker job, setting only the fields that were sent. Unknown
        /// names and set failures are skipped instead of aborting.
        /// </summary>
        private static Job ReadJob(ByteReader r)
        {
            Job job = JobMaker.MakeJob();
            int count = r.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string name = r.ReadString();
                var f = AccessTools.Field(typeof(Job), name);
                // The value is read before checking the field, so an unknown name still consumes
                // its bytes and the next pair stays aligned.
                object v = Read(r, f?.FieldType);
                if (f == null) continue;
                // Values are adapted to the field's type first, and a failure is logged so the
                // remaining fields are still applied.
                try { f.SetValue(job, ConvertForField(v, f.FieldType)); }
                catch (Exception e) { PMPLog.Warning($"Job field {name}: {e.Message}"); }
            }
            return job;
        }

        /// <summary>
        /// Adapts a decoded value to a field's type. Lists are copied into the right generic type
        /// and scalars are converted.
        /// </summary>
        public static object ConvertForField(object v, Type fieldType)
        {
            // Null becomes default(T) for non-nullable value types, such as 0 for an int, because
            // reflection cannot store null there.
            if (v == null)
                return fieldType.IsValueType && Nullable.GetUnderlyingType(fieldType) == null ? Activator.CreateInstance(fieldType) : null;
            if (fieldType.IsInstanceOfType(v)) return v;
            if (v is System.Collections.IList list && fieldType.IsGenericType)
            {
                Type elem = fieldType.GetGenericArguments()[0];
                var copy = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
                foreach (object e in list) copy.Add(e);
                // A List<elem> is used directly when it fits; otherwise the field type is
                // constructed from it, for example a HashSet<elem>.
                return fieldType.IsInstanceOfType(copy) ? copy : Activator.CreateInstance(fieldType, copy);
            }
            Type ut = Nullable.GetUnderlyingType(fieldType) ?? fieldType;
            // For example, a long 3 going into an int field becomes 3, and an int going into an
            // enum field becomes that enum's member.
            return ut.IsEnum ? Enum.ToObject(ut, v) : Convert.ChangeType(v, ut);
        }

        /// <summary>
        /// Resolves through the game's type search and then Harmony's by-name search, caching
        /// whatever comes back, including null.
        /// </summary>
        public static Type ResolveType(string name)
        {
            if (name == null) return null;
            if (typeCache.TryGetValue(name, out Type t)) return t;
            t = GenTypes.GetTypeInAnyAssembly(name) ?? AccessTools.TypeByName(name);
            typeCache[name] = t;
            return t;
        }

        /// <summary>
        /// Walks up to the class directly below Def or BuildableDef. For example, a subclass of
        /// ThingDef resolves to ThingDef, whose base is BuildableDef.
        /// </summary>
        private static Type DefRootType(Type t)
        {
            while (t.BaseType != null && t.BaseType != typeof(Def) && t.BaseType != typeof(BuildableDef)) t = t.BaseType;
            return t;
        }

        /// <summary>
        /// Negative ids and the absence of a world both give null; otherwise every world object is
        /// scanned.
        /// </summary>
        public static WorldObject FindWorldObject(int id)
        {
            if (id < 0 || Find.World == null) return null;
            var all = Find.WorldObjects.AllWorldObjects;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].ID == id) return all[i];
            }
            return null;
        }

        /// <summary>
        /// Negative ids stand for no map and give null without searching.
        /// </summary>
        public static Map FindMap(int id)
        {
            return id < 0 ? null : Find.Maps.FirstOrDefault(m => m.uniqueID == id);
        }

        /// <summary>
        /// Searches every bill giver thing on every map, then every map pawn, and returns the first
        /// bill with that loadID. The cost grows with the number of things.
        /// </summary>
        public static Bill FindBill(int loadId)
        {
            foreach (Map map in Find.Maps)
            {
                foreach (Thing t in map.listerThings.AllThings)
                {
                    if (t is IBillGiver bg && bg.BillStack != null)
                    {
                        foreach (Bill b in bg.BillStack.Bills)
                            if (b.loadID == loadId) return b;
                    }
                }
                foreach (Pawn pawn in map.mapPawns.AllPawns)
                {
                    if (pawn.BillStack != null)
                    {
                        foreach (Bill b in pawn.BillStack.Bills)
                            if (b.loadID == loadId) return b;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first verb with the matching loadID, in the order VerbsOf yields them, or
        /// null.
        /// </summary>
        public static Verb FindVerb(Thing caster, string loadId)
        {
            if (caster == null) return null;
            return VerbsOf(caster).FirstOrDefault(v => v.loadID == loadId);
        }

        /// <summary>
        /// Yields verbs lazily: the pawn's own verbs, equipment, apparel and abilities, then a
        /// turret's attack verb, then comps that own verbs. A thing can match more than one branch.
        /// </summary>
        private static IEnumerable<Verb> VerbsOf(Thing caster)
        {
            if (caster is Pawn pawn)
            {
                if (pawn.VerbTracker != null) foreach (Verb v in pawn.VerbTracker.AllVerbs) yield return v;
                if (pawn.equipment != null) foreach (Verb v in pawn.equipment.AllEquipmentVerbs) yield return v;
                if (pawn.apparel != null) foreach (Verb v in pawn.apparel.AllApparelVerbs) yield return v;
                if (pawn.abilities != null) foreach (Ability ab in pawn.abilities.AllAbilitiesForReading) if (ab.verb != null) yield return ab.verb;
            }
            if (caster is Building_Turret turret && turret.AttackVerb != null) yield return turret.AttackVerb;
            if (caster is ThingWithComps twc)
            {
                foreach (ThingComp c in twc.AllComps)
                {
                    if (c is IVerbOwner vo && vo.VerbTracker != null)
                        foreach (Verb v in vo.VerbTracker.AllVerbs) yield return v;
                }
            }
        }

        /// <summary>
        /// Chooses a policy database by type and returns the policy with that id. A null or
        /// unrecognized type gives null.
        /// </summary>
        private static Policy FindPolicy(Type t, int id)
        {
            Game g = Current.Game;
            IEnumerable<Policy> pool = Enumerable.Empty<Policy>();
            if (t == null) return null;
            if (typeof(ApparelPolicy).IsAssignableFrom(t)) pool = g.outfitDatabase.AllOutfits;
            else if (typeof(FoodPolicy).IsAssignableFrom(t)) pool = g.foodRestrictionDatabase.AllFoodRestrictions;
            else if (typeof(DrugPolicy).IsAssignableFrom(t)) pool = g.drugPolicyDatabase.AllPolicies;
            else if (typeof(ReadingPolicy).IsAssignableFrom(t)) pool = g.readingPolicyDatabase.AllReadingPolicies;
            return pool.FirstOrDefault(p => p.id == id);
        }

        /// <summary>
        /// Scans Pawn's fields once and records each class-typed field whose type has a "pawn"
        /// field of type Pawn. Things and Defs are excluded because they have their own codes.
        /// </summary>
        private static void EnsurePawnComponents()
        {
            if (pawnComponentFields != null) return;
            pawnComponentFields = new Dictionary<Type, FieldInfo>();
            foreach (var f in typeof(Pawn).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = f.FieldType;
                if (!ft.IsClass || typeof(Thing).IsAssignableFrom(ft) || typeof(Def).IsAssignableFrom(ft)) continue;
                var pr = AccessTools.Field(ft, "pawn");
                if (pr == null || !typeof(Pawn).IsAssignableFrom(pr.FieldType)) continue;
                // When several Pawn fields share a type, the first one seen names that type; later
                // ones are ignored.
                if (!pawnComponentFields.ContainsKey(ft)) pawnComponentFields[ft] = f;
                componentPawnField[ft] = pr;
            }
        }

        /// <summary>
        /// Matches the exact type only, so a subclass of a recorded component type is not
        /// recognized.
        /// </summary>
        public static bool IsPawnComponent(Type t)
        {
            EnsurePawnComponents();
            return pawnComponentFields.ContainsKey(t);
        }

        /// <summary>
        /// Reads the component's own "pawn" field and returns null if it is missing or not a Pawn.
        /// </summary>
        private static Pawn ComponentOwner(object component)
        {
            EnsurePawnComponents();
            return componentPawnField.TryGetValue(component.GetType(), out FieldInfo f) ? f.GetValue(component) as Pawn : null;
        }

        /// <summary>
        /// Gets the element type from an array, a single-argument generic, or the first
        /// IEnumerable&lt;&gt; interface, which for a two-argument type such as Dictionary gives
        /// its pair type.
        /// </summary>
        private static Type EnumerableElementType(Type t)
        {
            if (t == null) return null;
            if (t.IsArray) return t.GetElementType();
            if (t.IsGenericType && t.GetGenericArguments().Length == 1) return t.GetGenericArguments()[0];
            return t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
        }

        /// <summary>
        /// Packs each argument as one tagged value with no declared type. The reader must call Read
        /// once per argument in the same order.
        /// </summary>
        public static byte[] WriteArgs(params object[] values)
        {
            var w = new ByteWriter();
            foreach (object v in values) Write(w, v);
            return w.ToArray();
        }
    }
}
