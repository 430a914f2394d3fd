// Stand-in of the game for this mod: defs, def databases and their loading from the mods' Defs/*.xml, written from the mod's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public partial class Def
    {
        public string defName = "UnnamedDef";
        public string label;
        public string description;
        public ModContentPack modContentPack;
        public ushort shortHash;

        public override string ToString() => defName;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class DefOf : Attribute { }

    public static partial class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defsList = new List<T>();
        private static readonly Dictionary<string, T> defsByName = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defsList;
        public static List<T> AllDefsListForReading => defsList;
        public static int DefCount => defsList.Count;

        // A def with a name already present replaces the earlier one in its place.
        public static void Add(T def)
        {
            if (defsByName.TryGetValue(def.defName, out T old))
            {
                int i = defsList.IndexOf(old);
                defsList[i] = def;
            }
            else defsList.Add(def);
            defsByName[def.defName] = def;
            GenDefDatabase.Register(typeof(T));
        }

        public static void Add(IEnumerable<T> defs)
        {
            foreach (T d in defs) Add(d);
        }

        public static void Clear()
        {
            defsList.Clear();
            defsByName.Clear();
        }

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T d = GetNamedSilentFail(defName);
            if (d == null && errorOnFail) Log.Error("Failed to find " + typeof(T) + " named " + defName + ". There are " + defsList.Count + " defs of this type loaded.");
            return d;
        }

        public static T GetNamedSilentFail(string defName) => defName != null && defsByName.TryGetValue(defName, out T d) ? d : null;

        public static T GetByShortHash(ushort shortHash) => defsList.FirstOrDefault(d => d.shortHash == shortHash);
    }

    public static partial class GenDefDatabase
    {
        private static readonly List<Type> typesWithDatabases = new List<Type>();

        public static void Register(Type defType)
        {
            if (!typesWithDatabases.Contains(defType)) typesWithDatabases.Add(defType);
        }

        public static IEnumerable<Type> AllDefTypesWithDatabases() => typesWithDatabases.ToList();

        public static IEnumerable<Def> GetAllDefsInDatabaseForDef(Type defType)
        {
            PropertyInfo p = typeof(DefDatabase<>).MakeGenericType(defType).GetProperty("AllDefsListForReading");
            return ((IEnumerable)p.GetValue(null)).Cast<Def>();
        }

        public static Def GetDef(Type defType, string defName, bool errorOnFail = true)
        {
            Def d = GetDefSilentFail(defType, defName, false);
            if (d == null && errorOnFail) Log.Error("Failed to find " + defType + " named " + defName);
            return d;
        }

        /// <summary>
        /// The specialCaseForSoundDefs flag is ignored here, while the game treats SoundDef lookups
        /// in its own way when the flag is true.
        /// </summary>
        public static Def GetDefSilentFail(Type type, string targetDefName, bool specialCaseForSoundDefs = true)
        {
            if (type == null || targetDefName == null) return null;
            if (type == typeof(Def) || !typesWithDatabases.Contains(type))
            {
                foreach (Type t in typesWithDatabases.ToList())
                {
                    if (!type.IsAssignableFrom(t)) continue;
                    Def d = FromDatabase(t, targetDefName);
                    if (d != null) return d;
                }
                return null;
            }
            return FromDatabase(type, targetDefName);
        }

        private static Def FromDatabase(Type t, string name)
        {
            MethodInfo m = typeof(DefDatabase<>).MakeGenericType(t).GetMethod("GetNamedSilentFail");
            return (Def)m.Invoke(null, new object[] { name });
        }

        // Adds the def to the database of its own type and of each base type below Def.
        public static void AddToDatabases(Def def)
        {
            for (Type t = def.GetType(); t != null && t != typeof(Def) && typeof(Def).IsAssignableFrom(t); t = t.BaseType)
                typeof(DefDatabase<>).MakeGenericType(t).GetMethod("Add", new[] { t }).Invoke(null, new object[] { def });
        }
    }

    public static partial class DefOfHelper
    {
        public static void RebindAllDefOfs(bool earlyTryMode)
        {
            foreach (Type t in GenTypes.AllTypesWithAttribute<DefOf>()) FillDefOf(t, earlyTryMode);
        }

        private static void FillDefOf(Type type, bool earlyTryMode)
        {
            foreach (FieldInfo f in type.GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                if (!typeof(Def).IsAssignableFrom(f.FieldType)) continue;
                Def d = GenDefDatabase.GetDefSilentFail(f.FieldType, f.Name, false);
                if (d != null) f.SetValue(null, d);
                else if (!earlyTryMode) Log.Error("Failed to find " + f.FieldType.Name + " named " + f.Name + " for " + type.Name + "." + f.Name);
            }
        }

        /// <summary>
        /// This is empty here, while the game's version warns when a DefOf class is used before its
        /// fields are bound.
        /// </summary>
        public static void EnsureInitializedInCtor(Type defOf) { }
    }

    // Reads every running mod's Defs/**/*.xml: element name = def class, child elements = fields.
    public static partial class DefLoader
    {
        private static readonly List<Action> crossRefs = new List<Action>();
        private static readonly object DefPending = new object();

        public static void LoadDefs(List<ModContentPack> mods)
        {
            var nodes = new List<(XmlElement node, ModContentPack pack)>();
            var named = new Dictionary<string, XmlElement>();
            foreach (ModContentPack pack in mods)
            {
                // Only each mod's Defs folder is read here and no XML patches are applied, while
                // the game applies each mod's Patches and honours its load folders before it makes
                // defs.
                string dir = Path.Combine(pack.RootDir, "Defs");
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var doc = new XmlDocument();
                    try { doc.Load(file); }
                    catch (Exception e)
                    {
                        Log.Error("Could not read " + file + ": " + e.Message);
                        continue;
                    }
                    foreach (XmlNode n in doc.DocumentElement.ChildNodes)
                    {
                        if (!(n is XmlElement e)) continue;
                        string name = e.GetAttribute("Name");
                        if (name.Length > 0) named[name] = e;
                        nodes.Add((e, pack));
                    }
                }
            }
            var loaded = new List<Def>();
            foreach (var (node, pack) in nodes)
            {
                if (node.GetAttribute("Abstract").Equals("True", StringComparison.OrdinalIgnoreCase)) continue;
                Type t = DefType(node.Name);
                if (t == null)
                {
                    Log.Error("Could not find a def type named " + node.Name + " (" + pack.Name + ")");
                    continue;
                }
                try
                {
                    var def = (Def)Activator.CreateInstance(t, true);
                    foreach (XmlElement field in WithParents(node, named)) SetField(def, field);
                    def.modContentPack = pack;
                    loaded.Add(def);
                }
                catch (Exception e) { Log.Error("Could not load " + node.Name + " from " + pack.Name + ": " + e); }
            }
            foreach (Def def in loaded)
            {
                def.shortHash = ShortHash(def.defName);
                GenDefDatabase.AddToDatabases(def);
            }
            foreach (Action a in crossRefs)
            {
                try { a(); }
                catch (Exception e) { Log.Error("Could not resolve a def reference: " + e.Message); }
            }
            crossRefs.Clear();
        }

        private static Type DefType(string name)
        {
            Type t = GenTypes.GetTypeInAnyAssembly(name);
            if (t == null || !typeof(Def).IsAssignableFrom(t))
                t = GenTypes.AllTypes.FirstOrDefault(x => x.Name == name && typeof(Def).IsAssignableFrom(x));
            return t;
        }

        /// <summary>
        /// This folds the name's hash into 16 bits. Unlike the game, nothing here stops two defs
        /// from sharing a value, and GetByShortHash then gives the first one in load order.
        /// </summary>
        private static ushort ShortHash(string s)
        {
            uint h = 2166136261;
            foreach (char c in s ?? "") h = (h ^ c) * 16777619;
            return (ushort)(h ^ (h >> 16));
        }

        // The node's own field elements, plus those of its ParentName chain it does not set itself.
        private static IEnumerable<XmlElement> WithParents(XmlElement node, Dictionary<string, XmlElement> named)
        {
            var result = new List<XmlElement>();
            var seen = new HashSet<string>();
            for (XmlElement cur = node; cur != null; cur = named.TryGetValue(cur.GetAttribute("ParentName"), out XmlElement p) && p != cur ? p : null)
            {
                // A child element replaces the parent's element of the same name whole, lists
                // included, while the game's XML inheritance merges nested elements and appends
                // the parent's list items unless Inherit is False.
                foreach (XmlNode c in cur.ChildNodes)
                    if (c is XmlElement e && seen.Add(e.Name)) result.Add(e);
                if (cur.GetAttribute("ParentName").Length == 0) break;
            }
            return result;
        }

        private static void SetField(object target, XmlElement e)
        {
            Type tt = target.GetType();
            FieldInfo f = tt.GetField(e.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? tt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(x => string.Equals(x.Name, e.Name, StringComparison.OrdinalIgnoreCase));
            if (f == null)
            {
                Log.Error("XML error: " + e.Name + " does not match any field in " + tt.Name);
                return;
            }
            try
            {
                object v = ReadValue(e, f.FieldType, d => f.SetValue(target, d));
                if (v != DefPending && (v != null || !f.FieldType.IsValueType)) f.SetValue(target, v);
            }
            catch (Exception ex) { Log.Error("XML error in " + tt.Name + "." + e.Name + ": " + ex.Message); }
        }

        // A def named here is set later through setDef, once every def is read.
        private static object ReadValue(XmlElement e, Type t, Action<object> setDef)
        {
            if (e.GetAttribute("IsNull").Equals("True", StringComparison.OrdinalIgnoreCase)) return null;
            if (typeof(Def).IsAssignableFrom(t))
            {
                string name = e.InnerText.Trim();
                crossRefs.Add(() =>
                {
                    Def d = GenDefDatabase.GetDefSilentFail(t, name, false);
                    if (d == null) Log.Error("Could not resolve cross-reference to " + t.Name + " named " + name);
                    else setDef(d);
                });
                return DefPending;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type it = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(t);
                foreach (XmlNode c in e.ChildNodes)
                {
                    if (!(c is XmlElement li)) continue;
                    int i = list.Count;
                    list.Add(it.IsValueType ? Activator.CreateInstance(it) : null);
                    object v = ReadValue(li, it, d => list[i] = d);
                    if (v != null && v != DefPending) list[i] = v;
                }
                return list;
            }
            if (t == typeof(string)) return e.InnerText;
            if (t == typeof(Type))
            {
                Type found = GenTypes.GetTypeInAnyAssembly(e.InnerText.Trim());
                if (found == null) throw new Exception("Could not find a type named " + e.InnerText.Trim());
                return found;
            }
            if (t.IsPrimitive || t.IsEnum || t.IsValueType) return ScribeText.FromText(e.InnerText, t);
            string cls = e.GetAttribute("Class");
            Type ct = cls.Length > 0 ? GenTypes.GetTypeInAnyAssembly(cls) ?? t : t;
            if (ct.IsAbstract || ct.IsInterface) return null;
            object obj = Activator.CreateInstance(ct, true);
            foreach (XmlNode c in e.ChildNodes)
                if (c is XmlElement fe) SetField(obj, fe);
            return obj;
        }
    }
}

namespace Verse
{
    public abstract partial class BuildableDef : Def { }

    public partial class ThingDef : BuildableDef
    {
        public ThingCategory category;
        public AltitudeLayer altitudeLayer = AltitudeLayer.Item;
        public bool destroyOnDrop;
        public BuildingProperties building;
        public List<ThingCategoryDef> thingCategories;
        public BuildableDef entityDefToBuild;

        public float Altitude => altitudeLayer.AltitudeFor();
        /// <summary>
        /// This tests for a category named Medicine, while the game tests whether the def's stats
        /// include medical potency.
        /// </summary>
        public bool IsMedicine => thingCategories != null && thingCategories.Any(c => c.defName == "Medicine");
    }

    public partial class BuildingProperties
    {
        public bool isSittable;
    }

    public enum ThingCategory : byte
    {
        None,
        Pawn,
        Item,
        Building,
        Plant,
        Projectile,
        Filth,
        Gas,
        Attachment,
        Mote,
        Ethereal,
        PsychicEmitter
    }

    public partial class ThingCategoryDef : Def { }

    public partial class TerrainDef : BuildableDef { }

    public partial class KeyBindingDef : Def
    {
        public KeyCode defaultKeyCodeA;
        public KeyCode defaultKeyCodeB;

        /// <summary>
        /// This reads only the default key codes, while the game reads the player's key bindings
        /// from its key preferences, which the player may change.
        /// </summary>
        public bool IsDown => (defaultKeyCodeA != KeyCode.None && Input.GetKey(defaultKeyCodeA)) || (defaultKeyCodeB != KeyCode.None && Input.GetKey(defaultKeyCodeB));
    }

    public partial class ResearchProjectDef : Def { }

    public partial class SpecialThingFilterDef : Def { }

    public partial class SoundDef : Def { }

    public partial class MapGeneratorDef : Def { }

    public partial class DesignationCategoryDef : Def
    {
        public List<Type> specialDesignatorClasses = new List<Type>();
        public List<Designator> resolvedDesignators;

        /// <summary>
        /// Here the list is built only from specialDesignatorClasses, while the game also adds a
        /// build designator for each buildable def in the category.
        /// </summary>
        public List<Designator> AllResolvedDesignators
        {
            get
            {
                if (resolvedDesignators == null)
                {
                    resolvedDesignators = new List<Designator>();
                    foreach (Type t in specialDesignatorClasses)
                    {
                        try { resolvedDesignators.Add((Designator)Activator.CreateInstance(t)); }
                        catch (Exception e) { Log.Error("Could not create designator " + t + ": " + e.Message); }
                    }
                }
                return resolvedDesignators;
            }
        }
    }

    public partial class RecipeDef : Def { }

    public partial class BillRepeatModeDef : Def { }

    public partial class MentalStateDef : Def { }

    public partial class WorkTypeDef : Def { }

    public partial class PawnCapacityDef : Def { }

    public partial class MessageTypeDef : Def { }

    public partial class JobDef : Def
    {
        public Type driverClass;
        public bool playerInterruptible = true;
    }

    public partial class DesignationDef : Def { }

    public partial class EffecterDef : Def
    {
        public ThingDef filthDef;
    }

    public partial class FleckDef : Def { }

    public partial class PawnKindDef : Def
    {
        public ThingDef race;
    }

    public partial class LifeStageDef : Def
    {
        public float? sittingOffset;
    }
}

namespace RimWorld
{
    public partial class InteractionDef : Def { }

    public partial class SkillDef : Def { }

    public partial class TraitDef : Def { }

    public partial class AbilityDef : Def { }

    public partial class ColorDef : Def
    {
        public Color color;
    }

    public partial class WorkGiverDef : Def
    {
        public Type giverClass;
        public WorkTypeDef workType;
        public WorkGiver workerInt;

        public WorkGiver Worker
        {
            get
            {
                if (workerInt == null && giverClass != null)
                {
                    workerInt = (WorkGiver)Activator.CreateInstance(giverClass);
                    workerInt.def = this;
                }
                return workerInt;
            }
        }
    }

    public partial class MainButtonDef : Def
    {
        public Type tabWindowClass;
        public int order;
    }

    public partial class WeatherDef : Def { }

    [DefOf]
    public static partial class InteractionDefOf
    {
        public static InteractionDef MarriageProposal;
        public static InteractionDef RomanceAttempt;
    }

    [DefOf]
    public static partial class MessageTypeDefOf
    {
        public static MessageTypeDef CautionInput;
        public static MessageTypeDef NegativeEvent;
        public static MessageTypeDef NeutralEvent;
        public static MessageTypeDef RejectInput;
        public static MessageTypeDef SilentInput;
    }

    [DefOf]
    public static partial class PawnCapacityDefOf
    {
        public static PawnCapacityDef Sight;
    }

    [DefOf]
    public static partial class SkillDefOf
    {
        public static SkillDef Animals;
    }

    [DefOf]
    public static partial class SoundDefOf
    {
        public static SoundDef Tick_High;
    }

    [DefOf]
    public static partial class ThingDefOf
    {
        public static ThingDef Fire;
    }

    [DefOf]
    public static partial class WorkTypeDefOf
    {
        public static WorkTypeDef Construction;
    }
}
