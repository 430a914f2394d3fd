/*
 * Lists every colonist the perspective-shift compatibility layer offers, with who controls each
 * one, and lets the local player take a free colonist, jump the camera to their own, or release
 * control back to the director view. Each frame re-reads the candidates and controller names, so
 * the rows follow ownership changes; the window keeps no state between frames beyond its scroll
 * position. Taking a colonist requests control, switches the current map if needed, centres the
 * camera on the pawn, then closes the window.
 */
using System.Linq;
using ProgressionMP.Compat;
using RimWorld;
using UnityEngine;
using Verse;

namespace ProgressionMP.UI;

/// Every colonist you can take control of, with who currently controls each one.
public class Dialog_ChooseCharacter : Window
{
    /// <summary>
    /// Scroll offset of the colonist list, kept between frames so the list does not snap back to
    /// the top on each repaint.
    /// </summary>
    private Vector2 scroll;

    public override Vector2 InitialSize => new Vector2(460f, 560f);

    public static void Open()
    {
        // Any existing instance is removed first, so calling Open again rebuilds the window
        // instead of stacking a second copy.
        Find.WindowStack.TryRemove(typeof(Dialog_ChooseCharacter), false);
        Find.WindowStack.Add(new Dialog_ChooseCharacter());
    }

    public Dialog_ChooseCharacter()
    {
        // The window is draggable and neither pauses the game, blocks input around it nor freezes
        // the camera, so play continues while it is open; clicking outside does not close it.
        doCloseX = true;
        closeOnClickedOutside = false;
        absorbInputAroundWindow = false;
        forcePause = false;
        preventCameraMotion = false;
        draggable = true;
    }

    public override void DoWindowContents(Rect inRect)
    {
        var compat = PerspectiveShiftCompat.Instance;

        Text.Font = GameFont.Medium;
        Widgets.Label(new Rect(inRect.x, inRect.y, inRect.width, 34f), "Choose your character");
        Text.Font = GameFont.Small;
        // The locally controlled pawn is read once per frame; it drives both the status line and
        // whether the release button appears at the bottom.
        Pawn controlled = compat?.LocalPawn;
        string current = controlled != null
                       ? $"You control {controlled.LabelShort}."
                       : "You are in the normal (director) view.";
        GUI.color = new Color(0.8f, 0.8f, 0.8f);
        Widgets.Label(new Rect(inRect.x, inRect.y + 34f, inRect.width, 24f), current);
        GUI.color = Color.white;

        var pawns = PerspectiveShiftCompat.Candidates().ToList();
        const float rowH = 52f;
        // The list starts below the 34-pixel title and 24-pixel status line (64 pixels with
        // spacing) and leaves 44 pixels for the bottom buttons.
        Rect outRect = new Rect(inRect.x, inRect.y + 64f, inRect.width, inRect.height - 64f - 44f);
        // The content is 16 pixels narrower than the viewport to leave room for the scrollbar and
        // never shorter than it; with 12 candidates at 52 pixels each it is 624 pixels tall and
        // scrolls.
        Rect view = new Rect(0f, 0f, outRect.width - 16f, Mathf.Max(outRect.height, pawns.Count * rowH));
        Widgets.BeginScrollView(outRect, ref scroll, view);

        if (pawns.Count == 0)
            Widgets.Label(new Rect(0f, 0f, view.width, 60f),
                          "No colonists can be controlled right now (they must be your own, alive, spawned"
                          + " on a map and not downed).");

        for (int i = 0; i < pawns.Count; i++)
        {
            Pawn pawn = pawns[i];
            // Each row is 4 pixels shorter than its 52-pixel stride, which leaves a gap between
            // rows; even rows get a light highlight for striping.
            Rect row = new Rect(0f, i * rowH, view.width, rowH - 4f);
            if (i % 2 == 0) Widgets.DrawLightHighlight(row);

            Widgets.ThingIcon(new Rect(row.x + 4f, row.y + 2f, 44f, 44f), pawn);
            // A null name means nobody controls the pawn; the name is compared with the local
            // player name to tell the local player's own pawn apart from other players' pawns.
            string owner = compat?.ControllerName(pawn);
            // The name column starts after the icon and stops 120 pixels short of the row end,
            // where the button sits.
            Widgets.Label(new Rect(row.x + rowH + 4f, row.y + 4f, row.width - rowH - 120f, 24f),
                          pawn.LabelShortCap + (pawn.story != null && !pawn.story.TitleShortCap.NullOrEmpty()
                                                  ? ", " + pawn.story.TitleShortCap : ""));
            GUI.color = owner == null ? new Color(0.6f, 0.9f, 0.6f) : new Color(1f, 0.75f, 0.4f);
            Text.Font = GameFont.Tiny;
            Widgets.Label(new Rect(row.x + rowH + 4f, row.y + 26f, row.width - rowH - 120f, 20f),
                          owner == null ? "Free  ·  " + pawn.Map?.Parent?.LabelCap
                          : owner == Session.LocalName ? "Controlled by you"
                          : "Controlled by " + owner);
            Text.Font = GameFont.Small;
            GUI.color = Color.white;

            Rect button = new Rect(row.xMax - 110f, row.y + (row.height - 30f) / 2f, 104f, 30f);
            if (owner == null)
            {
                if (Widgets.ButtonText(button, "Take control"))
                {
                    compat.RequestTake(pawn);
                    // The map is switched before the camera jump because the jump targets a
                    // location on the current map.
                    if (pawn.Map != null && pawn.Map != Find.CurrentMap)
                        Current.Game.CurrentMap = pawn.Map;
                    Find.CameraDriver.JumpToCurrentMapLoc(pawn.DrawPos);
                    Close(true);
                }
            }
            else if (owner == Session.LocalName)
            {
                if (Widgets.ButtonText(button, "Jump to"))
                    CameraJumper.TryJump(pawn);
            }
            else
                Widgets.ButtonText(button, "Taken", true, true, false);
        }
        Widgets.EndScrollView();

        Rect bottom = new Rect(inRect.x, inRect.yMax - 36f, inRect.width, 36f);
        // The release button is drawn only while a pawn is controlled; the && skips drawing it
        // entirely otherwise.
        if (controlled != null && Widgets.ButtonText(new Rect(bottom.x, bottom.y, 200f, 34f), "Return to director view"))
        {
            compat.RequestRelease();
            Close();
        }
        if (Widgets.ButtonText(new Rect(bottom.xMax - 120f, bottom.y, 120f, 34f), "Close"))
            Close();
    }
}
