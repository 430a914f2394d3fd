// Stand-in of the game (Unity) for this mod: unity types, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace UnityEngine
{
    public partial struct Color { }
    public partial struct Vector2 { }
    public partial struct Vector3 { }
    public partial struct Rect { }
    public partial class Material : Object { }
    public partial class Object { }
    public static partial class Random {
        public partial struct State { }
    }
}
