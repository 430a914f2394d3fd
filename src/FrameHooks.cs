/*
 * Harmony patches hook the mod into three places in the game: the per-frame Root.Update, the map
 * interface's GUI pass before the main tabs, and the main menu GUI. Each frame, the startup defs
 * are noted once and the session is updated. The compat, map-view and presence updates run only
 * while in a session. The overlay and the menu button add the visible parts.
 */
using HarmonyLib;
using ProgressionMP.Compat;
using ProgressionMP.Sync;
using ProgressionMP.UI;
using RimWorld;
using UnityEngine;
using Verse;
using Widgets = Verse.Widgets;

namespace ProgressionMP
{
    /// <summary>Entry points into the session: the per-frame update, the
    /// in-game overlay and the main menu button.</summary>
    public static class FrameHooks
    {
        [HarmonyPatch(typeof(Root), nameof(Root.Update))]
        private static class Patch_RootUpdate
        {
            /// <summary>
            /// Runs this prefix ahead of other Harmony prefixes on Root.Update.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix()
            {
                // The startup defs are noted once loading has finished and
                // no long event is pending.
                if (!WorldTrace.HaveStartupDefs && PlayDataLoader.Loaded
                    && !LongEventHandler.AnyEventNowOrWaiting)
                {
                    WorldTrace.NoteStartupDefs();
                }
                // Session.Update runs every frame, even outside a session; the three frame updates
                // after the check run only in a session, in this order.
                Session.Update();
                if (!Session.InSession)
                {
                    return;
                }
                ModCompat.FrameUpdate();
                MapViews.FrameUpdate();
                PlayerPresence.FrameUpdate();
            }
        }

        [HarmonyPatch(typeof(MapInterface), nameof(MapInterface.MapInterfaceOnGUI_BeforeMainTabs))]
        private static class Patch_Overlay
        {
            private static void Postfix()
            {
                // The overlay needs both an active session and the showOverlay setting.
                if (!Session.InSession || !PMPMod.Settings.showOverlay)
                {
                    return;
                }
                UIOverlay.Draw();
            }
        }

        [HarmonyPatch(typeof(MainMenuDrawer), nameof(MainMenuDrawer.MainMenuOnGUI))]
        private static class Patch_MainMenu
        {
            private static void Postfix()
            {
                // The button is drawn only in the Entry state, so it does not appear while a game
                // is loaded.
                if (Current.ProgramState != ProgramState.Entry)
                {
                    return;
                }
                Rect r = new Rect(15f, 15f, 220f, 40f);
                // In a session the label shows Session.Status, and clicking stops the session with
                // "Cancelled" instead of opening the join dialog.
                if (Widgets.ButtonText(r, Session.InSession
                    ? "Multiplayer: " + Session.Status : "Join Multiplayer..."))
                {
                    if (!Session.InSession)
                    {
                        Find.WindowStack.Add(new Dialog_Join());
                    }
                    else
                    {
                        Session.Stop("Cancelled");
                    }
                }
            }
        }
    }
}
