// Stand-in of the game for this mod: ui types, written from the mod's calls.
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
    public abstract partial class Alert {
        public virtual AlertReport GetReport() => default;
        public virtual string GetLabel() => "";
        public virtual TaggedString GetExplanation() => default;
        public virtual Color BGColor => default;
        public virtual void OnClick() { }
    }
    public partial struct AlertReport { }
    public abstract partial class Alert_Critical : Alert { }
    public static partial class MainMenuDrawer {
        public static void MainMenuOnGUI() { }
    }
    public abstract partial class MainTabWindow : Window {
        public virtual Vector2 RequestedTabSize => default;
    }
    public partial class MapInterface {
        public void MapInterfaceOnGUI_BeforeMainTabs() { }
        public void MapInterfaceUpdate() { }
    }
    public partial class UIRoot_Play : UIRoot { }
}

namespace Verse
{
    public static partial class GizmoGridDrawer
    {
        public static void DrawGizmoGridFor(IEnumerable<object> selectedObjects, out Gizmo mouseoverGizmo) { mouseoverGizmo = null; }
    }
    public partial class CameraDriver { }
    public abstract partial class ChoiceLetter : Letter { }
    public abstract partial class Command : Gizmo { }
    public partial class DiaOption { }
    public partial class Dialog_NodeTree : Window {
        public override void DoWindowContents(Rect inRect) { }
    }
    public abstract partial class Gizmo { }
    public partial interface ISelectable { }
    public abstract partial class ITab : InspectTabBase { }
    public abstract partial class InspectTabBase { }
    public abstract partial class Letter { }
    public abstract partial class UIRoot { }
}
