// Stand-in of the game for this mod: def types the pawn stand-ins hold (their fields are added by the defs' owner as src needs them).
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
    public partial class HediffDef : Def { }
    public partial class HeadTypeDef : Def { }
}

namespace RimWorld
{
    public partial class NeedDef : Def { }
    public partial class FactionDef : Def { }
    public partial class TimeAssignmentDef : Def { }
    public partial class HairDef : Def { }
    public partial class BeardDef : Def { }
    public partial class TattooDef : Def { }
    public partial class BodyTypeDef : Def { }
    public partial class PreceptDef : Def { }
}
