/*
 * Mod entry point. On construction it stores the mod instance, its settings and one Harmony
 * instance in static fields, then applies this assembly's attribute patches at once. It queues the
 * remaining sync and compatibility setup to run after loading finishes. Each setup step is wrapped
 * so a failure is logged and later steps still run. PMPSettings holds the player and host options,
 * saves them with defaults and draws the settings window.
 */
using System;
using System.Linq;
using UnityEngine;
using Verse;
using RimWorld;
using RimWorld.Planet;
using HarmonyLib;
using ProgressionMP.Net;

namespace ProgressionMP
{
    public class PMPMod : Mod
    {
        /// <summary>
        /// Identifies every patch this mod makes through the shared Harmony instance.
        /// </summary>
        public const string HarmonyId = "lantatec.progressionmultiplayer";
        public const string Version = "0.0.1";
        public const int ProtocolVersion = 35;

        public static PMPMod Instance;
        public static PMPSettings Settings;
        public static Harmony Harmony;

        public PMPMod(ModContentPack content) : base(content)
        {
            // Instance and Settings are set before any patching, so patches and setup steps that
            // run afterwards can read them.
            Instance = this;
            Settings = GetSettings<PMPSettings>();
            Harmony = new Harmony(HarmonyId);
            // A failure here is only logged, so the constructor still goes on to queue LatePatch.
            try { Harmony.PatchAll(typeof(PMPMod).Assembly); }
            catch (Exception e) { PMPLog.Error("Core patching failed: " + e); }
            // ExecuteWhenFinished defers the call until the current long loading event completes,
            // rather than running it inside the constructor.
            LongEventHandler.ExecuteWhenFinished(LatePatch);
        }

        /// <summary>
        /// Runs the setup steps one by one in the listed order. A step that throws is logged by
        /// SafeRun and does not stop the steps after it, so the ready message is still printed when
        /// some steps failed.
        /// </summary>
        private static void LatePatch()
        {
            SafeRun("sync methods", Sync.VanillaSync.Init);
            SafeRun("designator sync", Sync.DesignatorSync.Init);
            SafeRun("intercepted-call guard", Sync.InterceptGuard.Init);
            SafeRun("gizmo sync", Sync.GizmoSync.Init);
            SafeRun("map views", Sync.MapViews.Init);
            SafeRun("view switching", Sync.ViewSwitch.Init);
            SafeRun("window choices", Sync.CommandWindows.Init);
            SafeRun("ritual start windows", Sync.RitualSync.Init);
            SafeRun("caravans and trade", Sync.CaravanSync.Init);
            SafeRun("research, quests, letters and names", Sync.PlayerChoiceSync.Init);
            SafeRun("watch sync", Sync.WatchSync.Init);
            SafeRun("policy editors", Sync.PolicySync.Init);
            SafeRun("cosmetic RNG isolation", Sync.RandIsolation.Init);
            SafeRun("frame-updated map state", Sync.FrameState.Init);
            SafeRun("tick rate", Sync.TickRateSync.Init);
            SafeRun("pawn facing", Sync.PawnFacingSync.Init);
            SafeRun("RNG audit", Sync.RandAudit.Init);
            SafeRun("job audit", Sync.JobAudit.Init);
            SafeRun("job failure tracing", Sync.JobFailTrace.Init);
            SafeRun("outside-simulation change watch", Sync.SimWatch.Init);
            SafeRun("map generation and lord tracing", Sync.WorldTrace.Init);
            SafeRun("error log watch", Sync.LogWatch.Init);
            SafeRun("UI preview sandbox", Sync.UISandbox.Init);
            SafeRun("mod compatibility", Compat.ModCompat.Init);
            SafeRun("Multiplayer API sync points", Compat.MultiplayerApiBridge.Init);
            SafeRun("mod windows", Sync.ModWindowWatch.Init);
            SafeRun("deterministic random numbers and threads", Sync.SimRandom.Init);
            SafeRun("game-time clocks", Sync.DetClock.Init);
            SafeRun("simulation guards", Sync.SimGuards.Init);
            // Runs after every setup step, whether or not any of them failed.
            Sync.ILScan.Clear();
            // The registered count is read after all steps, so it includes whatever the steps that
            // succeeded added.
            PMPLog.Message($"Ready. Version {Version}, protocol {ProtocolVersion}. {Sync.SyncMethods.Count} synced methods registered.");
        }

        /// <summary>
        /// Logs the full exception text, including its stack trace, with a short label naming the
        /// step that failed.
        /// </summary>
        public static void SafeRun(string what, Action action)
        {
            try { action(); }
            catch (Exception e) { PMPLog.Error($"Failed to initialise {what}: {e}"); }
        }

        /// <summary>
        /// Shown as the heading for this mod in the game's settings list.
        /// </summary>
        public override string SettingsCategory() => "Progression Multiplayer v" + Version;

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Settings.DoWindow(inRect);
        }
    }

    /// <summary>
    /// Player and host options stored in the mod's config file. The defaults in ExposeData match
    /// the field initialisers, so a missing key loads the same value a fresh install would have.
    /// </summary>
    public class PMPSettings : ModSettings
    {
        public string username = "";
        public string lastAddress = "127.0.0.1";
        public int port = 30564;
        public int maxLagTicks = 240;
        public int checksumInterval = 60;
        public int caiUpdateInterval = 2;
        public bool detailedDesyncReports = true;
        public bool verboseDesyncTracing = false;
        public bool showOverlay = true;
        public bool perPlayerFog = true;
        public Color playerColor = new Color(0, 0, 0, 0);
        public bool useFavoriteColor = true;
        public bool showCursors = true;
        public bool showSelectionGlow = true;
        public bool showOwnSelectionGlow = true;
        public bool middleClickPing = true;

        /// <summary>
        /// Fills an empty name lazily. It tries the Steam persona name first, and uses "Player"
        /// plus a number from 100 to 999 (e.g. "Player417") if Steam throws, returns nothing or
        /// returns "???". The result is stored back in the field, so later reads return the same
        /// name.
        /// </summary>
        public string Username
        {
            get
            {
                if (username.NullOrEmpty())
                {
                    try { username = SteamUtility.SteamPersonaName; } catch { }
                    if (username.NullOrEmpty() || username == "???") username = "Player" + Rand.RangeInclusive(100, 999);
                }
                return username;
            }
        }

        /// <summary>
        /// Each key's default here matches its field initialiser above.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Values.Look(ref username, "username", "");
            Scribe_Values.Look(ref lastAddress, "lastAddress", "127.0.0.1");
            Scribe_Values.Look(ref port, "port", 30564);
            Scribe_Values.Look(ref maxLagTicks, "maxLagTicks", 240);
            Scribe_Values.Look(ref checksumInterval, "checksumInterval", 60);
            Scribe_Values.Look(ref caiUpdateInterval, "caiUpdateInterval", 2);
            Scribe_Values.Look(ref detailedDesyncReports, "detailedDesyncReports", true);
            Scribe_Values.Look(ref verboseDesyncTracing, "verboseDesyncTracing", false);
            Scribe_Values.Look(ref showOverlay, "showOverlay", true);
            Scribe_Values.Look(ref perPlayerFog, "perPlayerFog", true);
            Scribe_Values.Look(ref playerColor, "playerColor", new Color(0, 0, 0, 0));
            Scribe_Values.Look(ref useFavoriteColor, "useFavoriteColor", true);
            Scribe_Values.Look(ref showCursors, "showCursors", true);
            Scribe_Values.Look(ref showSelectionGlow, "showSelectionGlow", true);
            Scribe_Values.Look(ref showOwnSelectionGlow, "showOwnSelectionGlow", true);
            Scribe_Values.Look(ref middleClickPing, "middleClickPing", true);
        }

        /// <summary>
        /// Draws the settings window top to bottom with a Listing_Standard. Every control writes
        /// straight into the fields, so edits take effect immediately.
        /// </summary>
        public void DoWindow(Rect inRect)
        {
            Listing_Standard ls = new Listing_Standard();
            ls.Begin(inRect);
            ls.Label("Player name");
            username = ls.TextEntry(username);
            ls.Gap(6);
            Rect swatchRow = ls.GetRect(28);
            // The swatch shows UI.PlayerPresence.LocalColor, not the playerColor field directly.
            // The button opens a separate colour dialog.
            Widgets.DrawBoxSolid(new Rect(swatchRow.x, swatchRow.y + 2, 24, 24), UI.PlayerPresence.LocalColor);
            Widgets.DrawBox(new Rect(swatchRow.x, swatchRow.y + 2, 24, 24));
            if (Widgets.ButtonText(new Rect(swatchRow.x + 32, swatchRow.y, 200, 28), "Choose your colour..."))
                Find.WindowStack.Add(new UI.Dialog_PlayerColor());

            ls.CheckboxLabeled("Show other players' cursors", ref showCursors);
            ls.CheckboxLabeled("Show selection glows (other players')", ref showSelectionGlow);
            ls.CheckboxLabeled("Show my own selection glow", ref showOwnSelectionGlow);
            ls.CheckboxLabeled("Middle-click (without dragging) pings a map location", ref middleClickPing);

            ls.Gap(12);
            ls.Label($"Default port: {port}");
            // The text buffer is rebuilt from port on every draw.
            string buffer = port.ToString();
            ls.IntEntry(ref port, ref buffer);

            ls.Gap(12);
            // The three values below are the ones SessionConfig.FromLocalSettings copies for the
            // host to send.
            ls.Label("These settings only matter on the host. The host sends them to everyone when a session starts.");
            ls.Label($"Max client lag before the host waits: {maxLagTicks} ticks");
            // Slider returns a float that the cast truncates, e.g. 240.7 becomes 240, keeping the
            // value within 60–1200.
            maxLagTicks = (int)ls.Slider(maxLagTicks, 60, 1200);
            ls.Label($"Desync check interval: every {checksumInterval} ticks");
            // Keeps the checksum interval within 15–600 ticks.
            checksumInterval = (int)ls.Slider(checksumInterval, 15, 600);
            ls.Label($"CAI 5000 sight update interval: every {caiUpdateInterval} ticks (lower is more accurate, higher is faster)");
            // Keeps the CAI sight update interval within 1–10 ticks.
            caiUpdateInterval = (int)ls.Slider(caiUpdateInterval, 1, 10);

            ls.Gap(12);
            ls.CheckboxLabeled("Write detailed desync reports", ref detailedDesyncReports);
            ls.CheckboxLabeled("Verbose desync tracing (slow: traces every random number in every tick)", ref verboseDesyncTracing,
                "Records where every random number came from in every tick, not only in the checked ones, so a desync report shows the exact draw that differed between the last matching check and the failed one. It also lists random numbers drawn by mod code. This costs a lot of speed: turn it on while hunting a desync, on every player's game.");
            ls.CheckboxLabeled("Show multiplayer status overlay", ref showOverlay);
            ls.CheckboxLabeled("Per-player fog of war (CAI): see only what your own character sees", ref perPlayerFog,
                "With CAI 5000 fog of war, show the fog around the character you control (Perspective Shift) instead of the whole colony's view. Only changes what is drawn on this machine.");
            ls.End();
        }
    }
}
