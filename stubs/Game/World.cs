// Stand-in of the game for this mod: world types, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace RimWorld.Planet
{
    public partial class Caravan : WorldObject { }
    public partial class Caravan_PathFollower { }
    public partial struct GlobalTargetInfo { }
    public partial struct PlanetTile { }
    public partial class Settlement_TraderTracker { }
    public partial class WITab_Caravan_Gear { }
    public partial class WorldObject { }
}

namespace RimWorld
{
    public partial class ChoiceLetter_GrowthMoment : ChoiceLetter { }
    public abstract partial class Dialog_BeginLordJob : Window { }
    public partial class Dialog_EnterPortal : Window {
        public override void DoWindowContents(Rect inRect) { }
    }
    public partial class Dialog_FormCaravan : Window {
        public override void DoWindowContents(Rect inRect) { }
    }
    public partial class Dialog_LoadTransporters : Window {
        public override void DoWindowContents(Rect inRect) { }
    }
    public partial class Dialog_NamePawn : Window {
        public override void DoWindowContents(Rect inRect) { }
    }
    public partial class Dialog_SplitCaravan : Window {
        public override void DoWindowContents(Rect inRect) { }
    }
    public partial interface ITrader { }
    public partial class IncidentParms { }
    public partial class MainTabWindow_Quests : MainTabWindow {
        public override void DoWindowContents(Rect inRect) { }
    }
    public partial class Quest { }
    public partial class RitualRoleAssignments { }
    public partial class TradeDeal { }
    public abstract partial class Transferable { }
}
