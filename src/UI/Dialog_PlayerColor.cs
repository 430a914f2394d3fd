/*
 * Builds the colour-choice window, moving a running y offset down through a title, a preview of
 * the current local colour, preset swatches, swatches for free colonists' favourite colours, a
 * favourite-colour checkbox and RGB sliders. Every swatch click and slider change goes through
 * Pick, which stores an opaque colour and turns off the favourite-colour option. Swatches draws a
 * wrapping grid and returns the y just below it, so each section starts where the previous one
 * ended. Settings are written to disk only when the window closes.
 */
using System.Collections.Generic;
using System.Linq;
using ProgressionMP.Compat;
using UnityEngine;
using Verse;

namespace ProgressionMP.UI;

/// <summary>The colour dialog: preset swatches, favourite-colour colonists and a custom RGB picker for your own cursor, selection highlight and pings.</summary>
public class Dialog_PlayerColor : Window
{
    public override Vector2 InitialSize => new(460f, 560f);

    public Dialog_PlayerColor()
    {
        doCloseButton = true;
        doCloseX = true;
        absorbInputAroundWindow = true;
        closeOnClickedOutside = true;
    }

    public override void PostClose()
    {
        base.PostClose();
        // Changes from Pick and the checkbox stay in memory until this write runs.
        PMPMod.Settings.Write();
    }

    private static void Pick(Color c)
    {
        // Alpha is forced to 1 so that the custom section below treats this colour as one that has
        // been set.
        PMPMod.Settings.playerColor = new Color(c.r, c.g, c.b, 1f);
        PMPMod.Settings.useFavoriteColor = false;   // picking a colour means "me, not my colonist"
    }

    public override void DoWindowContents(Rect inRect)
    {
        PMPSettings settings = PMPMod.Settings;
        float y = inRect.y;

        Text.Font = GameFont.Medium;
        Widgets.Label(new Rect(inRect.x, y, inRect.width, 34f), "Your multiplayer colour");
        Text.Font = GameFont.Small;
        y += 36f;
        Widgets.Label(new Rect(inRect.x, y, inRect.width, 44f),
            "Other players see your cursor, the glow around what you select and your pings in this colour.");
        y += 46f;

        Rect preview = new Rect(inRect.x, y, 48f, 48f);
        Widgets.DrawBoxSolid(preview, PlayerPresence.LocalColor);
        Widgets.DrawBox(preview, 2);
        // The pawn lookup only happens when Perspective Shift support is available; otherwise null
        // is passed. Without a favourite colour, the label falls back to the chosen colour even if
        // the checkbox is ticked.
        Widgets.Label(new Rect(preview.xMax + 10f, y + 12f, inRect.width - 60f, 28f),
            settings.useFavoriteColor && PlayerPresence.FavoriteColorOf(PerspectiveShiftCompat.Available
                ? PerspectiveShiftCompat.Instance.LocalPawn : null) != null
                ? "Now: your character's favourite colour"
                : "Now: your chosen colour");
        y += 56f;

        Widgets.Label(new Rect(inRect.x, y, inRect.width, 24f), "Presets");
        y += 24f;
        y = Swatches(inRect.x, y, inRect.width,
            new List<(Color c, string tip)>(PlayerPresence.Presets.Select(c => (c, (string)null))));

        var favourites = new List<(Color c, string tip)>();
        foreach (Map map in Find.Maps)
        foreach (Pawn pawn in map.mapPawns.FreeColonists)
        {
            Color? favourite = PlayerPresence.FavoriteColorOf(pawn);
            // Colonists without a favourite colour add no swatch.
            if (favourite.HasValue) favourites.Add((favourite.GetValueOrDefault(), pawn.LabelShort));
        }
        if (favourites.Count > 0)
        {
            y += 6f;
            Widgets.Label(new Rect(inRect.x, y, inRect.width, 24f), "Your colonists' favourite colours");
            y += 24f;
            // Only the first 24 favourites are shown, which keeps the grid small enough for the
            // window.
            y = Swatches(inRect.x, y, inRect.width, new List<(Color c, string tip)>(favourites.Take(24)));
        }

        y += 6f;
        Rect checkRect = new Rect(inRect.x, y, inRect.width, 28f);
        Widgets.CheckboxLabeled(checkRect, "Use my character's favourite colour", ref settings.useFavoriteColor);
        TooltipHandler.TipRegion(checkRect, "While you control a character (Perspective Shift), your colour follows that character's favourite colour. Otherwise the colour chosen here is used.");
        y += 34f;

        var listing = new Listing_Standard();
        listing.Begin(new Rect(inRect.x, y, inRect.width, inRect.yMax - y - 50f));
        // A stored colour with alpha at or below 0.5 is treated as unset, so the sliders start
        // from the colour currently shown.
        Color custom = settings.playerColor.a > 0.5f ? settings.playerColor : PlayerPresence.LocalColor;
        listing.Label($"Custom: red {Mathf.RoundToInt(custom.r * 255f)}, green {Mathf.RoundToInt(custom.g * 255f)}, blue {Mathf.RoundToInt(custom.b * 255f)}");
        float r = listing.Slider(custom.r, 0f, 1f);
        float g = listing.Slider(custom.g, 0f, 1f);
        float b = listing.Slider(custom.b, 0f, 1f);
        // Pick runs only when a slider actually moves, so drawing the window does not clear the
        // favourite-colour option.
        if (r != custom.r || g != custom.g || b != custom.b) Pick(new Color(r, g, b));
        listing.End();
    }

    private static float Swatches(float x, float y, float width, List<(Color c, string tip)> colors)
    {
        const float size = 26f;
        const float gap = 4f;
        // For example, a width of 420 gives (424 / 30) = 14 swatches per row. Max(1) keeps at
        // least one column on very narrow widths.
        int perRow = Mathf.Max(1, (int)((width + gap) / (size + gap)));
        for (int i = 0; i < colors.Count; i++)
        {
            var (c, tip) = colors[i];
            var rect = new Rect(x + (i % perRow) * (size + gap), y + ((i / perRow) * (size + gap)), size, size);
            Widgets.DrawBoxSolid(rect, c);
            // Opaque matches how Pick stores the colour, so a swatch with partial alpha can still
            // show as selected.
            bool selected = PlayerPresence.LocalColor.IndistinguishableFrom(Opaque(c));
            Widgets.DrawBox(rect, selected ? 3 : 1);
            if (tip != null) TooltipHandler.TipRegion(rect, tip);
            if (Mouse.IsOver(rect)) Widgets.DrawHighlight(rect);
            if (Widgets.ButtonInvisible(rect)) Pick(c);
        }
        // This rounds the row count up: 30 swatches at 14 per row need 3 rows, so the method
        // returns y + 90.
        int rows = (colors.Count + perRow - 1) / perRow;
        return y + (rows * (size + gap));
    }

    private static Color Opaque(Color c) => new(c.r, c.g, c.b, 1f);
}
