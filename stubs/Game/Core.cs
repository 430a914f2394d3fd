// Stand-in of the game for this mod: core types (game, root, ticks, ids, random, log, long events), written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public enum ProgramState
    {
        Entry,
        MapInitializing,
        Playing
    }

    public static partial class Current
    {
        public static Game Game { get; set; }
        public static ProgramState ProgramState { get; set; } = ProgramState.Entry;
        public static Root Root { get; set; }
    }

    public static partial class Find
    {
        public static UIRoot UIRoot => Current.Root?.uiRoot;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static UniqueIDsManager UniqueIDsManager => Current.Game?.uniqueIDsManager;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static List<Map> Maps => Current.Game?.Maps;
    }

    public partial class Game : IExposable
    {
        public List<Map> maps = new List<Map>();
        public sbyte currentMapIndex = -1;
        public TickManager tickManager = new TickManager();
        public UniqueIDsManager uniqueIDsManager = new UniqueIDsManager();
        public PlaySettings playSettings = new PlaySettings();
        public List<GameComponent> components = new List<GameComponent>();
        public World world;

        public Game()
        {
            FillComponents();
        }

        public List<Map> Maps => maps;
        public World World
        {
            get => world;
            set => world = value;
        }

        public Map CurrentMap
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => currentMapIndex < 0 || currentMapIndex >= maps.Count ? null : maps[currentMapIndex];
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                int i = value == null ? -1 : maps.IndexOf(value);
                currentMapIndex = (sbyte)i;
            }
        }

        // One component of every non-abstract GameComponent subclass that has a (Game) constructor.
        public void FillComponents()
        {
            components.RemoveAll(c => c == null);
            foreach (Type t in GenTypes.AllSubclassesNonAbstract(typeof(GameComponent)))
            {
                if (components.Any(c => c.GetType() == t)) continue;
                if (t.GetConstructor(new[] { typeof(Game) }) == null) continue;
                try { components.Add((GameComponent)Activator.CreateInstance(t, this)); }
                catch (Exception e) { Log.Error("Could not create game component " + t + ": " + e); }
            }
        }

        public T GetComponent<T>() where T : GameComponent
        {
            foreach (GameComponent c in components)
                if (c is T t) return t;
            return null;
        }

        public GameComponent GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c));

        public void AddMap(Map map)
        {
            maps.Add(map);
            map.Index = maps.Count - 1;
            if (currentMapIndex < 0) currentMapIndex = (sbyte)(maps.Count - 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeinitAndRemoveMap(Map map, bool notifyPlayer)
        {
            if (map == null || !maps.Contains(map)) return;
            Map shown = CurrentMap;
            maps.Remove(map);
            map.Dispose();
            for (int i = 0; i < maps.Count; i++) maps[i].Index = i;
            CurrentMap = shown == map ? (maps.Count > 0 ? maps[0] : null) : shown;
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref tickManager, "tickManager");
            Scribe_Deep.Look(ref uniqueIDsManager, "uniqueIDsManager");
            Scribe_Deep.Look(ref playSettings, "playSettings");
            Scribe_Deep.Look(ref world, "world");
            Scribe_Collections.Look(ref maps, "maps", LookMode.Deep);
            Scribe_Values.Look(ref currentMapIndex, "currentMapIndex", (sbyte)-1);
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
            Scribe_Deep.Look(ref outfitDatabase, "outfitDatabase");
            Scribe_Deep.Look(ref foodRestrictionDatabase, "foodRestrictionDatabase");
            Scribe_Deep.Look(ref drugPolicyDatabase, "drugPolicyDatabase");
            Scribe_Deep.Look(ref readingPolicyDatabase, "readingPolicyDatabase");
            ExposeDataMore();
            ExposeDataPawns();
            ExposeDataMap();
            ExposeDataUI();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                tickManager ??= new TickManager();
                uniqueIDsManager ??= new UniqueIDsManager();
                playSettings ??= new PlaySettings();
                maps ??= new List<Map>();
                components ??= new List<GameComponent>();
                outfitDatabase ??= new OutfitDatabase();
                foodRestrictionDatabase ??= new FoodRestrictionDatabase();
                drugPolicyDatabase ??= new DrugPolicyDatabase();
                readingPolicyDatabase ??= new ReadingPolicyDatabase();
                FillComponents();
                for (int i = 0; i < maps.Count; i++) maps[i].Index = i;
            }
        }

        // Other areas add their own Game fields to the save here: one hook for each area.
        partial void ExposeDataMore();
        partial void ExposeDataPawns();
        partial void ExposeDataMap();
        partial void ExposeDataUI();

        public void LoadedGameNotify()
        {
            foreach (GameComponent c in components.ToList())
            {
                try { c.LoadedGame(); }
                catch (Exception e) { Log.Error("Exception in LoadedGame of " + c.GetType() + ": " + e); }
            }
        }

        public void PreClose() { }
    }

    public abstract partial class GameComponent : IExposable
    {
        public GameComponent() { }
        public virtual void GameComponentTick() { }
        public virtual void GameComponentUpdate() { }
        public virtual void GameComponentOnGUI() { }
        public virtual void FinalizeInit() { }
        public virtual void StartedNewGame() { }
        public virtual void LoadedGame() { }
        public virtual void ExposeData() { }
    }

    public abstract partial class MapComponent : IExposable
    {
        public Map map;
        public MapComponent(Map map) { this.map = map; }
        public virtual void MapComponentTick() { }
        public virtual void MapComponentUpdate() { }
        public virtual void ExposeData() { }
    }

    public partial class Map : IExposable, ILoadReferenceable
    {
        public int uniqueID = -1;
        public int generationTick;
        public List<MapComponent> components = new List<MapComponent>();
        public MapParent info_parent;
        private bool disposed;
        public int Index { get; set; } = -1;

        public MapParent Parent
        {
            get => info_parent;
            set => info_parent = value;
        }

        public PlanetTile Tile => info_parent != null ? info_parent.Tile : PlanetTile.Invalid;

        public void ConstructComponents()
        {
            foreach (Type t in GenTypes.AllSubclassesNonAbstract(typeof(MapComponent)))
            {
                if (components.Any(c => c.GetType() == t)) continue;
                if (t.GetConstructor(new[] { typeof(Map) }) == null) continue;
                try { components.Add((MapComponent)Activator.CreateInstance(t, this)); }
                catch (Exception e) { Log.Error("Could not create map component " + t + ": " + e); }
            }
        }

        public T GetComponent<T>() where T : MapComponent
        {
            foreach (MapComponent c in components)
                if (c is T t) return t;
            return null;
        }

        public MapComponent GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c));

        public void MapPreTick() { }

        public void MapPostTick()
        {
            TickThings();
            brightnessTracker.Tick();
            foreach (MapComponent c in components.ToList()) c.MapComponentTick();
            lordManager?.LordManagerTick();
        }

        public void MapUpdate()
        {
            foreach (MapComponent c in components.ToList()) c.MapComponentUpdate();
            MapUpdateMore();
        }

        // The spawned things' ticks and the map contents' saving live with the map's contents.
        partial void TickThings();
        partial void MapUpdateMore();
        partial void ExposeContents();
        partial void ExposeContentsPawns();

        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID", -1);
            Scribe_Values.Look(ref generationTick, "generationTick");
            Scribe_References.Look(ref info_parent, "parent");
            ExposeContents();
            ExposeContentsPawns();
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                components ??= new List<MapComponent>();
                components.RemoveAll(c => c == null);
                ConstructComponents();
            }
        }

        public bool Disposed => disposed;
        public bool IsPlayerHome => info_parent != null && info_parent.Faction != null && info_parent.Faction == Faction.OfPlayer;

        public void Dispose()
        {
            disposed = true;
        }

        public string GetUniqueLoadID() => "Map_" + uniqueID;

        public override string ToString() => "Map-" + uniqueID;
    }

    public abstract partial class Root
    {
        public UIRoot uiRoot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Update()
        {
            LongEventHandler.LongEventsUpdate();
            if (Current.Root != this) return;
            if (Current.ProgramState == ProgramState.Playing && Current.Game != null)
            {
                Find.TickManager?.TickManagerUpdate();
                foreach (Map map in Current.Game.Maps.ToList()) map.MapUpdate();
                foreach (GameComponent c in Current.Game.components.ToList()) c.GameComponentUpdate();
            }
            uiRoot?.UIRootUpdate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnGUI()
        {
            uiRoot?.UIRootOnGUI();
        }
    }

    public partial class Root_Entry : Root
    {
        public Root_Entry()
        {
            uiRoot = new UIRoot_Entry();
        }
    }

    public partial class Root_Play : Root
    {
        public Root_Play()
        {
            uiRoot = new UIRoot_Play();
        }
    }

    public enum TimeSpeed : byte
    {
        Paused,
        Normal,
        Fast,
        Superfast,
        Ultrafast
    }

    public partial class TickManager : IExposable
    {
        public int ticksGameInt;
        public TimeSpeed curTimeSpeed = TimeSpeed.Normal;
        public TimeSpeed prePauseTimeSpeed = TimeSpeed.Normal;
        public float realTimeToTickThrough;
        public int ticksThisFrame;

        public int TicksGame => ticksGameInt;
        public bool Paused => curTimeSpeed == TimeSpeed.Paused || ForcePaused;

        public TimeSpeed CurTimeSpeed
        {
            get => curTimeSpeed;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => curTimeSpeed = value;
        }

        public bool ForcePaused
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Find.WindowStack != null && Find.WindowStack.WindowsForcePause;
        }

        public float TickRateMultiplier
        {
            get
            {
                switch (curTimeSpeed)
                {
                    case TimeSpeed.Normal: return 1f;
                    case TimeSpeed.Fast: return 3f;
                    case TimeSpeed.Superfast: return 6f;
                    case TimeSpeed.Ultrafast: return 15f;
                    default: return 0f;
                }
            }
        }

        public float CurTimePerTick => TickRateMultiplier == 0f ? 0f : 1f / (60f * TickRateMultiplier);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TogglePaused()
        {
            if (curTimeSpeed != TimeSpeed.Paused)
            {
                prePauseTimeSpeed = curTimeSpeed;
                CurTimeSpeed = TimeSpeed.Paused;
            }
            else
            {
                CurTimeSpeed = prePauseTimeSpeed == TimeSpeed.Paused ? TimeSpeed.Normal : prePauseTimeSpeed;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Pause()
        {
            if (curTimeSpeed != TimeSpeed.Paused) TogglePaused();
        }

        // Banks the frame's real time (a frame within 10% of one tick counts as exactly one tick) and runs one tick
        // per tick time of it: 60 a second at Normal, x3 Fast, x6 Superfast, x15 Ultrafast, at most twice that a frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TickManagerUpdate()
        {
            ticksThisFrame = 0;
            if (Paused)
            {
                realTimeToTickThrough = 0f;
                return;
            }
            float tickTime = CurTimePerTick;
            float dt = Time.deltaTime;
            realTimeToTickThrough += Mathf.Abs(dt - tickTime) < tickTime * 0.1f ? tickTime : dt;
            int max = (int)(TickRateMultiplier * 2f);
            while (realTimeToTickThrough > tickTime * 0.001f && ticksThisFrame < max)
            {
                DoSingleTick();
                realTimeToTickThrough -= tickTime;
                ticksThisFrame++;
                if (Paused) break;
            }
            if (realTimeToTickThrough > 0f) realTimeToTickThrough = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoSingleTick()
        {
            ticksGameInt++;
            Game game = Current.Game;
            if (game == null) return;
            foreach (Map map in game.Maps.ToList()) map.MapPreTick();
            foreach (Map map in game.Maps.ToList()) map.MapPostTick();
            TickWorld(game);
            foreach (GameComponent c in game.components.ToList()) c.GameComponentTick();
            game.autosaver?.AutosaverTick();
        }

        // The world's own tick lives with the world.
        partial void TickWorld(Game game);

        public void ExposeData()
        {
            Scribe_Values.Look(ref ticksGameInt, "ticksGame");
        }
    }

    public partial class Game
    {
        public Autosaver autosaver = new Autosaver();
    }

    public partial class Autosaver
    {
        /// <summary>
        /// A fixed interval in this stub. The game takes the interval from the autosave setting in
        /// the player's options and rotates through numbered autosave files instead of always
        /// overwriting one name.
        /// </summary>
        public const int AutosaveIntervalTicks = 60000;
        public int ticksSinceSave;

        // Counts the game's ticks and saves the game as "Autosave" once an interval has passed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AutosaverTick()
        {
            if (++ticksSinceSave < AutosaveIntervalTicks) return;
            ticksSinceSave = 0;
            GameDataSaveLoader.SaveGame("Autosave");
        }
    }

    public static partial class GenTicks
    {
        public const int TicksPerRealSecond = 60;
        public static int TicksGame => Current.Game?.tickManager?.TicksGame ?? 0;

        // Things the camera sees on the viewed map tick every tick, the others every fourth.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetCameraUpdateRate(Thing thing) =>
            thing.Map == Find.CurrentMap && Find.CameraDriver.CurrentViewRect.Contains(thing.Position) ? 1 : 4;
    }

    public partial class UniqueIDsManager : IExposable
    {
        public int nextThingID;
        public int nextJobID;
        public int nextBillID;
        public int nextMapID;
        public int nextLetterID;

        public int GetNextThingID() => GetNextID(ref nextThingID);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetNextJobID() => GetNextID(ref nextJobID);
        public int GetNextBillID() => GetNextID(ref nextBillID);
        public int GetNextMapID() => GetNextID(ref nextMapID);
        public int GetNextLetterID() => GetNextID(ref nextLetterID);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetNextID(ref int nextID) => nextID++;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExposeData()
        {
            foreach (var f in typeof(UniqueIDsManager).GetFields())
            {
                if (f.FieldType != typeof(int) || !f.Name.StartsWith("next")) continue;
                int v = (int)f.GetValue(this);
                Scribe_Values.Look(ref v, f.Name);
                if (Scribe.mode == LoadSaveMode.LoadingVars) f.SetValue(this, v);
            }
        }
    }

    public static partial class Rand
    {
        private static ulong seed = (ulong)DateTime.Now.Ticks;
        public static uint iterations;
        private static readonly Stack<ulong> stateStack = new Stack<ulong>();

        public static int Seed
        {
            set
            {
                seed = (ulong)(uint)value;
                iterations = 0;
            }
        }

        // The whole generator state: seed in the low half, iteration count in the high half.
        public static ulong StateCompressed
        {
            get => (seed & 0xFFFFFFFFUL) | ((ulong)iterations << 32);
            set
            {
                seed = value & 0xFFFFFFFFUL;
                iterations = (uint)(value >> 32);
            }
        }

        private static uint Next()
        {
            ulong z = (seed & 0xFFFFFFFFUL) * 0x9E3779B97F4A7C15UL + iterations++ * 0xBF58476D1CE4E5B9UL + 0x94D049BB133111EBUL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            return (uint)z;
        }

        public static int Int
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => (int)Next();
        }

        public static float Value
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => (Next() >> 8) / 16777216f;
        }

        public static void PushState(int replacementSeed)
        {
            stateStack.Push(StateCompressed);
            Seed = replacementSeed;
        }

        public static void PopState()
        {
            if (stateStack.Count > 0) StateCompressed = stateStack.Pop();
        }

        public static float Range(float min, float max) => max <= min ? min : min + Value * (max - min);

        public static int Range(int min, int max)
        {
            if (max <= min) return min;
            return min + (int)((uint)Int % (uint)(max - min));
        }

        public static int RangeInclusive(int min, int max) => max <= min ? min : Range(min, max + 1);
    }

    public static partial class Log
    {
        private static readonly HashSet<int> usedKeys = new HashSet<int>();
        public static int MessageCount;

        /// <summary>
        /// Writes only to standard output and counts the message. The game's Log sends text to
        /// Unity's Debug log and keeps it for the in-game log window; neither happens in this stub.
        /// </summary>
        private static void Write(string level, string text)
        {
            MessageCount++;
            Console.Out.WriteLine("[" + level + "] " + text);
            Console.Out.Flush();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Message(string text) => Write("Message", text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string text) => Write("Warning", text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string text) => Write("Error", text);

        public static void ErrorOnce(string text, int key)
        {
            if (usedKeys.Add(key)) Error(text);
        }

        public static void WarningOnce(string text, int key)
        {
            if (usedKeys.Add(key)) Warning(text);
        }

        public static void Clear()
        {
            usedKeys.Clear();
            MessageCount = 0;
        }
    }

    public static partial class LongEventHandler
    {
        private class QueuedLongEvent
        {
            public Action action;
            public string textKey;
            public Action<Exception> exceptionHandler;
        }

        private static readonly Queue<QueuedLongEvent> queue = new Queue<QueuedLongEvent>();
        private static readonly List<Action> toExecuteWhenFinished = new List<Action>();
        private static QueuedLongEvent current;

        public static bool AnyEventNowOrWaiting => current != null || queue.Count > 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void QueueLongEvent(Action action, string textKey, bool doAsynchronously, Action<Exception> exceptionHandler, bool showExtraUIInfo = true, bool forceHideUI = false, Action callback = null)
        {
            // doAsynchronously, showExtraUIInfo and forceHideUI are ignored here. Every event runs
            // on the calling thread inside LongEventsUpdate, with no loading screen. In the game,
            // an event queued with doAsynchronously can run on a worker thread while a loading
            // screen is shown.
            queue.Enqueue(new QueuedLongEvent { action = callback == null ? action : action + callback, textKey = textKey, exceptionHandler = exceptionHandler });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ExecuteWhenFinished(Action action)
        {
            toExecuteWhenFinished.Add(action);
        }

        public static void ClearQueue()
        {
            queue.Clear();
            toExecuteWhenFinished.Clear();
        }

        // Runs every queued event (events queued meanwhile included), then the ExecuteWhenFinished actions.
        public static void LongEventsUpdate()
        {
            while (queue.Count > 0)
            {
                current = queue.Dequeue();
                try
                {
                    current.action?.Invoke();
                }
                catch (Exception e)
                {
                    if (current.exceptionHandler != null) current.exceptionHandler(e);
                    else Log.Error("Exception in long event: " + e);
                }
                finally
                {
                    current = null;
                }
            }
            ExecuteToExecuteWhenFinished();
        }

        public static void ExecuteToExecuteWhenFinished()
        {
            while (toExecuteWhenFinished.Count > 0)
            {
                List<Action> actions = toExecuteWhenFinished.ToList();
                toExecuteWhenFinished.Clear();
                foreach (Action a in actions)
                {
                    try { a(); }
                    catch (Exception e) { Log.Error("Exception in ExecuteWhenFinished action: " + e); }
                }
            }
        }
    }

    public partial class StaticConstructorOnStartupAttribute : Attribute { }

    public static partial class StaticConstructorOnStartupUtility
    {
        public static bool coreStaticAssetsLoaded;

        public static void CallAll()
        {
            foreach (Type t in GenTypes.AllTypesWithAttribute<StaticConstructorOnStartupAttribute>())
            {
                try { RuntimeHelpers.RunClassConstructor(t.TypeHandle); }
                catch (Exception e) { Log.Error("Exception in static constructor of " + t + ": " + e); }
            }
            coreStaticAssetsLoaded = true;
        }
    }

    public static partial class Prefs
    {
        public static bool DevMode;
        public static bool PauseOnLoad;
        public static TemperatureDisplayMode temperatureMode = TemperatureDisplayMode.Celsius;

        public static TemperatureDisplayMode TemperatureMode
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => temperatureMode;
            set => temperatureMode = value;
        }
    }

    public static partial class SteamUtility
    {
        /// <summary>
        /// Always the placeholder in this stub. The game returns the player's Steam persona name
        /// when Steam is running.
        /// </summary>
        public static string SteamPersonaName => "???";
    }

    public static partial class VersionControl
    {
        /// <summary>
        /// A fixed string in this stub, while the game builds it from its own version numbers.
        /// </summary>
        public static string CurrentVersionString => "1.6.0";
    }
}

namespace RimWorld
{
    public partial class PlaySettings : IExposable
    {
        public bool autoHomeArea = true;
        public bool autoRebuild;
        public bool useWorkPriorities;
        public MedicalCareCategory defaultCareForColonist = MedicalCareCategory.Best;

        // The toggles at the bottom right of the map screen, and the default care menu.
        public void DoPlaySettingsGlobalControls()
        {
            var row = new Rect(0f, 0f, 200f, 24f);
            Widgets.CheckboxLabeled(row, "Auto home area", ref autoHomeArea);
            Widgets.CheckboxLabeled(row, "Auto rebuild", ref autoRebuild);
            Widgets.CheckboxLabeled(row, "Use work priorities", ref useWorkPriorities);
            if (Widgets.ButtonText(row, "Default care for colonists"))
                Find.WindowStack.Add(new FloatMenu(Enum.GetValues(typeof(MedicalCareCategory)).Cast<MedicalCareCategory>()
                    .Select(c => new FloatMenuOption(c.ToString(), () => defaultCareForColonist = c)).ToList()));
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref autoHomeArea, "autoHomeArea", true);
            Scribe_Values.Look(ref autoRebuild, "autoRebuild");
            Scribe_Values.Look(ref useWorkPriorities, "useWorkPriorities");
            Scribe_Values.Look(ref defaultCareForColonist, "defaultCareForColonist", MedicalCareCategory.Best);
        }
    }

    public enum TemperatureDisplayMode
    {
        Celsius,
        Fahrenheit,
        Kelvin
    }
}

namespace Verse
{
    internal class NsVerse { }
}
namespace Verse.AI { internal class NsAI { } }
namespace Verse.AI.Group { internal class NsGroup { } }
namespace Verse.Sound { internal class NsSound { } }
namespace RimWorld { internal class NsRimWorld { } }
namespace RimWorld.Planet { internal class NsPlanet { } }
