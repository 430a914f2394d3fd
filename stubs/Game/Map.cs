// Stand-in of the game for this mod: map types, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace RimWorld
{
    public abstract partial class Bill { }
    public partial class BillStack {
        public void AddBill(Bill bill) { }
    }
    public partial class CompForbiddable : ThingComp { }
    public partial class Dialog_BillConfig : Window {
        public override void DoWindowContents(Rect inRect) { }
    }
    public partial class Dialog_StylingStation : Window {
        public override void DoWindowContents(Rect inRect) { }
    }
    public partial class Filth : Thing { }
    public partial interface IStoreSettingsParent { }
    public partial class ITab_Pawn_Gear : ITab { }
    public partial class ITab_Storage : ITab { }
    public partial struct QualityRange { }
    public partial class StatWorker { }
}

namespace Verse
{
    public partial class Designation { }
    public abstract partial class Designator : Command { }
    public abstract partial class GenStep { }
    public partial class SkyManager { }
    public partial struct SkyTarget { }
    public partial class ThingFilter { }
}
