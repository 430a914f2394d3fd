// Stand-in of the game for this mod: game-level UI (gizmos, designators, selection, alerts, letters, dialogs,
// main buttons, UI roots, camera, inspect tabs), written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using Verse.Sound;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public static partial class Find
    {
        public static MapInterface MapUI => (UIRoot as UIRoot_Play)?.mapUI;
        public static Selector Selector => MapUI?.selector;
        public static Targeter Targeter => MapUI?.targeter;
        public static DesignatorManager DesignatorManager => MapUI?.designatorManager;
        public static ReverseDesignatorDatabase ReverseDesignatorDatabase => MapUI?.reverseDesignatorDatabase;
        public static WorldSelector WorldSelector => (UIRoot as UIRoot_Play)?.worldSelector;
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static Archive Archive => Current.Game?.archive;
        public static CameraDriver CameraDriver => cameraDriver ??= new CameraDriver();
        private static CameraDriver cameraDriver;
    }

    public partial class Game
    {
        public LetterStack letterStack = new LetterStack();
        public Archive archive = new Archive();
    }

    public partial class Map
    {
        private DesignationManager designationManagerInt;
        public DesignationManager designationManager => designationManagerInt ??= new DesignationManager(this);
    }

    public partial interface ISelectable
    {
        IEnumerable<Gizmo> GetGizmos();
    }

    public abstract partial class Gizmo
    {
        public bool disabled;
        public string disabledReason;

        public virtual bool Disabled => disabled;

        public virtual IEnumerable<FloatMenuOption> RightClickFloatMenuOptions => Enumerable.Empty<FloatMenuOption>();

        public virtual void ProcessInput(Event ev) { }
    }

    public abstract partial class Command : Gizmo
    {
        public string defaultLabel;

        public virtual string Label => defaultLabel;

        /// <summary>
        /// Empty here. The game's Command plays its activation sound in ProcessInput.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ProcessInput(Event ev) { }
    }

    public partial class Command_Action : Command
    {
        public Action action;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ProcessInput(Event ev)
        {
            base.ProcessInput(ev);
            action?.Invoke();
        }
    }

    public partial class Command_Toggle : Command
    {
        public Func<bool> isActive;
        public Action toggleAction;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ProcessInput(Event ev)
        {
            base.ProcessInput(ev);
            toggleAction?.Invoke();
        }
    }

    public static partial class GizmoGridDrawer
    {
        // Gizmos of the same type and label (one per selected object) are drawn as one button; a click on it is
        // given to each of them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawGizmoGridFor(IEnumerable<object> selectedObjects, out Gizmo mouseoverGizmo)
        {
            mouseoverGizmo = null;
            var gizmos = new List<Gizmo>();
            foreach (object o in selectedObjects)
            {
                if (o is ISelectable selectable)
                {
                    foreach (Gizmo g in selectable.GetGizmos())
                    {
                        if (g != null) gizmos.Add(g);
                    }
                }
            }
            var groups = new List<List<Gizmo>>();
            foreach (Gizmo g in gizmos)
            {
                List<Gizmo> group = groups.FirstOrDefault(l => l[0].GetType() == g.GetType() && LabelOf(l[0]) == LabelOf(g));
                if (group == null) groups.Add(new List<Gizmo> { g });
                else group.Add(g);
            }
            foreach (List<Gizmo> group in groups)
            {
                Gizmo first = group[0];
                string label = LabelOf(first);
                HeadlessUI.Record("Gizmo: " + label + (first.Disabled ? " (disabled: " + first.disabledReason + ")" : ""));
                if (!HeadlessUI.Clicked(label)) continue;
                // A right click opens the gizmo's right-click menu.
                if (Event.current?.button == 1)
                {
                    List<FloatMenuOption> options = first.RightClickFloatMenuOptions.ToList();
                    if (options.Count > 0) Find.WindowStack.Add(new FloatMenu(options));
                    continue;
                }
                if (first.Disabled)
                {
                    if (!first.disabledReason.NullOrEmpty()) Messages.Message(first.disabledReason, MessageTypeDefOf.RejectInput, false);
                    continue;
                }
                foreach (Gizmo g in group) g.ProcessInput(Event.current);
            }
        }

        private static string LabelOf(Gizmo g) => (g as Command)?.Label ?? g.GetType().Name;
    }

    public abstract partial class Designator : Command
    {
        public Map Map => Find.CurrentMap;

        public virtual AcceptanceReport CanDesignateCell(IntVec3 loc) => false;

        public virtual AcceptanceReport CanDesignateThing(Thing t) => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DesignateSingleCell(IntVec3 c) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DesignateMultiCell(IEnumerable<IntVec3> cells)
        {
            foreach (IntVec3 c in cells)
            {
                if (CanDesignateCell(c).Accepted) DesignateSingleCell(c);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DesignateThing(Thing t) { }

        public override void ProcessInput(Event ev) => Find.DesignatorManager?.Select(this);
    }

    public partial class Designator_Dropdown : Designator
    {
        public List<Designator> elements = new List<Designator>();

        public List<Designator> Elements => elements;
    }

    public partial class DesignatorManager
    {
        public Designator SelectedDesignator { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Select(Designator des) => SelectedDesignator = des;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deselect() => SelectedDesignator = null;

        // The selected designator acts on the mouse's map cell on a left click; a right click deselects it.
        public void DesignatorManagerOnGUI()
        {
            Designator des = SelectedDesignator;
            if (des == null) return;
            HeadlessUI.Record("Designator: " + des.Label);
            if (HeadlessUI.MouseButtonDown == 1)
            {
                Deselect();
                return;
            }
            IntVec3 cell = HeadlessUI.MouseCell;
            if (HeadlessUI.MouseButtonDown == 0 && des.Map != null && des.CanDesignateCell(cell).Accepted) des.DesignateSingleCell(cell);
        }
    }

    public partial class Designation
    {
        public LocalTargetInfo target;
        public DesignationDef def;

        public Designation(LocalTargetInfo target, DesignationDef def)
        {
            this.target = target;
            this.def = def;
        }
    }

    public partial class DesignationManager
    {
        public Map map;
        public List<Designation> allDesignations = new List<Designation>();

        public DesignationManager(Map map)
        {
            this.map = map;
        }

        public List<Designation> AllDesignations => allDesignations;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDesignation(Designation newDes) => allDesignations.Add(newDes);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveDesignation(Designation des) => allDesignations.Remove(des);

        public Designation DesignationAt(IntVec3 c, DesignationDef def) =>
            allDesignations.FirstOrDefault(d => d.def == def && !d.target.HasThing && d.target.Cell == c);
    }

    // A def type (core's area); declared here as a partial because designations need it.
    public partial class DesignationDef : Def { }

    public partial class TargetingParameters { }

    public partial interface IArchivable { }

    public partial class Archive
    {
        public List<IArchivable> archivables = new List<IArchivable>();

        public List<IArchivable> ArchivablesListForReading => archivables;

        public void Add(IArchivable archivable)
        {
            if (!archivables.Contains(archivable)) archivables.Add(archivable);
        }
    }

    public abstract partial class Letter : IArchivable
    {
        public int ID = -1;
        public string label;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OpenLetter() { }
    }

    public abstract partial class ChoiceLetter : Letter
    {
        public string text;

        public virtual IEnumerable<DiaOption> Choices
        {
            get { yield return new DiaOption("Close") { resolveTree = true }; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OpenLetter()
        {
            var node = new DiaNode(text);
            node.options.AddRange(Choices);
            Find.WindowStack.Add(new Dialog_NodeTree(node, title: label));
        }
    }

    public partial class LetterStack
    {
        public List<Letter> letters = new List<Letter>();

        public List<Letter> LettersListForReading => letters;

        public void ReceiveLetter(Letter let)
        {
            if (let.ID < 0 && Find.UniqueIDsManager != null) let.ID = Find.UniqueIDsManager.GetNextLetterID();
            letters.Add(let);
        }

        // A removed letter goes to the archive, where it can still be found by its ID.
        public void RemoveLetter(Letter let)
        {
            letters.Remove(let);
            Find.Archive?.Add(let);
        }

        public void LettersOnGUI()
        {
            foreach (Letter let in letters.ToList())
            {
                string label = let.label ?? let.GetType().Name;
                HeadlessUI.Record("Letter: " + label);
                if (HeadlessUI.Clicked(label)) let.OpenLetter();
            }
        }
    }

    public partial class DiaNode
    {
        public string text;
        public List<DiaOption> options = new List<DiaOption>();

        public DiaNode(string text)
        {
            this.text = text;
        }
    }

    public partial class DiaOption
    {
        public string text;
        public Action action;
        public DiaNode link;
        public Func<DiaNode> linkLateBind;
        public bool resolveTree;
        public bool disabled;
        public string disabledReason;
        public Dialog_NodeTree dialog;

        public DiaOption(string text)
        {
            this.text = text;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float OptOnGUI(Rect rect, bool active = true)
        {
            HeadlessUI.Record("Button: " + text + (disabled ? " (disabled: " + disabledReason + ")" : ""));
            if (active && !disabled && HeadlessUI.Clicked(text)) Activate();
            return rect.height;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate()
        {
            if (resolveTree) dialog?.Close();
            action?.Invoke();
            if (link != null) dialog?.GotoNode(link);
            else if (linkLateBind != null) dialog?.GotoNode(linkLateBind());
        }
    }

    public partial class Dialog_NodeTree : Window
    {
        public DiaNode curNode;
        public Action closeAction;
        public string title;

        /// <summary>
        /// delayInteractivity and radioMode are ignored in this stub. In the game,
        /// delayInteractivity briefly blocks clicks right after the dialog opens.
        /// </summary>
        public Dialog_NodeTree(DiaNode nodeRoot, bool delayInteractivity = false, bool radioMode = false, string title = null)
        {
            this.title = title;
            GotoNode(nodeRoot);
        }

        public void GotoNode(DiaNode node)
        {
            curNode = node;
            if (node == null) return;
            foreach (DiaOption opt in node.options) opt.dialog = this;
        }

        public override void DoWindowContents(Rect inRect)
        {
            if (curNode == null) return;
            if (!title.NullOrEmpty()) HeadlessUI.Record("Label: " + title);
            if (!curNode.text.NullOrEmpty()) HeadlessUI.Record("Label: " + curNode.text);
            float y = inRect.y;
            foreach (DiaOption opt in curNode.options.ToList())
            {
                opt.dialog = this;
                y += opt.OptOnGUI(new Rect(inRect.x, y, inRect.width, 30f));
                // An option that moved to another node or closed the tree ends this node's drawing.
                if (curNode == null || !curNode.options.Contains(opt)) break;
            }
        }

        public override void PostClose()
        {
            base.PostClose();
            closeAction?.Invoke();
        }
    }

    public abstract partial class UIRoot
    {
        public ScreenshotModeHandler screenshotMode = new ScreenshotModeHandler();

        public virtual void UIRootOnGUI() { }

        public virtual void UIRootUpdate()
        {
            Find.WindowStack.WindowsUpdate();
        }
    }

    public partial class ScreenshotModeHandler
    {
        public bool active;

        public bool FiltersCurrentEvent => active;
    }

    public static partial class CameraJumper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TryJump(GlobalTargetInfo target)
        {
            if (target.HasWorldObject || !target.IsValid) return;
            Map map = target.Map;
            if (map != null && map != Find.CurrentMap) Current.Game.CurrentMap = map;
            IntVec3 c = target.Cell;
            Find.CameraDriver.JumpToCurrentMapLoc(new Vector3(c.x + 0.5f, 0f, c.z + 0.5f));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TryJump(Thing thing) => TryJump(new GlobalTargetInfo(thing));
    }

    public partial class CameraDriver
    {
        public Vector3 rootPos;

        /// <summary>
        /// The game's CameraDriver derives this rect from screen size and zoom. Here it is always
        /// 40 by 24 cells, starting 20 cells left of rootPos and 12 below it, so zoom has no
        /// effect.
        /// </summary>
        public CellRect CurrentViewRect
        {
            // A fixed screenful of cells around the camera's position.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => new CellRect((int)rootPos.x - 20, (int)rootPos.z - 12, 40, 24);
        }

        public void JumpToCurrentMapLoc(Vector3 loc) => rootPos = loc;
    }

    public abstract partial class InspectTabBase
    {
        public abstract void FillTab();
    }

    public abstract partial class ITab : InspectTabBase
    {
        public object SelObject => Find.Selector?.SingleSelectedObject;
        public Thing SelThing => Find.Selector?.SingleSelectedThing;
        public Pawn SelPawn => SelThing as Pawn;
    }

    public static partial class InspectTabManager
    {
        private static readonly Dictionary<Type, InspectTabBase> sharedInstances = new Dictionary<Type, InspectTabBase>();

        public static InspectTabBase GetSharedInstance(Type tabType)
        {
            if (!sharedInstances.TryGetValue(tabType, out InspectTabBase tab))
            {
                tab = (InspectTabBase)Activator.CreateInstance(tabType);
                sharedInstances[tabType] = tab;
            }
            return tab;
        }
    }

    public partial class Dialog_ModSettings : Window
    {
        public Mod mod;

        public Dialog_ModSettings(Mod mod)
        {
            this.mod = mod;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PostOpen() => base.PostOpen();

        public override void DoWindowContents(Rect inRect)
        {
            HeadlessUI.Record("Label: " + mod.SettingsCategory());
            mod.DoSettingsWindowContents(inRect);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PostClose()
        {
            base.PostClose();
            mod.WriteSettings();
        }
    }

    public static partial class BaseContent
    {
        public static readonly Texture2D WhiteTex = new Texture2D(1, 1);
    }
}

namespace Verse.Sound
{
    public static partial class SoundStarter
    {
        // No sound here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) { }
    }
}

namespace RimWorld
{
    public partial class Selector
    {
        public List<object> selected = new List<object>();

        public List<object> SelectedObjectsListForReading => selected;
        public List<object> SelectedObjects => selected;
        public object SingleSelectedObject => selected.Count == 1 ? selected[0] : null;
        public Thing SingleSelectedThing => SingleSelectedObject as Thing;

        /// <summary>
        /// Only adds the object to the list, and playSound and forceDesignatorDeselect are ignored.
        /// The game's Selector plays a selection sound when asked and, when forced, deselects the
        /// active designator.
        /// </summary>
        public void Select(object obj, bool playSound = true, bool forceDesignatorDeselect = true)
        {
            if (obj != null && !selected.Contains(obj)) selected.Add(obj);
        }

        public void Deselect(object obj) => selected.Remove(obj);

        public void ClearSelection() => selected.Clear();
    }

    public partial class Targeter
    {
        public TargetingParameters targetParams;
        public Action<LocalTargetInfo> action;
        public Action actionWhenFinished;

        public bool IsTargeting => action != null;

        /// <summary>
        /// caster and mouseAttachment are ignored in this stub. The game's Targeter uses them while
        /// targeting, for example drawing mouseAttachment at the cursor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginTargeting(TargetingParameters targetParams, Action<LocalTargetInfo> action, Pawn caster = null, Action actionWhenFinished = null, Texture2D mouseAttachment = null)
        {
            this.targetParams = targetParams;
            this.action = action;
            this.actionWhenFinished = actionWhenFinished;
        }

        public void StopTargeting()
        {
            Action finished = actionWhenFinished;
            action = null;
            targetParams = null;
            actionWhenFinished = null;
            finished?.Invoke();
        }

        // While targeting, a left click targets the mouse's map cell and a right click stops.
        public void TargeterOnGUI()
        {
            if (!IsTargeting) return;
            HeadlessUI.Record("Targeting");
            if (HeadlessUI.MouseButtonDown == 0)
            {
                Action<LocalTargetInfo> act = action;
                act(new LocalTargetInfo(HeadlessUI.MouseCell));
                StopTargeting();
            }
            else if (HeadlessUI.MouseButtonDown == 1) StopTargeting();
        }
    }

    public partial class ReverseDesignatorDatabase
    {
        public List<Designator> desList = new List<Designator>();

        public List<Designator> AllDesignators => desList;
    }

    public abstract partial class Designator_Place : Designator
    {
        public abstract BuildableDef PlacingDef { get; }
    }

    public partial class Designator_Build : Designator_Place
    {
        public BuildableDef entDef;

        public Designator_Build(BuildableDef entDef)
        {
            this.entDef = entDef;
            defaultLabel = entDef?.label;
        }

        public override BuildableDef PlacingDef => entDef;

        /// <summary>
        /// Checks only that the cell lies on the map. The game's Designator_Build also applies
        /// placement rules through GenConstruct.CanPlaceBlueprintAt, so here a blueprint can go on
        /// a cell the game would refuse.
        /// </summary>
        public override AcceptanceReport CanDesignateCell(IntVec3 c) => Map != null && c.InBounds(Map);

        // Places the player's blueprint of entDef on the cell.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DesignateSingleCell(IntVec3 c) => GenConstruct.PlaceBlueprintForBuild(entDef, c, Map, Faction.OfPlayer);
    }

    // Marks cells for mining: each designated cell gets a designation of the def named "Mine".
    public partial class Designator_Mine : Designator
    {
        public Designator_Mine()
        {
            defaultLabel = "Mine";
        }

        private static DesignationDef MineDef => DefDatabase<DesignationDef>.GetNamedSilentFail("Mine");

        /// <summary>
        /// Accepts any in-bounds cell that has no Mine designation yet, even one with nothing to
        /// mine. The game's Designator_Mine requires a mineable building on the cell.
        /// </summary>
        public override AcceptanceReport CanDesignateCell(IntVec3 c) =>
            Map != null && c.InBounds(Map) && Map.designationManager.DesignationAt(c, MineDef) == null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DesignateSingleCell(IntVec3 c) => Map.designationManager.AddDesignation(new Designation(new LocalTargetInfo(c), MineDef));
    }

    public partial class MapInterface
    {
        public Selector selector = new Selector();
        public Targeter targeter = new Targeter();
        public DesignatorManager designatorManager = new DesignatorManager();
        public ReverseDesignatorDatabase reverseDesignatorDatabase = new ReverseDesignatorDatabase();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MapInterfaceOnGUI_BeforeMainTabs()
        {
            if (Find.CurrentMap == null) return;
            targeter.TargeterOnGUI();
            designatorManager.DesignatorManagerOnGUI();
        }

        /// <summary>
        /// Empty in this stub. The game's MapInterfaceUpdate updates the map's interface parts
        /// every frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MapInterfaceUpdate() { }
    }

    public partial class UIRoot_Play : UIRoot
    {
        public MapInterface mapUI = new MapInterface();
        public WorldSelector worldSelector = new WorldSelector();
        public AlertsReadout alerts = new AlertsReadout();
        public MainButtonsRoot mainButtonsRoot = new MainButtonsRoot();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UIRootOnGUI()
        {
            base.UIRootOnGUI();
            foreach (GameComponent c in Current.Game.components.ToList()) c.GameComponentOnGUI();
            mapUI.MapInterfaceOnGUI_BeforeMainTabs();
            GizmoGridDrawer.DrawGizmoGridFor(mapUI.selector.SelectedObjects, out _);
            Current.Game?.playSettings?.DoPlaySettingsGlobalControls();
            alerts.AlertsReadoutOnGUI();
            Find.LetterStack?.LettersOnGUI();
            mainButtonsRoot.MainButtonsOnGUI();
            Find.WindowStack.WindowStackOnGUI();
        }

        public override void UIRootUpdate()
        {
            base.UIRootUpdate();
            mapUI.MapInterfaceUpdate();
        }
    }

    public partial class UIRoot_Entry : UIRoot
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UIRootOnGUI()
        {
            base.UIRootOnGUI();
            MainMenuDrawer.MainMenuOnGUI();
            Find.WindowStack.WindowStackOnGUI();
        }
    }

    public static partial class MainMenuDrawer
    {
        // The title screen's buttons are shown; starting or loading a game is the host's part (newColony()).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void MainMenuOnGUI()
        {
            foreach (string label in new[] { "New colony", "Load game", "Options", "Quit" })
                HeadlessUI.Record("Button: " + label);
        }
    }

    public partial class MainButtonsRoot
    {
        private readonly Dictionary<MainButtonDef, Window> tabWindows = new Dictionary<MainButtonDef, Window>();

        public void MainButtonsOnGUI()
        {
            foreach (MainButtonDef def in DefDatabase<MainButtonDef>.AllDefsListForReading.OrderBy(d => d.order))
            {
                string label = def.label.NullOrEmpty() ? def.defName : def.label;
                HeadlessUI.Record("MainButton: " + label);
                if (HeadlessUI.Clicked(label)) Toggle(def);
            }
        }

        // A click opens the def's tab window, or closes it when it is open.
        private void Toggle(MainButtonDef def)
        {
            if (def.tabWindowClass == null) return;
            if (!tabWindows.TryGetValue(def, out Window tab))
            {
                tab = (Window)Activator.CreateInstance(def.tabWindowClass);
                tabWindows[def] = tab;
            }
            if (Find.WindowStack.IsOpen(tab)) Find.WindowStack.TryRemove(tab, false);
            else Find.WindowStack.Add(tab);
        }
    }

    public abstract partial class MainTabWindow : Window
    {
        public virtual Vector2 RequestedTabSize => new Vector2(1010f, 640f);

        public override Vector2 InitialSize => RequestedTabSize;
    }

    public enum AlertPriority : byte
    {
        Medium,
        High,
        Critical
    }

    public partial struct AlertReport
    {
        public bool active;
        public List<GlobalTargetInfo> culpritsTargets;

        public static AlertReport Active => new AlertReport { active = true };
        public static AlertReport Inactive => new AlertReport { active = false };

        public static AlertReport CulpritsAre(List<GlobalTargetInfo> culprits) =>
            new AlertReport { active = culprits != null && culprits.Count > 0, culpritsTargets = culprits };

        public IEnumerable<GlobalTargetInfo> AllCulprits => culpritsTargets ?? Enumerable.Empty<GlobalTargetInfo>();

        public static implicit operator AlertReport(bool b) => b ? Active : Inactive;
    }

    public abstract partial class Alert
    {
        public string defaultLabel;
        public string defaultExplanation;
        public AlertPriority defaultPriority = AlertPriority.Medium;
        private int jumpIndex;

        public virtual AlertPriority Priority => defaultPriority;

        public abstract AlertReport GetReport();

        public virtual string GetLabel() => defaultLabel;

        public virtual TaggedString GetExplanation() => defaultExplanation;

        public virtual Color BGColor => Color.clear;

        // A click jumps the camera to the next culprit of the report.
        public virtual void OnClick()
        {
            List<GlobalTargetInfo> culprits = GetReport().AllCulprits.ToList();
            if (culprits.Count == 0) return;
            jumpIndex = (jumpIndex + 1) % culprits.Count;
            CameraJumper.TryJump(culprits[jumpIndex]);
        }
    }

    public abstract partial class Alert_Critical : Alert
    {
        public override AlertPriority Priority => AlertPriority.Critical;

        public override Color BGColor => new Color(1f, 0f, 0f, 0.3f);
    }

    public partial class AlertsReadout
    {
        public List<Alert> AllAlerts = new List<Alert>();

        // One instance of every concrete Alert type in the loaded assemblies.
        public AlertsReadout()
        {
            foreach (Type t in GenTypes.AllSubclassesNonAbstract(typeof(Alert)))
            {
                try { AllAlerts.Add((Alert)Activator.CreateInstance(t)); }
                catch (Exception e) { Log.Error("Could not create alert " + t + ": " + e); }
            }
        }

        public void AlertsReadoutOnGUI()
        {
            foreach (Alert alert in AllAlerts)
            {
                try
                {
                    if (!alert.GetReport().active) continue;
                    string label = alert.GetLabel();
                    HeadlessUI.Record("Alert: " + label);
                    if (HeadlessUI.Clicked(label)) alert.OnClick();
                }
                catch (Exception e) { Log.ErrorOnce("Exception in alert " + alert.GetType().Name + ": " + e, alert.GetType().GetHashCode()); }
            }
        }
    }

    public partial class Dialog_Negotiation : Dialog_NodeTree
    {
        public Dialog_Negotiation(DiaNode startNode) : base(startNode) { }
    }

    public partial class ITab_Storage : ITab
    {
        public IStoreSettingsParent SelStoreSettingsParent => SelObject as IStoreSettingsParent;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FillTab()
        {
            StorageSettings settings = SelStoreSettingsParent?.GetStoreSettings();
            if (settings != null) ThingFilterUI.DoThingFilterConfigWindow(new Rect(0f, 0f, 300f, 480f), settings.filter);
        }
    }

    public partial class ITab_Pawn_Gear : ITab
    {
        public Pawn SelPawnForGear => SelPawn;

        /// <summary>
        /// Draws nothing in this stub. The game's gear tab lists the pawn's apparel, equipment and
        /// inventory.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FillTab() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InterfaceDrop(Thing t)
        {
            Pawn pawn = SelPawnForGear;
            if (pawn?.inventory == null || t == null || !pawn.inventory.innerContainer.Contains(t)) return;
            pawn.inventory.innerContainer.TryDrop(t, pawn.Position, pawn.Map, ThingPlaceMode.Near, t.stackCount, out _, null, null);
        }
    }

    public partial class ITab_Pawn_FormingCaravan : ITab
    {
        // One row for each thing the selected pawn carries.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FillTab()
        {
            foreach (Thing t in SelPawn?.inventory?.innerContainer.AllThings().ToList() ?? new List<Thing>())
                DoThingRow(t.def, t.stackCount, new List<Thing> { t });
        }

        // The drop button of one row. Its click runs the local function DoDropThing(count) through a closure that
        // holds this tab, the row's def, the row's single thing and the row's count.
        public void DoThingRow(ThingDef thingDef, int count, List<Thing> things)
        {
            Thing singleThingForClosure = things != null && things.Count == 1 ? things[0] : null;
            Action dropAll = () => DoDropThing(count);
            string label = "Drop " + (thingDef?.label ?? "thing");
            HeadlessUI.Record("Button: " + label);
            if (HeadlessUI.Clicked(label)) dropAll();

            void DoDropThing(int count)
            {
                Pawn pawn = SelPawn;
                Thing thing = singleThingForClosure;
                if (pawn?.inventory == null || thing == null || thing.def != thingDef || !pawn.inventory.innerContainer.Contains(thing)) return;
                pawn.inventory.innerContainer.TryDrop(thing, pawn.Position, pawn.Map, ThingPlaceMode.Near, count, out _, null, null);
            }
        }
    }

    public abstract partial class PawnColumnWorker
    {
        public abstract void DoCell(Rect rect, Pawn pawn, PawnTable table);
    }

    public partial class PawnTable { }

    public partial class Dialog_BillConfig : Window
    {
        public Bill_Production bill;

        public Dialog_BillConfig(Bill_Production bill, IntVec3 billGiverPos)
        {
            this.bill = bill;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(inRect, bill?.recipe?.label ?? "");
            if (bill != null) Widgets.CheckboxLabeled(new Rect(inRect.x, inRect.y + 30f, inRect.width, 24f), "Suspended", ref bill.suspended);
        }
    }

    public partial class Dialog_StylingStation : Window
    {
        public Pawn pawn;
        public Thing stylingStation;

        public Dialog_StylingStation(Pawn pawn, Thing stylingStation)
        {
            this.pawn = pawn;
            this.stylingStation = stylingStation;
        }

        // A click on a hairstyle shows it on the pawn; "Accept" asks the pawn for that look and closes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect inRect)
        {
            float y = inRect.y;
            foreach (HairDef hair in DefDatabase<HairDef>.AllDefsListForReading)
            {
                if (Widgets.ButtonText(new Rect(inRect.x, y, 200f, 30f), hair.label)) pawn.story.hairDef = hair;
                y += 30f;
            }
            if (!Widgets.ButtonText(new Rect(inRect.x, inRect.yMax - 40f, 160f, 40f), "Accept")) return;
            pawn.style.SetupNextLookChangeData(pawn.story.hairDef, pawn.style.beardDef, pawn.style.faceTattoo, pawn.style.bodyTattoo, pawn.story.hairColor);
            Close();
        }
    }

    public partial class Dialog_NamePawn : Window
    {
        public Pawn pawn;
        public string curName;

        public Dialog_NamePawn(Pawn pawn)
        {
            this.pawn = pawn;
            curName = pawn?.Name?.ToStringShort ?? "";
        }

        // OK gives the pawn the typed name (its nickname, for a full name) and ends its naming deadline.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, 30f), "Name");
            curName = Widgets.TextField(new Rect(inRect.x, inRect.y + 35f, inRect.width, 30f), curName);
            if (Widgets.ButtonText(new Rect(inRect.x, inRect.yMax - 40f, 160f, 40f), "OK"))
            {
                pawn.Name = pawn.Name is NameTriple n ? new NameTriple(n.First, curName, n.Last) : new NameSingle(curName);
                pawn.babyNamingDeadline = -1;
                Close();
            }
        }
    }

    public abstract partial class Dialog_ManagePolicies<T> : Window where T : Policy
    {
        public T SelectedPolicy { get; set; }

        public abstract T CreateNewPolicy();

        public abstract AcceptanceReport TryDeletePolicy(T policy);

        public abstract void SetDefaultPolicy(T policy);

        public abstract void DoContentsRect(Rect rect);

        public abstract List<T> GetPolicies();

        // The policies (a click selects one); New, Duplicate, Delete and Set default; the selected policy's name
        // and contents.
        public override void DoWindowContents(Rect inRect)
        {
            var row = new Rect(inRect.x, inRect.y, 160f, 30f);
            foreach (T policy in GetPolicies().ToList())
                if (Widgets.ButtonText(row, policy.label)) SelectedPolicy = policy;
            if (Widgets.ButtonText(row, "New")) SelectedPolicy = CreateNewPolicy();
            T selected = SelectedPolicy;
            if (selected == null) return;
            if (Widgets.ButtonText(row, "Duplicate"))
            {
                T copy = CreateNewPolicy();
                copy.CopyFrom(selected);
                SelectedPolicy = copy;
            }
            if (Widgets.ButtonText(row, "Delete"))
            {
                AcceptanceReport report = TryDeletePolicy(selected);
                if (report.Accepted) SelectedPolicy = null;
                else Messages.Message(report.Reason, MessageTypeDefOf.RejectInput, false);
                return;
            }
            if (Widgets.ButtonText(row, "Set default")) SetDefaultPolicy(selected);
            Widgets.Label(row, "Name");
            string name = Widgets.TextField(row, selected.RenamableLabel);
            if (name != selected.RenamableLabel) selected.RenamableLabel = name;
            DoContentsRect(new Rect(inRect.x, inRect.y + 200f, inRect.width, inRect.height - 200f));
        }
    }

    public partial class Dialog_ManageApparelPolicies : Dialog_ManagePolicies<ApparelPolicy>
    {
        public Dialog_ManageApparelPolicies(ApparelPolicy selectedOutfit) => SelectedPolicy = selectedOutfit;

        public override List<ApparelPolicy> GetPolicies() => Current.Game.outfitDatabase.AllOutfits;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ApparelPolicy CreateNewPolicy() => Current.Game.outfitDatabase.MakeNewOutfit();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override AcceptanceReport TryDeletePolicy(ApparelPolicy policy) => Current.Game.outfitDatabase.TryDelete(policy);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SetDefaultPolicy(ApparelPolicy policy) => PolicyDatabaseUtility.SetDefault(Current.Game.outfitDatabase.outfits, policy);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoContentsRect(Rect rect) => ThingFilterUI.DoThingFilterConfigWindow(rect, SelectedPolicy.filter);
    }

    public partial class Dialog_ManageFoodPolicies : Dialog_ManagePolicies<FoodPolicy>
    {
        public Dialog_ManageFoodPolicies(FoodPolicy selectedFoodPolicy) => SelectedPolicy = selectedFoodPolicy;

        public override List<FoodPolicy> GetPolicies() => Current.Game.foodRestrictionDatabase.AllFoodRestrictions;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override FoodPolicy CreateNewPolicy() => Current.Game.foodRestrictionDatabase.MakeNewFoodRestriction();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override AcceptanceReport TryDeletePolicy(FoodPolicy policy) => Current.Game.foodRestrictionDatabase.TryDelete(policy);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SetDefaultPolicy(FoodPolicy policy) => PolicyDatabaseUtility.SetDefault(Current.Game.foodRestrictionDatabase.foodRestrictions, policy);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoContentsRect(Rect rect) => ThingFilterUI.DoThingFilterConfigWindow(rect, SelectedPolicy.filter);
    }

    public partial class Dialog_ManageReadingPolicies : Dialog_ManagePolicies<ReadingPolicy>
    {
        public Dialog_ManageReadingPolicies(ReadingPolicy selectedPolicy) => SelectedPolicy = selectedPolicy;

        public override List<ReadingPolicy> GetPolicies() => Current.Game.readingPolicyDatabase.AllReadingPolicies;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ReadingPolicy CreateNewPolicy() => Current.Game.readingPolicyDatabase.MakeNewReadingPolicy();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override AcceptanceReport TryDeletePolicy(ReadingPolicy policy) => Current.Game.readingPolicyDatabase.TryDelete(policy);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SetDefaultPolicy(ReadingPolicy policy) => PolicyDatabaseUtility.SetDefault(Current.Game.readingPolicyDatabase.policies, policy);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoContentsRect(Rect rect) => ThingFilterUI.DoThingFilterConfigWindow(rect, SelectedPolicy.defFilter);
    }

    public partial class Dialog_ManageDrugPolicies : Dialog_ManagePolicies<DrugPolicy>
    {
        public Dialog_ManageDrugPolicies(DrugPolicy selectedPolicy) => SelectedPolicy = selectedPolicy;

        public override List<DrugPolicy> GetPolicies() => Current.Game.drugPolicyDatabase.AllPolicies;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override DrugPolicy CreateNewPolicy() => Current.Game.drugPolicyDatabase.MakeNewDrugPolicy();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override AcceptanceReport TryDeletePolicy(DrugPolicy policy) => Current.Game.drugPolicyDatabase.TryDelete(policy);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SetDefaultPolicy(DrugPolicy policy) => PolicyDatabaseUtility.SetDefault(Current.Game.drugPolicyDatabase.policies, policy);

        // A checkbox per drug: allowed for joy.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoContentsRect(Rect rect)
        {
            // Only allowedForJoy can be edited here. The game's drug policy table also has columns
            // for addiction use and scheduled taking.
            for (int i = 0; i < SelectedPolicy.Count; i++)
                Widgets.CheckboxLabeled(rect, "For joy: " + SelectedPolicy[i].drug?.label, ref SelectedPolicy[i].allowedForJoy);
        }
    }

    // A checkbox per item def: allowed by the filter.
    public static partial class ThingFilterUI
    {
        /// <summary>
        /// Shows only item defs as a flat list of checkboxes. The game's filter UI shows a tree of
        /// thing categories, special filters, and hit-point and quality sliders.
        /// </summary>
        public static void DoThingFilterConfigWindow(Rect rect, ThingFilter filter)
        {
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefsListForReading.Where(d => d.category == ThingCategory.Item))
            {
                bool allowed = filter.allowedDefs.Contains(def);
                Widgets.CheckboxLabeled(rect, def.label, ref allowed);
                if (allowed == filter.allowedDefs.Contains(def)) continue;
                if (allowed) filter.allowedDefs.Add(def);
                else filter.allowedDefs.Remove(def);
                filter.settingsChangedCallback?.Invoke();
            }
        }
    }

    public static partial class PortraitsCache
    {
        /// <summary>
        /// Does nothing in this stub. The game's PortraitsCache.SetDirty marks the pawn's cached
        /// portrait so that it is drawn again.
        /// </summary>
        public static void SetDirty(Pawn pawn) { }
    }
}

namespace RimWorld.Planet
{
    public partial class WorldSelector
    {
        public List<WorldObject> selected = new List<WorldObject>();
        public PlanetTile selectedTile = PlanetTile.Invalid;

        public PlanetTile SelectedTile
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => selectedTile;
            set => selectedTile = value;
        }

        public WorldObject SingleSelectedObject => selected.Count == 1 ? selected[0] : null;

        public void Select(WorldObject obj)
        {
            if (obj != null && !selected.Contains(obj)) selected.Add(obj);
        }

        public void ClearSelection()
        {
            selected.Clear();
            selectedTile = PlanetTile.Invalid;
        }
    }
}
