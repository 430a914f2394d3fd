using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Verse;
using ProgressionMP.Net;

namespace ProgressionMP.Compat
{
    // During a session every player uses the host's mod settings, so mods that read them in the
    // simulation decide alike. A mod's settings travel as the XML that Scribe writes for them,
    // under a key naming the mod. A client sets its own settings aside the first time the host's
    // replace them, and gets them back when the session ends. The host's values live in memory
    // only; a client's own are written back to its settings files at the end, since a settings
    // window closed during the session writes the values it then held.
    public static class ModSettingsMirror
    {
        /// <summary>
        /// The settings object a mod has loaded; null until the mod asks for its settings.
        /// </summary>
        static readonly FieldInfo f_modSettings = AccessTools.Field(typeof(Mod), "modSettings");

        /// <summary>
        /// The host's settings as last received, by key.
        /// </summary>
        static readonly Dictionary<string, string> hostSettings = new Dictionary<string, string>();

        /// <summary>
        /// This machine's own settings from before the host's first replaced them, by key.
        /// </summary>
        static readonly Dictionary<string, string> ownSettings = new Dictionary<string, string>();

        /// <summary>
        /// Every running mod's loaded settings except this mod's own: a count, then a key and an
        /// XML string per mod. Never null.
        /// </summary>
        public static byte[] CaptureHostSettings()
        {
            var captured = new List<(string key, string xml)>();
            foreach (Mod mod in LoadedModManager.ModHandles)
            {
                if (mod is PMPMod) continue;
                string xml = Capture(mod);
                if (xml != null) captured.Add((Key(mod), xml));
            }
            var w = new ByteWriter();
            w.WriteInt(captured.Count);
            foreach (var (key, xml) in captured)
            {
                w.WriteString(key);
                w.WriteString(xml);
            }
            return w.ToArray();
        }

        /// <summary>
        /// A client applies the host's settings before it loads the host's world and remembers
        /// them for ReapplyHost.
        /// </summary>
        public static void ApplyHostSettings(byte[] data)
        {
            try
            {
                var r = new ByteReader(data);
                int count = r.ReadInt();
                for (int i = 0; i < count; i++)
                    Take(r.ReadString(), r.ReadString());
            }
            catch (Exception e)
            {
                PMPLog.Warning("Could not read the host's mod settings: " + e.Message);
            }
        }

        /// <summary>
        /// One mod's settings as two strings, its key and its XML; null when the mod has none
        /// loaded.
        /// </summary>
        public static byte[] CaptureOne(Mod mod)
        {
            if (mod == null || mod is PMPMod) return null;
            string xml = Capture(mod);
            if (xml == null) return null;
            var w = new ByteWriter();
            w.WriteString(Key(mod));
            w.WriteString(xml);
            return w.ToArray();
        }

        /// <summary>
        /// Runs on every machine inside the command. The host's settings are its own already, so
        /// only clients write them into the mod.
        /// </summary>
        public static void ApplyOne(string key, string xml)
        {
            if (Session.IsHost) return;
            Take(key, xml);
        }

        /// <summary>
        /// Puts the host's last known settings back into the mod, undoing a client's edit.
        /// </summary>
        public static void ReapplyHost(Mod mod)
        {
            if (mod != null && hostSettings.TryGetValue(Key(mod), out string xml))
                Load(mod, xml);
        }

        /// <summary>
        /// Puts this machine's own settings back, in memory and in their files, once the session
        /// is over.
        /// </summary>
        public static void RestoreOwn()
        {
            foreach (var kv in ownSettings)
            {
                Mod mod = ModOf(kv.Key);
                if (mod == null) continue;
                Load(mod, kv.Value);
                mod.WriteSettings();
            }
            ownSettings.Clear();
            hostSettings.Clear();
        }

        static void Take(string key, string xml)
        {
            if (key == null || xml == null) return;
            Mod mod = ModOf(key);
            if (mod == null) return;
            hostSettings[key] = xml;
            if (!ownSettings.ContainsKey(key))
            {
                string own = Capture(mod);
                if (own != null) ownSettings[key] = own;
            }
            Load(mod, xml);
        }

        /// <summary>
        /// The package id and the Mod class, since one mod can have several Mod classes.
        /// </summary>
        static string Key(Mod mod) => (mod.Content?.PackageId ?? "").ToLowerInvariant() + "/" + mod.GetType().FullName;

        static Mod ModOf(string key) =>
            LoadedModManager.ModHandles.FirstOrDefault(m => !(m is PMPMod) && Key(m) == key);

        static ModSettings SettingsOf(Mod mod) => f_modSettings?.GetValue(mod) as ModSettings;

        static string Capture(Mod mod)
        {
            ModSettings settings = SettingsOf(mod);
            if (settings == null || Scribe.mode != LoadSaveMode.Inactive) return null;
            try { return Scribe.saver.DebugOutputFor(settings); }
            catch (Exception e)
            {
                PMPLog.Warning($"Could not read the settings of {Key(mod)}: {e.Message}");
                return null;
            }
            finally
            {
                // A failed write must not leave the next one, or the game, in a writing state.
                if (Scribe.mode != LoadSaveMode.Inactive) Scribe.ForceStop();
            }
        }

        /// <summary>
        /// Reads the XML into the mod's existing settings object, so whatever holds that object
        /// sees the new values. Scribe loads from a file, so the XML goes through a temporary one.
        /// </summary>
        static void Load(Mod mod, string xml)
        {
            ModSettings settings = SettingsOf(mod);
            if (settings == null || Scribe.mode != LoadSaveMode.Inactive) return;
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, xml);
                Scribe.loader.InitLoading(path);
                settings.ExposeData();
                Scribe.loader.FinalizeLoading();
            }
            catch (Exception e)
            {
                PMPLog.Warning($"Could not apply the settings of {Key(mod)}: {e.Message}");
            }
            finally
            {
                if (Scribe.mode != LoadSaveMode.Inactive) Scribe.ForceStop();
                try { File.Delete(path); } catch { }
            }
        }
    }
}
