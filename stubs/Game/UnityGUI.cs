// Stand-in of Unity for this mod: Unity's immediate-mode GUI, events and input (headless), written from the mod's calls.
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
    public partial class Event { }
    public enum KeyCode { }
    public enum TextAnchor { }
}
