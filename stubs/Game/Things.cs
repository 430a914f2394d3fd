// Stand-in of the game for this mod: things types, written from the mod's calls.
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
    public partial class Apparel : ThingWithComps { }
}

namespace Verse
{
    public abstract partial class ThingComp { }
    public partial class ThingWithComps : Thing { }
    public partial class Thing { }
    public abstract partial class ThingOwner {
        public bool TryDrop(Thing thing, IntVec3 dropLoc, Map map, ThingPlaceMode mode, int count, out Thing resultingThing) { resultingThing = null; return false; }
    }
    public enum ThingPlaceMode { }
}
