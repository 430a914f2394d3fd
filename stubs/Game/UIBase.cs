// Stand-in of the game for this mod: headless immediate-mode UI (widgets, windows, float menus), written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    // Headless recorder: what the UI drew this frame, and the player's queued input.
    public static partial class HeadlessUI
    {
        private sealed class Pending
        {
            public string label;
            public string text;
            public int age;
        }

        private const int MaxInputAge = 3;

        public static List<string> Drawn = new List<string>();
        public static List<string> LastFrame = new List<string>();

        public static HashSet<KeyCode> KeysHeld = new HashSet<KeyCode>();
        public static HashSet<KeyCode> KeysDownThisFrame = new HashSet<KeyCode>();
        public static int MouseButtonDown = -1;
        public static int MouseButtonUp = -1;
        public static HashSet<int> MouseButtonsHeld = new HashSet<int>();
        public static IntVec3 MouseCell;
        public static Vector2 MousePosition;
        public static int ClickCount = 1;

        public static string FocusedControl;
        public static string LastLabel;
        public static string LastTip;
        public static Rect LastTipRect;
        public static Event CurrentEvent;

        private static readonly List<Pending> queuedClicks = new List<Pending>();
        private static readonly List<Pending> queuedTypes = new List<Pending>();
        private static readonly List<Pending> clicks = new List<Pending>();
        private static readonly List<Pending> types = new List<Pending>();

        public static void Click(string label) => queuedClicks.Add(new Pending { label = label });

        public static void Type(string label, string text) => queuedTypes.Add(new Pending { label = label, text = text });

        public static void Record(string line) => Drawn.Add(line);

        public static void BeginFrame()
        {
            clicks.AddRange(queuedClicks);
            queuedClicks.Clear();
            types.AddRange(queuedTypes);
            queuedTypes.Clear();
            Drawn.Clear();
            LastLabel = null;
            LastTip = null;
            CurrentEvent = MakeEvent();
        }

        public static void EndFrame()
        {
            LastFrame = new List<string>(Drawn);
            // A text field no longer drawn (its window closed) loses the keyboard focus.
            if (FocusedControl != null && !Drawn.Any(l => l.StartsWith("TextField: " + FocusedControl + " = "))) FocusedControl = null;
            Age(clicks);
            Age(types);
            KeysDownThisFrame.Clear();
            MouseButtonDown = -1;
            MouseButtonUp = -1;
            CurrentEvent = null;
        }

        public static bool Clicked(string label)
        {
            int i = clicks.FindIndex(c => Same(c.label, label));
            if (i < 0) return false;
            clicks.RemoveAt(i);
            return true;
        }

        // The text typed into the field that follows lastLabel, once; the field then has the focus.
        public static string TypedFor(string lastLabel)
        {
            int i = types.FindIndex(t => Same(t.label, lastLabel));
            if (i < 0) return null;
            string text = types[i].text;
            types.RemoveAt(i);
            FocusedControl = lastLabel;
            return text;
        }

        private static bool Same(string a, string b) => a != null && b != null && a.Trim() == b.Trim();

        private static void Age(List<Pending> list)
        {
            foreach (Pending p in list) p.age++;
            list.RemoveAll(p => p.age >= MaxInputAge);
        }

        private static Event MakeEvent()
        {
            var e = new Event
            {
                type = EventType.Repaint,
                mousePosition = MousePosition,
                shift = KeysHeld.Contains(KeyCode.LeftShift) || KeysHeld.Contains(KeyCode.RightShift),
                control = KeysHeld.Contains(KeyCode.LeftControl) || KeysHeld.Contains(KeyCode.RightControl),
                alt = KeysHeld.Contains(KeyCode.LeftAlt) || KeysHeld.Contains(KeyCode.RightAlt)
            };
            if (KeysDownThisFrame.Count > 0)
            {
                e.type = EventType.KeyDown;
                e.keyCode = KeysDownThisFrame.First();
            }
            else if (MouseButtonDown >= 0)
            {
                e.type = EventType.MouseDown;
                e.button = MouseButtonDown;
                e.clickCount = ClickCount;
            }
            // A click by label is a left button's release, when buttons answer.
            else if (MouseButtonUp >= 0 || clicks.Count > 0)
            {
                e.type = EventType.MouseUp;
                e.button = Math.Max(MouseButtonUp, 0);
                e.clickCount = ClickCount;
            }
            return e;
        }
    }

    public enum GameFont
    {
        Tiny,
        Small,
        Medium
    }

    public static partial class Text
    {
        public static GameFont Font { get; set; } = GameFont.Small;
        public static TextAnchor Anchor { get; set; } = TextAnchor.UpperLeft;
        public static bool WordWrap { get; set; } = true;

        public static float LineHeight => Font == GameFont.Tiny ? 18f : Font == GameFont.Medium ? 32f : 22f;

        private static float CharWidth => Font == GameFont.Tiny ? 6f : Font == GameFont.Medium ? 11f : 7f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector2 CalcSize(string text) => new Vector2((text ?? "").Length * CharWidth, LineHeight);

        public static float CalcHeight(string text, float width)
        {
            if (!WordWrap || width <= 0f) return LineHeight;
            int perLine = Math.Max(1, (int)(width / CharWidth));
            return Math.Max(1, ((text ?? "").Length + perLine - 1) / perLine) * LineHeight;
        }
    }

    public static partial class Mouse
    {
        public static bool IsOver(Rect rect) => rect.Contains(HeadlessUI.MousePosition);
    }

    public static partial class UI
    {
        public static int screenWidth = 1920;
        public static int screenHeight = 1080;

        public static Vector2 MousePositionOnUIInverted => HeadlessUI.MousePosition;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IntVec3 MouseCell() => HeadlessUI.MouseCell;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 MouseMapPosition() => HeadlessUI.MouseCell.ToVector3Shifted();

        /// <summary>
        /// This stub only takes x and z as the UI point, unlike RimWorld, which projects the map
        /// position through the camera.
        /// </summary>
        public static Vector2 MapToUIPosition(Vector3 v) => new Vector2(v.x, v.z);

        public static Vector3 UIToMapPosition(float x, float y) => new Vector3(x, 0f, y);
    }

    public static partial class TooltipHandler
    {
        /// <summary>
        /// In this stub the tip is only stored as the last one, for ButtonInvisible to find.
        /// RimWorld shows it when the mouse is over the rect.
        /// </summary>
        public static void TipRegion(Rect rect, string tip)
        {
            HeadlessUI.LastTip = tip;
            HeadlessUI.LastTipRect = rect;
        }
    }

    public static partial class Widgets
    {
        public static void Label(Rect rect, string label)
        {
            HeadlessUI.LastLabel = label;
            HeadlessUI.Record("Label: " + label);
        }

        /// <summary>
        /// In this stub the button answers only to a click queued under its label, not to the mouse
        /// over its rect as in RimWorld.
        /// </summary>
        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            HeadlessUI.Record("Button: " + label);
            return active && HeadlessUI.Clicked(label);
        }

        // A button without a label answers to a click on the tooltip given for its rect, or to a left click inside it.
        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true)
        {
            string label = HeadlessUI.LastTip != null && HeadlessUI.LastTipRect == butRect ? HeadlessUI.LastTip : null;
            if (label != null)
            {
                HeadlessUI.Record("Button: " + label);
                if (HeadlessUI.Clicked(label)) return true;
            }
            return HeadlessUI.MouseButtonDown == 0 && Mouse.IsOver(butRect);
        }

        public static string TextField(Rect rect, string text)
        {
            string key = GUI.TakeNextControlName() ?? HeadlessUI.LastLabel;
            string typed = HeadlessUI.TypedFor(key);
            if (typed != null) text = typed;
            HeadlessUI.Record("TextField: " + key + " = " + text);
            return text;
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn)
        {
            if (HeadlessUI.Clicked(label)) checkOn = !checkOn;
            HeadlessUI.Record("Checkbox: " + label + (checkOn ? " [x]" : " [ ]"));
        }

        /// <summary>
        /// This stub only clamps the scroll position to the content height. Unlike RimWorld, it
        /// opens no scroll view and draws no scrollbars.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true)
        {
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - outRect.height));
        }

        public static void EndScrollView() { }

        /// <summary>
        /// The drawing helpers in this stub have empty bodies and draw nothing, unlike RimWorld.
        /// </summary>
        public static void DrawBoxSolid(Rect rect, Color color) { }

        public static void DrawBox(Rect rect, int thickness = 1) { }

        public static void DrawMenuSection(Rect rect) { }

        public static void DrawLineHorizontal(float x, float y, float length, Color color) { }

        public static void DrawHighlight(Rect rect) { }

        public static void DrawLightHighlight(Rect rect) { }

        public static void ThingIcon(Rect rect, Thing thing) { }
    }

    public abstract partial class Listing
    {
        public Rect listingRect;
        public float curY;

        public float ColumnWidth => listingRect.width;

        public virtual void Begin(Rect rect)
        {
            listingRect = rect;
            curY = 0f;
        }

        public virtual void End() { }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;

        /// <summary>
        /// In this stub the gap only advances curY, unlike RimWorld, which also draws a line in it.
        /// </summary>
        public void GapLine(float gapHeight = 12f) => curY += gapHeight;

        public Rect GetRect(float height)
        {
            var rect = new Rect(listingRect.x, listingRect.y + curY, ColumnWidth, height);
            curY += height;
            return rect;
        }
    }

    public partial class Listing_Standard : Listing
    {
        /// <summary>
        /// maxHeight is ignored in this stub, so the label takes its full computed height, where
        /// RimWorld caps it at maxHeight.
        /// </summary>
        public Rect Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            Rect rect = GetRect(Text.CalcHeight(label, ColumnWidth));
            Widgets.Label(rect, label);
            if (tooltip != null) TooltipHandler.TipRegion(rect, tooltip);
            return rect;
        }

        public string TextEntry(string text, int lineCount = 1) => Widgets.TextField(GetRect(Text.LineHeight * lineCount), text);

        public bool ButtonText(string label, string tooltip = null)
        {
            Rect rect = GetRect(30f);
            if (tooltip != null) TooltipHandler.TipRegion(rect, tooltip);
            return Widgets.ButtonText(rect, label);
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            Rect rect = GetRect(Text.LineHeight);
            if (tooltip != null) TooltipHandler.TipRegion(rect, tooltip);
            Widgets.CheckboxLabeled(rect, label, ref checkOn);
        }

        // The number typed into the field after the last label replaces the value.
        public void IntEntry(ref int val, ref string editBuffer, int multiplier = 1)
        {
            editBuffer = Widgets.TextField(GetRect(Text.LineHeight), editBuffer);
            if (int.TryParse(editBuffer, out int parsed)) val = parsed;
        }

        // A slider takes a number typed for the label before it, clamped to its range.
        public float Slider(float val, float min, float max)
        {
            GetRect(22f);
            string key = HeadlessUI.LastLabel;
            string typed = HeadlessUI.TypedFor(key);
            if (typed != null && float.TryParse(typed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed))
                val = Mathf.Clamp(parsed, min, max);
            HeadlessUI.Record("Slider: " + key + " = " + val.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return val;
        }
    }

    public enum WindowLayer
    {
        GameUI,
        Dialog,
        Super
    }

    public abstract partial class Window
    {
        public string optionalTitle;
        public bool doCloseX;
        public bool doCloseButton;
        public bool absorbInputAroundWindow;
        public bool closeOnClickedOutside;
        public bool forcePause;
        public bool preventCameraMotion = true;
        public bool draggable;
        public WindowLayer layer = WindowLayer.Dialog;
        public SoundDef soundAppear;
        public SoundDef soundAmbient;
        public SoundDef soundClose;
        public Rect windowRect;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);

        public abstract void DoWindowContents(Rect inRect);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PreOpen() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PostOpen() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PreClose() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void PostClose() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void WindowUpdate() { }

        /// <summary>
        /// The close sound is never played here: doCloseSound is passed on but ignored by TryRemove
        /// in this stub, while RimWorld plays the window's close sound.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this, doCloseSound);

        // One headless pass: the title, the contents, then the close button.
        public virtual void WindowOnGUI()
        {
            HeadlessUI.Record("Window: " + (string.IsNullOrEmpty(optionalTitle) ? GetType().Name : optionalTitle));
            DoWindowContents(new Rect(0f, 0f, windowRect.width, windowRect.height));
            if (doCloseButton && Widgets.ButtonText(new Rect(windowRect.width / 2f - 60f, windowRect.height - 35f, 120f, 35f), "Close"))
                Close();
        }
    }

    public partial class WindowStack
    {
        private readonly List<Window> windows = new List<Window>();

        public IList<Window> Windows => windows;

        public bool WindowsForcePause => windows.Any(w => w.forcePause);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(Window window)
        {
            if (window == null || windows.Contains(window)) return;
            Vector2 size = window.InitialSize;
            window.windowRect = new Rect((UI.screenWidth - size.x) / 2f, (UI.screenHeight - size.y) / 2f, size.x, size.y);
            window.PreOpen();
            windows.Add(window);
            window.PostOpen();
        }

        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (window == null || !windows.Contains(window)) return false;
            window.PreClose();
            windows.Remove(window);
            window.PostClose();
            return true;
        }

        public bool TryRemove(Type windowType, bool doCloseSound = true)
        {
            Window window = windows.FirstOrDefault(w => w.GetType() == windowType);
            return window != null && TryRemove(window, doCloseSound);
        }

        public bool IsOpen(Window window) => windows.Contains(window);

        public T WindowOfType<T>() where T : class => windows.OfType<T>().FirstOrDefault();

        public Window GetWindowAt(Vector2 pos) => windows.LastOrDefault(w => w.windowRect.Contains(pos));

        public void WindowsUpdate()
        {
            foreach (Window w in windows.ToList())
                if (windows.Contains(w)) w.WindowUpdate();
        }

        // Draws every open window, oldest first; a window closed by an earlier one is skipped.
        public void WindowStackOnGUI()
        {
            foreach (Window w in windows.ToList())
            {
                if (!windows.Contains(w)) continue;
                try { w.WindowOnGUI(); }
                catch (Exception e) { Log.Error("Exception drawing " + w.GetType().Name + ": " + e); }
            }
        }
    }

    public static partial class Find
    {
        public static WindowStack WindowStack { get; set; } = new WindowStack();
    }

    public static partial class Messages
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Message(string text, MessageTypeDef def, bool historical = true) => Log.Message("Message: " + text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) => Log.Message("Message: " + text);
    }

    public partial class LookTargets
    {
        public List<GlobalTargetInfo> targets;

        public LookTargets(IEnumerable<GlobalTargetInfo> targets) => this.targets = new List<GlobalTargetInfo>(targets);

        public static LookTargets Invalid => new LookTargets(new GlobalTargetInfo[0]);

        public static implicit operator LookTargets(Thing thing) => new LookTargets(new[] { new GlobalTargetInfo(thing) });
    }

    public partial class Dialog_MessageBox : Window
    {
        public string text;
        public string title;
        public string buttonAText;
        public Action buttonAAction;
        public bool buttonADestructive;
        public string buttonBText;
        public Action buttonBAction;
        public string buttonCText;
        public Action buttonCAction;
        public Action acceptAction;
        public Action cancelAction;

        public Dialog_MessageBox(string text, string buttonAText = null, Action buttonAAction = null, string buttonBText = null, Action buttonBAction = null,
            string title = null, bool buttonADestructive = false, Action acceptAction = null, Action cancelAction = null, WindowLayer layer = WindowLayer.Dialog)
        {
            this.text = text;
            this.buttonAText = string.IsNullOrEmpty(buttonAText) ? "OK" : buttonAText;
            this.buttonAAction = buttonAAction;
            this.buttonBText = buttonBText;
            this.buttonBAction = buttonBAction;
            this.title = title;
            this.buttonADestructive = buttonADestructive;
            this.acceptAction = acceptAction;
            this.cancelAction = cancelAction;
            this.layer = layer;
            optionalTitle = title;
        }

        public override Vector2 InitialSize => new Vector2(640f, 460f);

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, inRect.height - 50f), text);
            Button(new Rect(inRect.x, inRect.yMax - 40f, 160f, 40f), buttonAText, buttonAAction);
            Button(new Rect(inRect.x + 170f, inRect.yMax - 40f, 160f, 40f), buttonBText, buttonBAction);
            Button(new Rect(inRect.x + 340f, inRect.yMax - 40f, 160f, 40f), buttonCText, buttonCAction);
        }

        // A clicked button runs its action, then the box closes.
        private void Button(Rect rect, string label, Action action)
        {
            if (string.IsNullOrEmpty(label) || !Widgets.ButtonText(rect, label)) return;
            action?.Invoke();
            Close();
        }
    }

    public partial class Dialog_Slider : Window
    {
        public string text;
        public int from;
        public int to;
        public int curValue;
        public Action<int> confirmAction;

        public Dialog_Slider(string text, int from, int to, Action<int> confirmAction, int startingValue = int.MinValue)
        {
            this.text = text;
            this.from = from;
            this.to = to;
            this.confirmAction = confirmAction;
            curValue = startingValue == int.MinValue ? from : startingValue;
            optionalTitle = text;
        }

        public override void DoWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            listing.Begin(inRect);
            listing.Label(text);
            curValue = (int)listing.Slider(curValue, from, to);
            if (listing.ButtonText("OK"))
            {
                confirmAction?.Invoke(curValue);
                Close();
            }
            if (listing.ButtonText("Cancel")) Close();
            listing.End();
        }
    }

    public partial class FloatMenuOption
    {
        public Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }

        public string Label { get; set; }

        public bool Disabled { get; set; }

        public void Chosen() => action?.Invoke();
    }

    public partial class FloatMenu : Window
    {
        public List<FloatMenuOption> options;
        public string title;

        public FloatMenu(List<FloatMenuOption> options, string title = null)
        {
            this.options = options ?? new List<FloatMenuOption>();
            this.title = title;
            optionalTitle = title;
        }

        public override Vector2 InitialSize => new Vector2(300f, 30f * Math.Max(1, options.Count));

        public override void DoWindowContents(Rect inRect)
        {
            foreach (FloatMenuOption option in options.ToList())
            {
                if (option == null) continue;
                HeadlessUI.Record("Option: " + option.Label + (option.Disabled ? " (disabled)" : ""));
                if (option.Disabled || !HeadlessUI.Clicked(option.Label)) continue;
                option.Chosen();
                Close();
                return;
            }
        }
    }
}

namespace RimWorld
{
    public static partial class FloatMenuMakerMap
    {
        public static Pawn makingFor;

        // The first pawn's jobs on the things at the clicked cell, one from each of its work givers that has one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<FloatMenuOption> GetOptions(List<Pawn> selectedPawns, Vector3 clickPos)
        {
            var options = new List<FloatMenuOption>();
            Pawn pawn = selectedPawns?.FirstOrDefault();
            IntVec3 c = clickPos.ToIntVec3();
            if (pawn?.Map == null || pawn.workSettings == null || !c.InBounds(pawn.Map)) return options;
            foreach (Thing t in c.GetThingList(pawn.Map).ToList())
                foreach (WorkGiver giver in pawn.workSettings.WorkGiversInOrderNormal)
                    if (giver is WorkGiver_Scanner scanner && scanner.JobOnThing(pawn, t, true) is Job job)
                        options.Add(new FloatMenuOption("Prioritize " + giver.def.label + " (" + t.LabelShort + ")", () => pawn.jobs.TryTakeOrderedJob(job)));
            return options;
        }
    }
}
