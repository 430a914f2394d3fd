// Stand-in of the game for this mod: mods, their content packs, settings and loading, written from the mod's calls.
using System;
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
    public partial class ModContentPack
    {
        public string RootDir;
        public string packageId;
        public string Name;
        public int loadOrder;
        public List<Assembly> assemblies = new List<Assembly>();

        public ModContentPack(string rootDir, string packageId, string name, int loadOrder)
        {
            RootDir = rootDir;
            this.packageId = packageId?.ToLowerInvariant();
            PackageIdPlayerFacing = packageId;
            Name = name;
            this.loadOrder = loadOrder;
        }

        public string PackageId => packageId;
        public string PackageIdPlayerFacing { get; }
        public string FolderName => new DirectoryInfo(RootDir).Name;

        public override string ToString() => Name;
    }

    public abstract partial class Mod
    {
        public ModSettings modSettings;
        public ModContentPack intContent;

        public Mod(ModContentPack content)
        {
            intContent = content;
        }

        public ModContentPack Content => intContent;

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                // The settings file is named after the settings class here, while the game names
                // it after the Mod subclass (its GetType().Name). A settings file the game wrote
                // is therefore found only when the two names match.
                modSettings = LoadedModManager.ReadModSettings<T>(intContent?.FolderName ?? GetType().Name, typeof(T).Name);
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }

        public virtual void WriteSettings()
        {
            modSettings?.Write();
        }

        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public abstract partial class ModSettings : IExposable
    {
        public Mod Mod;

        public virtual void ExposeData() { }

        public void Write()
        {
            // The file name uses the settings class name, which matches GetSettings above; the
            // game uses the Mod subclass name instead.
            LoadedModManager.WriteModSettings(Mod?.Content?.FolderName ?? Mod?.GetType().Name ?? "Unknown", GetType().Name, this);
        }
    }

    public static partial class LoadedModManager
    {
        private static readonly List<ModContentPack> runningMods = new List<ModContentPack>();
        private static readonly Dictionary<Type, Mod> runningModClasses = new Dictionary<Type, Mod>();
        private static readonly List<Assembly> modAssemblies = new List<Assembly>();
        private static bool resolverInstalled;

        public static List<ModContentPack> RunningModsListForReading => runningMods;
        public static IEnumerable<ModContentPack> RunningMods => runningMods;
        public static IEnumerable<Mod> ModHandles => runningModClasses.Values;
        public static IEnumerable<Assembly> ModAssemblies => modAssemblies;

        public static T GetMod<T>() where T : Mod => runningModClasses.TryGetValue(typeof(T), out Mod m) ? (T)m : null;
        public static Mod GetMod(Type type) => runningModClasses.TryGetValue(type, out Mod m) ? m : null;

        public static string GetSettingsFilename(string modIdentifier, string settingsTypeName)
        {
            return Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + modIdentifier + "_" + settingsTypeName + ".xml");
        }

        public static T ReadModSettings<T>(string modIdentifier, string settingsTypeName) where T : ModSettings, new()
        {
            string path = GetSettingsFilename(modIdentifier, settingsTypeName);
            T settings = null;
            if (File.Exists(path))
            {
                try
                {
                    Scribe.loader.InitLoading(path);
                    Scribe_Deep.Look(ref settings, "ModSettings");
                    Scribe.loader.FinalizeLoading();
                }
                catch (Exception e)
                {
                    Scribe.ForceStop();
                    Log.Warning("Could not load mod settings from " + path + ": " + e.Message);
                    settings = null;
                }
            }
            return settings ?? new T();
        }

        public static void WriteModSettings(string modIdentifier, string settingsTypeName, ModSettings settings)
        {
            string path = GetSettingsFilename(modIdentifier, settingsTypeName);
            Scribe.saver.InitSaving(path, "SettingsBlock");
            try
            {
                Scribe_Deep.Look(ref settings, "ModSettings");
                Scribe.saver.FinalizeSaving();
            }
            catch (Exception e)
            {
                Scribe.ForceStop();
                Log.Error("Could not save mod settings to " + path + ": " + e);
            }
        }

        // Loads the mods in these folders, in this order, as the game does at startup.
        public static void LoadAllMods(IEnumerable<string> modFolders)
        {
            InstallResolver();
            foreach (string folder in modFolders)
            {
                string root = Path.GetFullPath(folder);
                string packageId = null, name = null;
                string about = Path.Combine(root, "About", "About.xml");
                if (File.Exists(about))
                {
                    try
                    {
                        var doc = new XmlDocument();
                        doc.Load(about);
                        packageId = doc.DocumentElement?["packageId"]?.InnerText?.Trim();
                        name = doc.DocumentElement?["name"]?.InnerText?.Trim();
                    }
                    catch (Exception e) { Log.Error("Could not read " + about + ": " + e.Message); }
                }
                else Log.Warning("Mod folder " + root + " has no About/About.xml");
                var pack = new ModContentPack(root, packageId ?? new DirectoryInfo(root).Name, name ?? new DirectoryInfo(root).Name, runningMods.Count);
                runningMods.Add(pack);
            }
            foreach (ModContentPack pack in runningMods) LoadAssemblies(pack);
            GenTypes.ClearCache();
            DefLoader.LoadDefs(runningMods);
            DefOfHelper.RebindAllDefOfs(false);
            PlayDataLoader.Loaded = true;
            foreach (ModContentPack pack in runningMods)
            {
                foreach (Assembly asm in pack.assemblies)
                {
                    foreach (Type t in GenTypes.TypesOf(asm).Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                    {
                        if (runningModClasses.ContainsKey(t)) continue;
                        try { runningModClasses[t] = (Mod)Activator.CreateInstance(t, pack); }
                        catch (Exception e) { Log.Error("Error constructing mod " + t + ": " + (e.InnerException ?? e)); }
                    }
                }
            }
            StaticConstructorOnStartupUtility.CallAll();
        }

        private static readonly HashSet<string> notModAssemblies = new HashSet<string> { "Assembly-CSharp", "0Harmony", "HarmonyLib", "Assembly-CSharp-firstpass" };

        private static void LoadAssemblies(ModContentPack pack)
        {
            string dir = Path.Combine(pack.RootDir, "Assemblies");
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                string asmName;
                try { asmName = AssemblyName.GetAssemblyName(file).Name; }
                catch (Exception e)
                {
                    Log.Warning("Skipping " + file + ": " + e.Message);
                    continue;
                }
                if (notModAssemblies.Contains(asmName)) continue;
                Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && a.GetName().Name == asmName);
                if (asm != null && modAssemblies.Contains(asm)) continue;
                if (asm == null)
                {
                    try { asm = Assembly.LoadFrom(file); }
                    catch (Exception e)
                    {
                        Log.Error("Could not load assembly " + file + ": " + e.Message);
                        continue;
                    }
                }
                pack.assemblies.Add(asm);
                modAssemblies.Add(asm);
            }
        }

        // A mod assembly that names an assembly already loaded (another version of it) gets the loaded one.
        private static void InstallResolver()
        {
            if (resolverInstalled) return;
            resolverInstalled = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string n = new AssemblyName(args.Name).Name;
                return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && a.GetName().Name == n);
            };
        }
    }

    public static partial class GenTypes
    {
        private static List<Type> allTypesCached;
        private static readonly Dictionary<string, Type> byName = new Dictionary<string, Type>();

        public static readonly List<string> IgnoredNamespaceNames = new List<string> { "Verse", "RimWorld", "RimWorld.Planet", "Verse.AI", "Verse.AI.Group", "Verse.Sound", "UnityEngine" };

        public static void ClearCache()
        {
            allTypesCached = null;
            byName.Clear();
        }

        public static IEnumerable<Assembly> AllActiveAssemblies
        {
            get
            {
                yield return typeof(Game).Assembly;
                foreach (Assembly a in LoadedModManager.ModAssemblies)
                    if (a != typeof(Game).Assembly) yield return a;
            }
        }

        public static IEnumerable<Type> TypesOf(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        public static List<Type> AllTypes => allTypesCached ??= AllActiveAssemblies.SelectMany(TypesOf).ToList();

        public static List<Type> AllSubclasses(this Type baseType) => AllTypes.Where(t => t != baseType && baseType.IsAssignableFrom(t) && (t.IsSubclassOf(baseType) || baseType.IsInterface)).ToList();

        public static List<Type> AllSubclassesNonAbstract(this Type baseType) => AllSubclasses(baseType).Where(t => !t.IsAbstract && !t.IsInterface).ToList();

        public static IEnumerable<Type> AllTypesWithAttribute<TAttr>() where TAttr : Attribute => AllTypes.Where(t => t.IsDefined(typeof(TAttr), false));

        public static Type GetTypeInAnyAssembly(string typeName, string namespaceIfAmbiguous = null)
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            if (byName.TryGetValue(typeName, out Type cached)) return cached;
            Type found = AllTypes.FirstOrDefault(t => t.FullName == typeName)
                ?? (namespaceIfAmbiguous != null ? AllTypes.FirstOrDefault(t => t.Namespace == namespaceIfAmbiguous && t.Name == typeName) : null)
                ?? IgnoredNamespaceNames.Select(ns => AllTypes.FirstOrDefault(t => t.Namespace == ns && t.Name == typeName)).FirstOrDefault(t => t != null)
                ?? Type.GetType(typeName, false)
                ?? AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).Select(a => a.GetType(typeName, false)).FirstOrDefault(t => t != null);
            byName[typeName] = found;
            return found;
        }
    }

    public static partial class PlayDataLoader
    {
        public static bool Loaded;
    }
}
