// Stand-in of the game for this mod: headless immediate-mode UI (widgets, windows, float menus), written from the mod's calls.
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
    public partial class FloatMenuOption { }
    public partial class Listing_Standard : Listing { }
    public abstract partial class Listing { }
    public abstract partial class Window {
        public virtual Vector2 InitialSize => default;
        public abstract void DoWindowContents(Rect inRect);
        public virtual void PreOpen() { }
        public virtual void PostClose() { }
    }
    public partial class WindowStack { }
    public static partial class Widgets { }
}
