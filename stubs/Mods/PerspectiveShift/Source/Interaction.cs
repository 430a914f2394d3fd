// Stand-in of Perspective Shift for this mod: the avatar's social interactions, the answer its player
// gives to a romance attempt or proposal, and the Fulfill needs window.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;

namespace PerspectiveShift
{
    public class FloatMenuOptionProvider_AvatarInteraction
    {
        // The tick of the avatar's last interaction, by target thing id.
        public static Dictionary<int, int> lastInteractionByTarget = new Dictionary<int, int>();

        // The avatar interacts with the target (the float menu option's action).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PerformInteraction(Pawn target, InteractionDef intDef)
        {
            Pawn pawn = State.Avatar?.pawn;
            if (pawn == null || target == null) return;
            pawn.interactions.TryInteractWith(target, intDef);
            lastInteractionByTarget[target.thingIDNumber] = Find.TickManager.TicksGame;
        }
    }

    // The avatar's player answers an interaction aimed at the avatar.
    public class Dialog_InteractionChoice : Window
    {
        public Pawn initiator;
        public Pawn recipient;
        public InteractionDef intDef;

        public Dialog_InteractionChoice(Pawn initiator, Pawn recipient, InteractionDef intDef)
        {
            this.initiator = initiator;
            this.recipient = recipient;
            this.intDef = intDef;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(0f, 0f, inRect.width, 24f), initiator.LabelShort + ": " + intDef.label + " to " + recipient.LabelShort);
            if (Widgets.ButtonText(new Rect(0f, 30f, 120f, 30f), "Accept")) Execute(InteractionChoice.Accept);
            else if (Widgets.ButtonText(new Rect(130f, 30f, 120f, 30f), "Decline")) Execute(InteractionChoice.Decline);
        }

        // The interaction runs with the chosen answer, without asking again.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute(InteractionChoice choice)
        {
            State.forcedInteraction = choice;
            State.skipDialog = true;
            try { initiator.interactions.TryInteractWith(recipient, intDef); }
            finally
            {
                State.skipDialog = false;
                State.forcedInteraction = InteractionChoice.None;
            }
            Close();
        }
    }

    // Which needs the avatar fulfils on its own, below which level, and whether it returns afterwards.
    public class Dialog_FulfillNeeds : Window
    {
        public Dialog_FulfillNeeds()
        {
            doCloseButton = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect inRect)
        {
            var list = new Listing_Standard();
            list.Begin(inRect);
            list.CheckboxLabeled("Return after fulfillment", ref State.returnAfterFulfillment);
            foreach (AutoNeed need in new[] { AutoNeed.Food, AutoNeed.Rest, AutoNeed.Joy })
            {
                bool on = !State.disabledAutoNeeds.Contains(need);
                bool was = on;
                list.CheckboxLabeled("Auto " + need, ref on);
                if (on != was) State.SetAutoNeedEnabled(need, on);
                list.Label(need + " threshold");
                float threshold = State.GetAutoNeedThreshold(need);
                float set = list.Slider(threshold, 0f, 1f);
                if (set != threshold) State.SetAutoNeedThreshold(need, set);
            }
            list.End();
        }
    }
}
