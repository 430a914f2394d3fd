// Stand-in of the game for this mod: defs types, written from the mod's calls.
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
    public abstract partial class BuildableDef : Def { }
    public partial class Def { }
    public partial class KeyBindingDef : Def { }
    public partial class ResearchProjectDef : Def { }
    public partial class SpecialThingFilterDef : Def { }
    public partial class ThingDef : BuildableDef { }
}

namespace RimWorld
{
    public partial class InteractionDef : Def { }
    public partial class SkillDef : Def { }
    public partial class TraitDef : Def { }
}
