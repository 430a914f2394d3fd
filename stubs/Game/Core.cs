// Stand-in of the game for this mod: core types, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public partial struct AcceptanceReport { }
    public partial class Autosaver {
        public void AutosaverTick() { }
    }
    public partial struct CellRect { }
    public partial struct FloatRange { }
    public partial class Game {
        public Map CurrentMap { get; set; }
    }
    public abstract partial class GameComponent {
        public virtual void LoadedGame() { }
        public virtual void ExposeData() { }
    }
    public partial struct LocalTargetInfo { }
    public partial class Map { }
    public abstract partial class MapComponent { }
    public abstract partial class Mod {
        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }
    public partial class ModContentPack { }
    public abstract partial class ModSettings {
        public virtual void ExposeData() { }
    }
    public abstract partial class Root {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public virtual void Update() { }
    }
    public static partial class SavedGameLoaderNow {
        public static void LoadGameFromSaveFileNow(string fileName) { }
    }
    public partial class StaticConstructorOnStartupAttribute : System.Attribute { }
    public partial struct TaggedString { }
    public partial class TickManager {
        public void TickManagerUpdate() { }
        public void DoSingleTick() { }
        public TimeSpeed CurTimeSpeed { get; set; }
        public bool ForcePaused => false;
    }
    public enum TimeSpeed { }
    public partial class UniqueIDsManager {
        public void ExposeData() { }
        public int GetNextID(ref int nextID) => nextID++;
    }
}

namespace RimWorld
{
    public partial class PlaySettings { }
    public enum TemperatureDisplayMode { }
}

namespace Verse
{
    public partial struct IntVec3 { }
}

namespace UnityEngine
{
    public partial class Texture2D : Object { }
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
