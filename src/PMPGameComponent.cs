/*
 * Keeps per-player state inside the world save as a game component, in maps keyed by string plus a
 * list of ints. Other code can push its latest state into these collections through the BeforeSave
 * event, which fires only when saving, before anything is written. ExposeData runs for both saving
 * and loading. After each collection is looked up, a null result is replaced with an empty one, so
 * readers never see null. Get returns null while no game is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using RimWorld;
using ProgressionMP.Net;

namespace ProgressionMP
{
    public class PMPGameComponent : GameComponent
    {
        // Per-player state, saved with the world.
        public Dictionary<string, int> psAvatars = new Dictionary<string, int>();
        public Dictionary<string, string> psSettings = new Dictionary<string, string>();
        public Dictionary<string, Thing> psHeld = new Dictionary<string, Thing>();
        public Dictionary<string, string> psNeedPrefs = new Dictionary<string, string>();
        public List<int> psOrderedJobs = new List<int>();

        /// <summary>Fires just before the world is saved.</summary>
        public static event Action<PMPGameComponent> BeforeSave;

        private readonly Game game;
        /// <summary>
        /// The game is kept so LoadedGame can hand it to Session.NotifyGameLoaded.
        /// </summary>
        public PMPGameComponent(Game game) { this.game = game; }

        public static PMPGameComponent Get()
        {
            return Current.Game?.GetComponent<PMPGameComponent>();
        }

        public override void LoadedGame()
        {
            Session.NotifyGameLoaded(game);
        }

        public override void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // A subscriber that throws is logged instead of aborting the save, but handlers
                // after it in the invocation list are not called.
                try { BeforeSave?.Invoke(this); }
                catch (Exception e) { PMPLog.Error($"Saving per-player state: {e.Message}"); }
            }
            Scribe_Collections.Look(ref psAvatars, "psAvatars", LookMode.Value, LookMode.Value);
            if (psAvatars == null) psAvatars = new Dictionary<string, int>();
            Scribe_Collections.Look(ref psSettings, "psSettings", LookMode.Value, LookMode.Value);
            if (psSettings == null) psSettings = new Dictionary<string, string>();
            // Pruning happens only when saving, before the deep save below. This keeps the saved
            // entries to things that still exist and sit outside any map or container.
            if (Scribe.mode == LoadSaveMode.Saving && psHeld != null)
            {
                // Forget held items that no longer exist or are held elsewhere.
                foreach (var key in psHeld.Where(kv => kv.Value == null || kv.Value.Destroyed
                    || kv.Value.Spawned || kv.Value.ParentHolder != null)
                    .Select(kv => kv.Key).ToList()) psHeld.Remove(key);
            }
            Scribe_Collections.Look(ref psHeld, "psHeld", LookMode.Value, LookMode.Deep);
            if (psHeld == null) psHeld = new Dictionary<string, Thing>();
            Scribe_Collections.Look(ref psNeedPrefs, "psNeedPrefs", LookMode.Value, LookMode.Value);
            if (psNeedPrefs == null) psNeedPrefs = new Dictionary<string, string>();
            // A list of ints needs only one LookMode, unlike the dictionaries above, which need
            // one for keys and one for values.
            Scribe_Collections.Look(ref psOrderedJobs, "psOrderedJobs", LookMode.Value);
            if (psOrderedJobs == null) psOrderedJobs = new List<int>();
        }
    }
}
