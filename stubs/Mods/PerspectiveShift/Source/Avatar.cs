// Stand-in of Perspective Shift for this mod: the avatar, the pawn a player steers directly. Keys move it,
// the mouse aims, clicks pick up, put down, work and fire, a right click stashes or stops the job.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace PerspectiveShift
{
    public class Avatar
    {
        public Pawn pawn;
        public Vector3 moveInput;
        public bool isSprinting;
        public bool isWalking;
        public float aimAngle;
        public Vector3 physicsPosition;
        public float LeanSmoothed;
        public float _leanVelocity;
        private bool inspectTabOpen;

        public Avatar(Pawn pawn)
        {
            this.pawn = pawn;
            physicsPosition = pawn.Position.ToVector3Shifted();
        }

        private static PerspectiveShiftSettings Settings => PerspectiveShiftMod.settings;

        private static bool Down(string key) => DefDatabase<KeyBindingDef>.GetNamed(key).IsDown;

        // The movement keys give the direction, the sprint and walk keys the gait.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInput()
        {
            moveInput = new Vector3((Down("PS_MoveRight") ? 1f : 0f) - (Down("PS_MoveLeft") ? 1f : 0f), 0f,
                (Down("PS_MoveForward") ? 1f : 0f) - (Down("PS_MoveBack") ? 1f : 0f));
            if (moveInput.sqrMagnitude > 1f) moveInput.Normalize();
            isSprinting = Settings.enableSprinting && Down("PS_Sprint");
            isWalking = Settings.enableSneaking && Down("PS_Walk");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GameSecondsThisFrame() => Find.TickManager.Paused ? 0f : Time.deltaTime * Find.TickManager.TickRateMultiplier;

        // Moves the pawn by moveInput: 4 cells a game second, faster sprinting, slower walking.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePhysics()
        {
            if (!pawn.Spawned || pawn.Dead || pawn.Downed || State.ControlsFrozen || State.CameraLockPosition != null) return;
            if (physicsPosition.ToIntVec3() != pawn.Position) physicsPosition = pawn.Position.ToVector3Shifted();
            float speed = 4f * Settings.moveSpeedMultiplier
                * (isSprinting ? Settings.sprintSpeedMultiplier : isWalking ? Settings.sneakSpeedMultiplier : 1f);
            Vector3 next = physicsPosition + moveInput * (speed * GameSecondsThisFrame());
            if (!next.ToIntVec3().InBounds(Find.CurrentMap)) return;
            physicsPosition = next;
            pawn.Position = next.ToIntVec3();
        }

        // A dead or downed avatar is given up; a drafted one aims at the mouse; a job the player
        // ordered runs only while the click is held.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick()
        {
            if (pawn.Dead || pawn.Downed)
            {
                State.RevokeControl(pawn);
                return;
            }
            if (pawn.Drafted) RotateTowardsMouse();
            Job job = pawn.CurJob;
            if (Settings.requireHeldClickForJobs && job != null && job.playerForced && !Input.GetMouseButton(0))
                pawn.jobs.EndCurrentJob(JobCondition.InterruptForced);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RotateTowardsMouse()
        {
            Vector3 toMouse = UI.MouseMapPosition() - pawn.DrawPos;
            if (toMouse.sqrMagnitude < 0.01f) return;
            aimAngle = Mathf.Atan2(toMouse.x, toMouse.z) * Mathf.Rad2Deg;
            if (aimAngle < 0f) aimAngle += 360f;
            pawn.Rotation = Rot4.FromAngleFlat(aimAngle);
        }

        // Draws the pawn where the physics put it, leaning into sideways movement, with its pinned needs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderPawn()
        {
            _leanVelocity = (moveInput.x * 10f - LeanSmoothed) * 0.2f;
            LeanSmoothed += _leanVelocity;
            pawn.Drawer.renderer.RenderPawnAt(physicsPosition);
            HandlePinnedNeeds();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandlePinnedNeeds()
        {
            foreach (AutoNeed need in new[] { AutoNeed.Food, AutoNeed.Rest, AutoNeed.Joy })
                Widgets.Label(new Rect(0f, 0f, 200f, 22f), "Pinned " + pawn.LabelShort + " " + need + ": "
                    + (State.disabledAutoNeeds.Contains(need) ? "manual" : "auto below " + State.GetAutoNeedThreshold(need)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGUI()
        {
            Event ev = Event.current;
            if (ev != null && ev.type == EventType.KeyDown && ev.keyCode == DefDatabase<KeyBindingDef>.GetNamed("PS_InspectTab").defaultKeyCodeA) TryToggleInspectTab();
            if (ev != null && ev.type == EventType.MouseDown && !IsMouseOverUI())
            {
                if (ev.button == 1) HandleSelectorClick();
                else if (ev.button == 0 && pawn.Drafted) HandleFiring();
                else if (ev.button == 0 && HandleLeftClick()) ev.Use();
            }
            DrawPlayerGizmos();
            if (ClickOptions().FirstOrDefault() is FloatMenuOption hint) Widgets.Label(new Rect(0f, 0f, 300f, 22f), "Click: " + hint.Label);
        }

        // What the pawn's float menu offers at the mouse cell.
        private List<FloatMenuOption> ClickOptions() => FloatMenuMakerMap.GetOptions(new List<Pawn> { pawn }, UI.MouseMapPosition());

        // Opening the avatar's inspect tab pauses the game; closing it resumes at normal speed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryToggleInspectTab()
        {
            inspectTabOpen = !inspectTabOpen;
            Find.TickManager.CurTimeSpeed = inspectTabOpen ? TimeSpeed.Paused : TimeSpeed.Normal;
        }

        // The avatar's own gizmo panel.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawPlayerGizmos()
        {
            State.DrawingTopRightGizmos = true;
            try
            {
                foreach (Gizmo g in pawn.GetGizmos())
                    if (g is Command c && Widgets.ButtonText(new Rect(0f, 0f, 80f, 80f), c.Label) && !g.Disabled)
                        g.ProcessInput(Event.current);
            }
            finally { State.DrawingTopRightGizmos = false; }
        }

        // A carried thing is put down on the clicked cell; else an item there within reach is picked up;
        // else the pawn takes the first job its float menu offers there.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HandleLeftClick()
        {
            Map map = pawn.Map;
            IntVec3 cell = UI.MouseCell();
            if (map == null || !cell.InBounds(map)) return false;
            Thing carried = pawn.carryTracker.CarriedThing;
            if (carried != null)
                return pawn.Position.DistanceTo(cell) <= Settings.grabRange
                    && pawn.carryTracker.innerContainer.TryDrop(carried, cell, map, ThingPlaceMode.Near, out _);
            Thing item = cell.GetThingList(map).FirstOrDefault(t => t.def.category == ThingCategory.Item);
            if (item != null) return IsWithinInteractionRange(item) && pawn.carryTracker.innerContainer.TryAdd(item);
            FloatMenuOption option = ClickOptions().FirstOrDefault(o => !o.Disabled);
            option?.Chosen();
            return option != null;
        }

        // A right click stashes the carried thing in the inventory (as much as the pawn can carry),
        // else stops an interruptible job; the paused game takes none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HandleSelectorClick()
        {
            Event ev = Event.current;
            if (ev == null || ev.type != EventType.MouseDown || ev.button != 1 || Find.TickManager.Paused) return false;
            Thing carried = pawn.carryTracker.CarriedThing;
            if (carried != null)
            {
                int count = Mathf.Min(carried.stackCount, MassUtility.CountToPickUpUntilOverEncumbered(pawn, carried));
                if (count <= 0) Messages.Message((string)"PS_CannotCarryMoreWeight".Translate(), MessageTypeDefOf.RejectInput, false);
                else
                {
                    pawn.carryTracker.innerContainer.TryTransferToContainer(carried, pawn.inventory.innerContainer, count);
                    DefDatabase<SoundDef>.GetNamed("PS_PackInventory").PlayOneShotOnCamera();
                }
                ev.Use();
                return true;
            }
            if (pawn.CurJob == null || !pawn.CurJob.def.playerInterruptible) return false;
            pawn.jobs.EndCurrentJob(JobCondition.InterruptForced);
            ev.Use();
            return true;
        }

        // A shot at the mouse cell: the weapon's verb fires and the pawn cools down facing it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleFiring()
        {
            IntVec3 cell = UI.MouseCell();
            Verb verb = pawn.equipment?.AllEquipmentVerbs.FirstOrDefault() ?? pawn.verbTracker?.AllVerbs.FirstOrDefault();
            verb?.TryStartCastOn(cell);
            pawn.stances.SetStance(new Stance_Cooldown { ticksLeft = 30, verb = verb, focusTarg = cell });
        }

        public bool IsWithinInteractionRange(Thing thing) =>
            thing.Spawned && pawn.Position.DistanceTo(thing.Position) <= Settings.grabRange;

        public bool IsMouseOverUI() => Find.WindowStack.GetWindowAt(UI.MousePositionOnUIInverted) != null;
    }
}
