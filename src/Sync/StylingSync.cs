/*
 * Keeps the styling station's preview local to the drawing player under lockstep. Init gathers
 * whichever look fields exist on the story and style trackers, wraps DoWindowContents with a
 * prefix and a finalizer, and registers look, outfit and apparel colour changes as synced calls.
 * Arrays from Capture are index-aligned with lookFields. The previews table holds, per dialog, the
 * look the dialog left at the end of its last draw.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace ProgressionMP.Sync;

public static class StylingSync
{
    // The station's dialog edits the pawn's look directly while the player picks options.
    // Under lockstep the preview is shown only while the dialog draws and the original look
    // is put back afterwards, so the pawn keeps its look until a change is committed.
    public static void Init()
    {
        // (story tracker?, field)
        foreach (string n in new[] { "hairDef", "hairColor", "bodyType", "headType", "skinColorOverride" })
        {
            // Fields that are not found are skipped, so each entry refers to a real field. The
            // bool records which tracker owns the field.
            var f = AccessTools.Field(typeof(Pawn_StoryTracker), n);
            if (f != null)
            {
                lookFields.Add((true, f));
            }
        }

        foreach (string n in new[] { "beardDef", "faceTattoo", "bodyTattoo" })
        {
            var f = AccessTools.Field(typeof(Pawn_StyleTracker), n);
            if (f != null)
            {
                lookFields.Add((false, f));
            }
        }

        var m = AccessTools.Method(typeof(Dialog_StylingStation), "DoWindowContents");
        // Without the method or any look field there is nothing to preserve, so no patch is
        // applied.
        if (m != null && lookFields.Count > 0)
        {
            // The prefix runs early and the finalizer late among other patches. The finalizer runs
            // even if drawing throws, so the real look is still restored.
            PMPMod.Harmony.Patch(m,
                prefix: new HarmonyMethod(typeof(StylingSync), nameof(DrawPrefix)) { priority = 900 },
                finalizer: new HarmonyMethod(typeof(StylingSync), nameof(DrawFinalizer)) { priority = -100 });
        }

        // Look, outfit and apparel color changes go through synced calls.
        SyncMethods.Register(typeof(Pawn_StyleTracker), nameof(Pawn_StyleTracker.SetupNextLookChangeData));
        SyncMethods.Register(typeof(Pawn_StyleTracker), nameof(Pawn_StyleTracker.Notify_StyleItemChanged));
        SyncMethods.Register(typeof(Pawn_MindState), nameof(Pawn_MindState.Notify_OutfitChanged));
        // The DesiredColor setter is registered only when it exists.
        if (AccessTools.PropertySetter(typeof(Apparel), nameof(Apparel.DesiredColor)) != null)
        {
            SyncMethods.RegisterSetter(typeof(Apparel), nameof(Apparel.DesiredColor));
        }
    }

    /// <summary>
    /// Keyed weakly by dialog, so a dialog that is collected drops its preview.
    /// </summary>
    private static readonly ConditionalWeakTable<Dialog_StylingStation, object[]> previews =
        new();
    private static readonly List<(bool story, FieldInfo field)> lookFields = new();

    private static object[] Capture(Pawn p)
    {
        var values = new object[lookFields.Count];
        for (int i = 0; i < lookFields.Count; i++)
        {
            // A missing tracker yields a null entry, and Apply skips that field.
            object owner = lookFields[i].story ? (object)p.story : p.style;
            values[i] = owner == null ? null : lookFields[i].field.GetValue(owner);
        }
        return values;
    }

    private static void Apply(Pawn p, object[] values)
    {
        for (int i = 0; i < lookFields.Count; i++)
        {
            object owner = lookFields[i].story ? (object)p.story : p.style;
            if (owner != null)
            {
                lookFields[i].field.SetValue(owner, values[i]);
            }
        }
    }

    /// <summary>
    /// Both arrays come from Capture, so they always have the same length.
    /// </summary>
    private static bool Same(object[] a, object[] b)
    {
        for (int i = 0; i < a.Length; i++)
        {
            if (!Equals(a[i], b[i]))
            {
                return false;
            }
        }
        return true;
    }

    // Setting the look fields directly skips the renderer's own dirty calls.
    private static void Redraw(Pawn p)
    {
        p.Drawer?.renderer?.SetAllGraphicsDirty();
        PortraitsCache.SetDirty(p);
    }

    private static void DrawPrefix(Dialog_StylingStation __instance, out object[] __state)
    {
        // A null state tells the finalizer to do nothing.
        __state = null;
        Pawn p = __instance.pawn;
        if (!Lockstep.Active || p?.story == null)
        {
            return;
        }

        __state = Capture(p);
        // For example, the real hair is A and the dialog left hair B last frame. The pawn draws
        // with B now, and the finalizer puts A back.
        if (previews.TryGetValue(__instance, out var seen) && !Same(seen, __state))
        {
            // Show the player's preview again while the dialog draws.
            Apply(p, seen);
            Redraw(p);
        }
    }

    private static Exception DrawFinalizer(Exception __exception, Dialog_StylingStation __instance, object[] __state)
    {
        if (__state == null)
        {
            return __exception;
        }

        Pawn p = __instance.pawn;
        try
        {
            var shown = Capture(p);
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first.
            previews.Remove(__instance);
            previews.Add(__instance, shown);
            // Writes fields and redraws only when this draw left a look different from the real
            // one.
            if (!Same(shown, __state))
            {
                Apply(p, __state);
                Redraw(p);
            }
        }
        catch (Exception e)
        {
            PMPLog.ErrorOnce("Styling station preview: " + e.Message, 22417);
        }

        // Passes on the original exception, if any, unchanged.
        return __exception;
    }
}
