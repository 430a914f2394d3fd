// Stand-in of Perspective Shift for this mod: the fishing job, whose minigame window decides the catch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace PerspectiveShift
{
    // Fishing at targetA: the minigame opens and the job lasts while it is open.
    public class JobDriver_PSFishMinigame : JobDriver
    {
        private Dialog_FishingMinigame dialog;

        public override IEnumerable<Toil> MakeNewToils()
        {
            yield return new Toil { initAction = OpenMinigame, tickAction = WatchMinigame, defaultCompleteMode = ToilCompleteMode.Never };
        }

        private void OpenMinigame()
        {
            dialog = new Dialog_FishingMinigame(pawn, job.targetA.Cell);
            Find.WindowStack.Add(dialog);
        }

        private void WatchMinigame()
        {
            if (!Find.WindowStack.IsOpen(dialog)) EndJobWith(JobCondition.Succeeded);
        }
    }

    public class Dialog_FishingMinigame : Window
    {
        public Pawn pawn;
        public IntVec3 cell;
        public bool resolved;
        public bool won;
        public float resultTimer;
        public bool reeling = true;

        public Dialog_FishingMinigame(Pawn pawn, IntVec3 cell)
        {
            this.pawn = pawn;
            this.cell = cell;
        }

        // The minigame plays at normal speed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PreOpen()
        {
            base.PreOpen();
            Find.TickManager.CurTimeSpeed = TimeSpeed.Normal;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(0f, 0f, inRect.width, 24f), resolved ? (won ? "Caught!" : "It got away.") : "A fish bites!");
            if (resolved) return;
            if (Widgets.ButtonText(new Rect(0f, 30f, 120f, 30f), "Reel in")) Resolve(true);
            else if (Widgets.ButtonText(new Rect(130f, 30f, 120f, 30f), "Let go")) Resolve(false);
        }

        // The result shows a moment, then the window closes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void WindowUpdate()
        {
            if (resolved && (resultTimer -= Time.deltaTime) <= 0f) Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Resolve(bool won)
        {
            if (resolved) return;
            StopReelLoop();
            resolved = true;
            this.won = won;
            resultTimer = won ? 0.55f : 1.1f;
            if (won) PSFishingUtility.ResolveCatch(pawn, cell);
            else Messages.Message((string)"PS_FishingEscapedMessage".Translate(), pawn, MessageTypeDefOf.RejectInput, false);
        }

        public void StopReelLoop() => reeling = false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PreClose() => StopReelLoop();
    }

    public static class PSFishingUtility
    {
        // The caught fish lands on the fishing spot, or next to it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResolveCatch(Pawn pawn, IntVec3 cell)
        {
            Thing fish = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Fish"));
            GenPlace.TryPlaceThing(fish, cell, pawn.Map, ThingPlaceMode.Near);
        }
    }
}
