// Stand-in of the game for this mod: saving and loading to and from XML (Scribe), written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    /// <summary>
    /// Saves and loads objects as XML through the shared Scribe.mode. Saving builds an XmlDocument
    /// node by node and writes it to disk in FinalizeSaving. Loading reads plain values and deep
    /// objects while the mode is LoadingVars. FinalizeLoading then runs ExposeData again, first for
    /// ResolvingCrossRefs and then for PostLoadInit, on each deep-loaded IExposable, with the
    /// reader's current node set back to that object's element. ForceStop clears the saver's and
    /// loader's state.
    /// </summary>
    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
        ResolvingCrossRefs,
        PostLoadInit
    }

    public enum LookMode
    {
        Undefined,
        Value,
        Deep,
        Reference,
        Def
    }

    public partial interface IExposable
    {
        void ExposeData();
    }

    public partial interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public static partial class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        public static ScribeSaver saver = new ScribeSaver();
        public static ScribeLoader loader = new ScribeLoader();

        public static bool EnterNode(string nodeName)
        {
            if (mode == LoadSaveMode.Saving)
            {
                saver.EnterNode(nodeName);
                return true;
            }
            if (mode == LoadSaveMode.Inactive) return false;
            return loader.EnterNode(nodeName);
        }

        public static void ExitNode()
        {
            if (mode == LoadSaveMode.Saving) saver.ExitNode();
            else if (mode != LoadSaveMode.Inactive) loader.ExitNode();
        }

        public static void ForceStop()
        {
            mode = LoadSaveMode.Inactive;
            saver.ForceStop();
            loader.ForceStop();
        }
    }

    public partial class ScribeSaver
    {
        private XmlDocument doc;
        private XmlElement cur;
        private string savePath;

        public void InitSaving(string filePath, string documentElementName)
        {
            Scribe.mode = LoadSaveMode.Saving;
            doc = new XmlDocument();
            cur = doc.CreateElement(documentElementName);
            doc.AppendChild(cur);
            savePath = filePath;
        }

        public void FinalizeSaving()
        {
            try
            {
                string dir = Path.GetDirectoryName(savePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllBytes(savePath, ToXmlBytes(doc));
            }
            finally
            {
                ForceStop();
                Scribe.mode = LoadSaveMode.Inactive;
            }
        }

        private static byte[] ToXmlBytes(XmlDocument d)
        {
            var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = new UTF8Encoding(false) };
            using (var ms = new MemoryStream())
            {
                using (var w = XmlWriter.Create(ms, settings)) d.Save(w);
                return ms.ToArray();
            }
        }

        public void EnterNode(string nodeName)
        {
            XmlElement e = doc.CreateElement(nodeName);
            cur.AppendChild(e);
            cur = e;
        }

        public void ExitNode()
        {
            if (cur.ParentNode is XmlElement p) cur = p;
        }

        public void WriteElement(string elementName, string value)
        {
            XmlElement e = doc.CreateElement(elementName);
            e.InnerText = value ?? "";
            cur.AppendChild(e);
        }

        public void WriteAttribute(string attributeName, string value)
        {
            cur.SetAttribute(attributeName, value);
        }

        // The XML that saving this object writes, without touching any file.
        public string DebugOutputFor(IExposable saveable)
        {
            if (Scribe.mode != LoadSaveMode.Inactive) return "";
            Scribe.mode = LoadSaveMode.Saving;
            doc = new XmlDocument();
            cur = doc.CreateElement("saveable");
            doc.AppendChild(cur);
            try
            {
                saveable?.ExposeData();
                return doc.OuterXml;
            }
            finally
            {
                ForceStop();
                Scribe.mode = LoadSaveMode.Inactive;
            }
        }

        public void ForceStop()
        {
            doc = null;
            cur = null;
            savePath = null;
        }
    }

    public partial class ScribeLoader
    {
        public XmlNode curXmlParent;
        private readonly List<(IExposable obj, XmlNode node)> exposed = new List<(IExposable, XmlNode)>();
        private readonly Dictionary<string, ILoadReferenceable> loadedObjects = new Dictionary<string, ILoadReferenceable>();
        private readonly Dictionary<XmlNode, object> pending = new Dictionary<XmlNode, object>();

        public void InitLoading(string filePath)
        {
            var doc = new XmlDocument();
            doc.Load(filePath);
            InitLoadingFromDocument(doc);
        }

        public void InitLoadingFromString(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            InitLoadingFromDocument(doc);
        }

        private void InitLoadingFromDocument(XmlDocument doc)
        {
            ForceStop();
            curXmlParent = doc.DocumentElement;
            Scribe.mode = LoadSaveMode.LoadingVars;
        }

        // Every object loaded so far gets its ExposeData run again to resolve references, then once more for post-load init.
        public void FinalizeLoading()
        {
            try
            {
                var list = exposed.ToList();
                Scribe.mode = LoadSaveMode.ResolvingCrossRefs;
                foreach (var (obj, node) in list)
                {
                    curXmlParent = node;
                    obj.ExposeData();
                }
                Scribe.mode = LoadSaveMode.PostLoadInit;
                foreach (var (obj, node) in list)
                {
                    curXmlParent = node;
                    obj.ExposeData();
                }
            }
            finally
            {
                ForceStop();
                Scribe.mode = LoadSaveMode.Inactive;
            }
        }

        public bool EnterNode(string nodeName)
        {
            XmlNode n = curXmlParent?[nodeName];
            if (n == null) return false;
            curXmlParent = n;
            return true;
        }

        public void ExitNode()
        {
            if (curXmlParent?.ParentNode != null) curXmlParent = curXmlParent.ParentNode;
        }

        public void RegisterExposed(IExposable obj, XmlNode node) => exposed.Add((obj, node));

        public void RegisterLoaded(ILoadReferenceable obj)
        {
            string id;
            try { id = obj.GetUniqueLoadID(); }
            catch { return; }
            if (id != null) loadedObjects[id] = obj;
        }

        public ILoadReferenceable Lookup(string id)
        {
            if (id == null || id == "null") return null;
            if (loadedObjects.TryGetValue(id, out ILoadReferenceable o)) return o;
            Log.Warning("Could not resolve reference to " + id);
            return null;
        }

        public void SetPending(XmlNode node, object value) => pending[node] = value;
        public object GetPending(XmlNode node) => node != null && pending.TryGetValue(node, out object v) ? v : null;

        public void ForceStop()
        {
            curXmlParent = null;
            exposed.Clear();
            loadedObjects.Clear();
            pending.Clear();
        }
    }

    // Text form of saved values: primitives, enums, types and numeric structs such as "(1, 2, 3)".
    public static partial class ScribeText
    {
        private static bool IsNumeric(Type t) => t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(byte)
            || t == typeof(sbyte) || t == typeof(short) || t == typeof(ushort) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong);

        private static FieldInfo[] NumericFields(Type t)
        {
            if (!t.IsValueType || t.IsPrimitive || t.IsEnum) return null;
            FieldInfo[] fs = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.MetadataToken).ToArray();
            return fs.Length > 0 && fs.All(f => IsNumeric(f.FieldType)) ? fs : null;
        }

        public static string ToText(object v)
        {
            switch (v)
            {
                case null: return "";
                case string s: return s;
                case bool b: return b ? "True" : "False";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case Type t: return t.FullName;
                case Def def: return def.defName;
                case Enum e: return e.ToString();
                case IConvertible c: return c.ToString(CultureInfo.InvariantCulture);
            }
            FieldInfo[] fs = NumericFields(v.GetType());
            if (fs != null) return "(" + string.Join(", ", fs.Select(f => ToText(f.GetValue(v)))) + ")";
            return v.ToString();
        }

        public static object FromText(string s, Type t)
        {
            Type u = Nullable.GetUnderlyingType(t);
            if (u != null) return string.IsNullOrEmpty(s) ? null : FromText(s, u);
            if (t == typeof(string)) return s;
            s = s?.Trim() ?? "";
            if (t == typeof(bool)) return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
            if (t.IsEnum) return Enum.Parse(t, s.Replace('|', ','), true);
            if (IsNumeric(t)) return Convert.ChangeType(double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture), t, CultureInfo.InvariantCulture);
            if (t == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(s);
            if (typeof(Def).IsAssignableFrom(t)) return GenDefDatabase.GetDefSilentFail(t, s, false);
            FieldInfo[] fs = NumericFields(t);
            if (fs != null)
            {
                string inner = s.Trim('(', ')', ' ');
                int open = s.IndexOf('(');
                if (open >= 0) inner = s.Substring(open + 1).TrimEnd(')', ' ');
                double[] nums = inner.Split(',').Where(p => p.Trim().Length > 0)
                    .Select(p => double.Parse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                if (t == typeof(Color))
                {
                    if (nums.Any(n => n > 1.0)) nums = nums.Select(n => n / 255.0).ToArray();
                    if (nums.Length == 3) nums = nums.Concat(new[] { 1.0 }).ToArray();
                }
                object boxed = Activator.CreateInstance(t);
                for (int i = 0; i < fs.Length && i < nums.Length; i++)
                    fs[i].SetValue(boxed, Convert.ChangeType(nums[i], fs[i].FieldType, CultureInfo.InvariantCulture));
                return boxed;
            }
            MethodInfo parse = t.GetMethod("FromString", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null)
                ?? t.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (parse != null) return parse.Invoke(null, new object[] { s });
            Log.Error("Cannot read a " + t + " from text \"" + s + "\"");
            return t.IsValueType ? Activator.CreateInstance(t) : null;
        }
    }

    public static partial class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (!forceSave && EqualityComparer<T>.Default.Equals(value, defaultValue)) return;
                if (value == null)
                {
                    Scribe.saver.EnterNode(label);
                    Scribe.saver.WriteAttribute("IsNull", "True");
                    Scribe.saver.ExitNode();
                    return;
                }
                Scribe.saver.WriteElement(label, ScribeText.ToText(value));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlNode node = Scribe.loader.curXmlParent?[label];
                if (node == null)
                {
                    value = defaultValue;
                    return;
                }
                if (ScribeLook.IsNull(node))
                {
                    value = default;
                    return;
                }
                try { value = (T)ScribeText.FromText(node.InnerText, typeof(T)); }
                catch (Exception e) { Log.Error("Could not load " + label + ": " + e.Message); value = defaultValue; }
            }
        }
    }

    public static partial class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.saver.EnterNode(label);
                ScribeLook.SaveDeepBody(target, typeof(T));
                Scribe.saver.ExitNode();
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlNode node = Scribe.loader.curXmlParent?[label];
                target = node == null ? default : (T)ScribeLook.LoadDeep(node, typeof(T), ctorArgs);
            }
        }
    }

    public static partial class Scribe_References
    {
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (refee == null)
                {
                    Scribe.saver.EnterNode(label);
                    Scribe.saver.WriteAttribute("IsNull", "True");
                    Scribe.saver.ExitNode();
                }
                else Scribe.saver.WriteElement(label, refee.GetUniqueLoadID());
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                XmlNode node = Scribe.loader.curXmlParent?[label];
                refee = node == null || ScribeLook.IsNull(node) ? default : (T)Scribe.loader.Lookup(node.InnerText);
            }
        }
    }

    public static partial class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.saver.WriteElement(label, value == null ? "null" : value.defName);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlNode node = Scribe.loader.curXmlParent?[label];
                value = node == null || node.InnerText == "null" ? null : (T)GenDefDatabase.GetDefSilentFail(typeof(T), node.InnerText, false);
            }
        }
    }

    public static partial class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            LookMode mode = ScribeLook.Resolve(lookMode, typeof(T));
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.saver.EnterNode(label);
                if (list == null) Scribe.saver.WriteAttribute("IsNull", "True");
                else foreach (T item in list) ScribeLook.SaveItem(item, typeof(T), mode);
                Scribe.saver.ExitNode();
                return;
            }
            XmlNode node = Scribe.loader.curXmlParent?[label];
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                if (node == null || ScribeLook.IsNull(node))
                {
                    list = null;
                    return;
                }
                list = new List<T>();
                foreach (XmlNode li in ScribeLook.Items(node)) list.Add((T)ScribeLook.LoadItem(li, typeof(T), mode, ctorArgs));
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && mode == LookMode.Reference && node != null && !ScribeLook.IsNull(node))
            {
                list = new List<T>();
                foreach (XmlNode li in ScribeLook.Items(node)) list.Add((T)(object)Scribe.loader.Lookup(li.InnerText));
            }
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode = LookMode.Undefined, LookMode valueLookMode = LookMode.Undefined)
        {
            LookMode km = ScribeLook.Resolve(keyLookMode, typeof(K));
            LookMode vm = ScribeLook.Resolve(valueLookMode, typeof(V));
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.saver.EnterNode(label);
                if (dict == null) Scribe.saver.WriteAttribute("IsNull", "True");
                else
                {
                    Scribe.saver.EnterNode("keys");
                    foreach (K k in dict.Keys) ScribeLook.SaveItem(k, typeof(K), km);
                    Scribe.saver.ExitNode();
                    Scribe.saver.EnterNode("values");
                    foreach (V v in dict.Values) ScribeLook.SaveItem(v, typeof(V), vm);
                    Scribe.saver.ExitNode();
                }
                Scribe.saver.ExitNode();
                return;
            }
            XmlNode node = Scribe.loader.curXmlParent?[label];
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                if (node == null || ScribeLook.IsNull(node))
                {
                    dict = null;
                    return;
                }
                List<K> keys = ScribeLook.Items(node["keys"]).Select(li => (K)ScribeLook.LoadItem(li, typeof(K), km, null)).ToList();
                List<V> values = ScribeLook.Items(node["values"]).Select(li => (V)ScribeLook.LoadItem(li, typeof(V), vm, null)).ToList();
                dict = new Dictionary<K, V>();
                if (km == LookMode.Reference || vm == LookMode.Reference)
                {
                    Scribe.loader.SetPending(node, (keys, values));
                    return;
                }
                for (int i = 0; i < keys.Count && i < values.Count; i++)
                    if (keys[i] != null) dict[keys[i]] = values[i];
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && (km == LookMode.Reference || vm == LookMode.Reference) && node != null)
            {
                if (!(Scribe.loader.GetPending(node) is ValueTuple<List<K>, List<V>> loaded)) return;
                List<XmlNode> keyNodes = ScribeLook.Items(node["keys"]).ToList();
                List<XmlNode> valueNodes = ScribeLook.Items(node["values"]).ToList();
                dict = new Dictionary<K, V>();
                for (int i = 0; i < loaded.Item1.Count && i < loaded.Item2.Count; i++)
                {
                    K k = km == LookMode.Reference ? (K)(object)Scribe.loader.Lookup(keyNodes[i].InnerText) : loaded.Item1[i];
                    V v = vm == LookMode.Reference ? (V)(object)Scribe.loader.Lookup(valueNodes[i].InnerText) : loaded.Item2[i];
                    if (k != null) dict[k] = v;
                }
            }
        }
    }

    public static partial class ScribeLook
    {
        public static bool IsNull(XmlNode node) => node?.Attributes?["IsNull"]?.Value?.Equals("True", StringComparison.OrdinalIgnoreCase) == true;

        public static IEnumerable<XmlNode> Items(XmlNode node)
        {
            if (node == null) yield break;
            foreach (XmlNode c in node.ChildNodes)
                if (c.NodeType == XmlNodeType.Element) yield return c;
        }

        public static LookMode Resolve(LookMode mode, Type t)
        {
            if (mode != LookMode.Undefined) return mode;
            if (typeof(Def).IsAssignableFrom(t)) return LookMode.Def;
            if (typeof(IExposable).IsAssignableFrom(t)) return LookMode.Deep;
            if (typeof(ILoadReferenceable).IsAssignableFrom(t)) return LookMode.Reference;
            return LookMode.Value;
        }

        // Writes the current node's body for a deep-saved object: its class and its fields, or IsNull.
        public static void SaveDeepBody(object target, Type declared)
        {
            if (target == null)
            {
                Scribe.saver.WriteAttribute("IsNull", "True");
                return;
            }
            if (target.GetType() != declared) Scribe.saver.WriteAttribute("Class", target.GetType().FullName);
            if (target is IExposable ex) ex.ExposeData();
            else Log.Error("Deep-saving " + target.GetType() + ", which is not IExposable");
        }

        public static object LoadDeep(XmlNode node, Type declared, object[] ctorArgs)
        {
            if (IsNull(node)) return null;
            string cls = node.Attributes?["Class"]?.Value;
            Type t = cls != null ? GenTypes.GetTypeInAnyAssembly(cls) : declared;
            if (t == null)
            {
                Log.Error("Could not find class " + cls + " while loading " + node.Name);
                return null;
            }
            object obj;
            try
            {
                obj = ctorArgs != null && ctorArgs.Length > 0
                    ? Activator.CreateInstance(t, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, ctorArgs, null)
                    : Activator.CreateInstance(t, true);
            }
            catch (Exception e)
            {
                Log.Error("Could not create " + t + " while loading: " + e.Message);
                return null;
            }
            if (obj is IExposable ex)
            {
                Scribe.loader.RegisterExposed(ex, node);
                XmlNode parent = Scribe.loader.curXmlParent;
                Scribe.loader.curXmlParent = node;
                try { ex.ExposeData(); }
                finally { Scribe.loader.curXmlParent = parent; }
            }
            if (obj is ILoadReferenceable r) Scribe.loader.RegisterLoaded(r);
            return obj;
        }

        public static void SaveItem(object item, Type declared, LookMode mode)
        {
            switch (mode)
            {
                case LookMode.Deep:
                    Scribe.saver.EnterNode("li");
                    SaveDeepBody(item, declared);
                    Scribe.saver.ExitNode();
                    break;
                case LookMode.Reference:
                    Scribe.saver.WriteElement("li", item is ILoadReferenceable r ? r.GetUniqueLoadID() : "null");
                    break;
                case LookMode.Def:
                    Scribe.saver.WriteElement("li", item is Def d ? d.defName : "null");
                    break;
                default:
                    if (item == null)
                    {
                        Scribe.saver.EnterNode("li");
                        Scribe.saver.WriteAttribute("IsNull", "True");
                        Scribe.saver.ExitNode();
                    }
                    else Scribe.saver.WriteElement("li", ScribeText.ToText(item));
                    break;
            }
        }

        public static object LoadItem(XmlNode li, Type declared, LookMode mode, object[] ctorArgs)
        {
            switch (mode)
            {
                case LookMode.Deep: return LoadDeep(li, declared, ctorArgs);
                case LookMode.Reference: return null;
                case LookMode.Def: return li.InnerText == "null" ? null : GenDefDatabase.GetDefSilentFail(declared, li.InnerText, false);
                default:
                    if (IsNull(li)) return declared.IsValueType ? Activator.CreateInstance(declared) : null;
                    return ScribeText.FromText(li.InnerText, declared);
            }
        }
    }

    public static partial class GenFilePaths
    {
        /// <summary>
        /// In this stub, save data sits under a SaveData folder in the working directory and can be
        /// set directly; the game uses its own per-user data folder instead.
        /// </summary>
        public static string SaveDataFolderPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "SaveData");
        public static string ConfigFolderPath => Path.Combine(SaveDataFolderPath, "Config");
        public static string SavedGamesFolderPath => Path.Combine(SaveDataFolderPath, "Saves");
        public const string SavedGameExtension = ".rws";

        public static string FilePathForSavedGame(string gameName)
        {
            Directory.CreateDirectory(SavedGamesFolderPath);
            return Path.Combine(SavedGamesFolderPath, gameName + SavedGameExtension);
        }

        public static string SettingsFilePath => Path.Combine(ConfigFolderPath, "Prefs.xml");
    }

    public static partial class GameDataSaveLoader
    {
        public const string SavedGameRootElement = "savegame";
        public const string GameNodeName = "game";

        public static bool CurrentGameStateIsValuable => Current.Game != null;

        public static void SaveGame(string fileName)
        {
            Game game = Current.Game;
            if (game == null)
            {
                Log.Error("SaveGame without a game");
                return;
            }
            Scribe.saver.InitSaving(GenFilePaths.FilePathForSavedGame(fileName), SavedGameRootElement);
            try
            {
                // Unlike the game, which writes a meta header that records the version and the
                // loaded mods, this stub writes only a gameVersion element before the game node.
                string version = VersionControl.CurrentVersionString;
                Scribe_Values.Look(ref version, "gameVersion");
                Scribe_Deep.Look(ref game, GameNodeName);
                Scribe.saver.FinalizeSaving();
            }
            catch (Exception e)
            {
                Scribe.ForceStop();
                Log.Error("Exception while saving game: " + e);
            }
        }

        public static void LoadGame(string saveFileName)
        {
            LongEventHandler.QueueLongEvent(() => SavedGameLoaderNow.LoadGameFromSaveFileNow(saveFileName), "LoadingLongEvent", false, e =>
            {
                Scribe.ForceStop();
                Log.Error("Exception loading game " + saveFileName + ": " + e);
            });
        }
    }

    public static partial class SavedGameLoaderNow
    {
        // Builds a new Game from the save file and makes it the current, playing game.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadGameFromSaveFileNow(string fileName)
        {
            Scribe.loader.InitLoading(GenFilePaths.FilePathForSavedGame(fileName));
            Game game = null;
            try
            {
                Scribe_Deep.Look(ref game, GameDataSaveLoader.GameNodeName);
                Scribe.loader.FinalizeLoading();
            }
            catch
            {
                Scribe.ForceStop();
                throw;
            }
            if (game == null) throw new Exception("The save " + fileName + " holds no game.");
            Current.Game = game;
            Current.ProgramState = ProgramState.Playing;
            Current.Root = new Root_Play();
            foreach (GameComponent c in game.components.ToList()) c.FinalizeInit();
            game.LoadedGameNotify();
        }
    }

    public static partial class GenScene
    {
        public static void GoToMainMenu()
        {
            // This stub resets the game, program state, root and window stack at once, in place.
            // The game instead queues a long event that clears the game and loads the Entry scene.
            LongEventHandler.ClearQueue();
            Current.Game = null;
            Current.ProgramState = ProgramState.Entry;
            Current.Root = new Root_Entry();
            Find.WindowStack = new WindowStack();
        }
    }
}
