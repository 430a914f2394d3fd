// Stand-in of the game for this mod: pawns types, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace Verse.AI
{
    public partial class Job { }
    public enum JobCondition { }
    public abstract partial class JobDriver { }
    public partial class Pawn_JobTracker { }
    public partial struct ThinkResult { }
}

namespace Verse.AI.Group
{
    public abstract partial class LordJob { }
    public partial class Transition { }
}

namespace Verse
{
    public abstract partial class Name { }
    public partial class Pawn : ThingWithComps { }
    public partial class PawnTweener { }
    public abstract partial class Verb { }
}

namespace RimWorld
{
    public abstract partial class Need { }
    public partial class OutfitForcedHandler {
        public void SetForced(Apparel apparel, bool forced) { }
    }
    public partial class Pawn_DraftController { }
    public partial class Pawn_InteractionsTracker { }
    public partial class Pawn_WorkSettings { }
    public abstract partial class Policy { }
    public partial class Trait { }
    public partial class WorkGiver_ConstructDeliverResourcesToBlueprints { }
    public partial class DrugPolicy : Policy { }
    public partial class DrugPolicyEntry { }
}
