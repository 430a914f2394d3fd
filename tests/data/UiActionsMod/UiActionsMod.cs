// A test mod (not a stand-in of a real mod): gizmos, a letter, a designator, a bench, a shelf, a pawn column,
// a window and another mod's designator patch, for the UI-action tests.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace UiActionsMod
{
    public class UiActionsMod : Mod
    {
        public UiActionsMod(ModContentPack content) : base(content)
        {
            var harmony = new Harmony("test.uiactions");
            harmony.Patch(AccessTools.Method(typeof(Designator_Mine), nameof(Designator_Mine.DesignateSingleCell)),
                postfix: new HarmonyMethod(typeof(UiActionsMod), nameof(MineNextCell)));
            harmony.Patch(AccessTools.Method(typeof(Pawn), nameof(Pawn.GetGizmos)),
                postfix: new HarmonyMethod(typeof(UiActionsMod), nameof(ColonistGizmos)));
        }

        // Like a mod that mines the cell east of each mined cell too, and counts them in the label.
        static void MineNextCell(Designator_Mine __instance, IntVec3 c)
        {
            Map map = Find.CurrentMap;
            map.designationManager.AddDesignation(new Designation(new LocalTargetInfo(new IntVec3(c.x + 1, c.y, c.z)), null));
            __instance.defaultLabel = "Mine (" + map.designationManager.AllDesignations.Count + ")";
        }

        static IEnumerable<Gizmo> ColonistGizmos(IEnumerable<Gizmo> gizmos, Pawn __instance)
        {
            foreach (Gizmo g in gizmos) yield return g;
            Pawn p = __instance;
            if (p.Faction == null || !p.Faction.IsPlayer || p.drafter == null) yield break;
            yield return new Command_Action
            {
                defaultLabel = "Ask",
                disabled = p.drafter.Drafted,
                disabledReason = p.LabelShort + " is drafted.",
                action = () =>
                {
                    Messages.Message("Test: asked", MessageTypeDefOf.NeutralEvent, false);
                    Find.WindowStack.Add(new Dialog_MessageBox("Draft " + p.LabelShort + "?", "Yes", () =>
                    {
                        // Read through the multiplayer mod's input virtualizer, as a callback of a mod that supports it
                        // would: in a replay it gives the modifiers and click count of the player who chose.
                        Log.Message("Test: Yes chosen shift=" + ProgressionMP.Sync.InputVirtualizer.GetKey(KeyCode.LeftShift)
                            + " clicks=" + ProgressionMP.Sync.InputVirtualizer.CurrentEvent().clickCount);
                        p.drafter.Drafted = true;
                    }, "No", null));
                }
            };
            yield return new Command_Action
            {
                defaultLabel = "Care level",
                action = () => Find.WindowStack.Add(new Dialog_Slider("Care level", 0, 4, v =>
                {
                    Log.Message("Test: care level " + v);
                    p.playerSettings.medCare = (MedicalCareCategory)v;
                }))
            };
            yield return new Command_Action
            {
                defaultLabel = "Pick care",
                action = () => Find.WindowStack.Add(new FloatMenu(new List<FloatMenuOption>
                {
                    new FloatMenuOption("No care", () => { Log.Message("Test: no care picked"); p.playerSettings.medCare = MedicalCareCategory.NoCare; }),
                    new FloatMenuOption("Best care", () => p.playerSettings.medCare = MedicalCareCategory.Best)
                }))
            };
            yield return new Command_Action { defaultLabel = "DEV: Note", action = () => Log.Message("Test: DEV gizmo ran") };
            yield return new Command_Action { defaultLabel = "Devote", action = () => Log.Message("Test: devote ran") };
            yield return new Command_Menu
            {
                defaultLabel = "Stance",
                menu = new List<FloatMenuOption>
                {
                    new FloatMenuOption("Draft now", () => p.drafter.Drafted = true),
                    new FloatMenuOption("Undraft now", () => p.drafter.Drafted = false)
                }
            };
            yield return new Command_Input { defaultLabel = "Modifiers" };
            yield return new Command_Action
            {
                defaultLabel = "Send event",
                action = () => Find.LetterStack.ReceiveLetter(new EventLetter { label = "Test event", text = "Something happened.", pawn = p })
            };
        }
    }

    // A command with a right-click menu.
    public class Command_Menu : Command_Action
    {
        public List<FloatMenuOption> menu;

        public override IEnumerable<FloatMenuOption> RightClickFloatMenuOptions => menu;
    }

    // A command that reads the click's modifiers and click count.
    public class Command_Input : Command
    {
        public override void ProcessInput(Event ev)
        {
            base.ProcessInput(ev);
            Log.Message("Test: shift=" + ev.shift + " clicks=" + ev.clickCount);
        }
    }

    // An event letter with a choice.
    public class EventLetter : ChoiceLetter
    {
        public Pawn pawn;

        public override IEnumerable<DiaOption> Choices
        {
            get
            {
                yield return new DiaOption("Draft them") { resolveTree = true, action = () => { Log.Message("Test: event choice ran"); pawn.drafter.Drafted = true; } };
                foreach (DiaOption o in base.Choices) yield return o;
            }
        }
    }

    // Marks a thing.
    public class Designator_Tag : Designator
    {
        public Designator_Tag() { defaultLabel = "Tag"; }

        public override AcceptanceReport CanDesignateThing(Thing t) => t.Spawned;

        public override void DesignateThing(Thing t) => t.Map.designationManager.AddDesignation(new Designation(new LocalTargetInfo(t), null));
    }

    // A pawn table column whose cell steps the pawn's medical care.
    public class PawnColumnWorker_Care : PawnColumnWorker
    {
        public override void DoCell(Rect rect, Pawn pawn, PawnTable table)
        {
            string label = "Care: " + pawn.playerSettings.medCare;
            if (Widgets.ButtonText(rect, label)) pawn.playerSettings.medCare = pawn.playerSettings.medCare == MedicalCareCategory.Best ? MedicalCareCategory.NoMeds : MedicalCareCategory.Best;
        }
    }

    // A bench that takes bills.
    public class Building_Bench : Building, IBillGiver
    {
        public BillStack billStack;

        public Building_Bench() { billStack = new BillStack(this); }

        public BillStack BillStack => billStack;
    }

    // A shelf with storage settings.
    public class Building_Shelf : Building, IStoreSettingsParent
    {
        public StorageSettings settings;

        public Building_Shelf() { settings = new StorageSettings(this); }

        public StorageSettings GetStoreSettings() => settings;

        public void Notify_SettingsChanged() { }
    }

    // A window with the selected colonist's medical care.
    public class Dialog_Care : Window
    {
        public override void DoWindowContents(Rect inRect)
        {
            if (Find.Selector.SingleSelectedThing is Pawn p && Widgets.ButtonText(inRect, "No medicine")) p.playerSettings.medCare = MedicalCareCategory.NoMeds;
        }
    }
}
