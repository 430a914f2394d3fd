/*
 * Draws the multiplayer main tab: a left panel for hosting, joining and managing a running
 * session, and a right panel for chat. With no session the left panel is a setup form; during a
 * session it lists the players, offers colour and character choice, shows sync and lag status, and
 * has resync and stop buttons. The address and port fields are seeded from the mod settings each
 * time the tab opens and written back only when a host or join click goes through. The chat panel
 * shows the session's chat log and sends the typed line on the Send button or the Enter key.
 */
using System;
using System.Linq;
using ProgressionMP.Compat;
using ProgressionMP.Sync;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace ProgressionMP.UI;

public class MainTabWindow_Multiplayer : MainTabWindow
{
    public override Vector2 RequestedTabSize => new Vector2(720f, 600f);

    /// <summary>
    /// Text-field buffers for the join address and port; they persist between frames and reach the
    /// settings only when a host or join click parses the port.
    /// </summary>
    private string address;
    private string portText;
    /// <summary>
    /// The chat line being typed; it is cleared after each send.
    /// </summary>
    private string chatInput = "";
    /// <summary>
    /// Scroll offset of the chat log; sending sets it past the end so the log shows its newest
    /// line.
    /// </summary>
    private Vector2 chatScroll;

    public override void PreOpen()
    {
        base.PreOpen();
        // Settings are re-read on every open, so text typed earlier and never used to host or join
        // is discarded.
        address = PMPMod.Settings.lastAddress;
        portText = PMPMod.Settings.port.ToString();
    }

    public override void DoWindowContents(Rect inRect)
    {
        // The session panel has a fixed 300-pixel width; the chat panel takes whatever remains
        // after a 12-pixel gap.
        Rect left = new Rect(inRect.x, inRect.y, 300f, inRect.height);
        Rect right = new Rect(left.xMax + 12f, inRect.y, inRect.width - left.width - 12f, inRect.height);
        DoSessionPanel(left);
        DoChatPanel(right);
    }

    private void DoSessionPanel(Rect rect)
    {
        var list = new Listing_Standard();
        list.Begin(rect);

        Text.Font = GameFont.Medium;
        list.Label("Progression Multiplayer v0.0.1");
        Text.Font = GameFont.Small;
        list.Label("Name: " + Session.LocalName);
        list.GapLine();

        if (!Session.InSession)
        {
            list.Label("Port");
            portText = list.TextEntry(portText);
            // Hosting starts only when the port text parses as an integer, so a non-numeric entry
            // makes the click do nothing; the port is saved before starting so it is shown again
            // next time.
            if (list.ButtonText("Host this colony") && int.TryParse(portText, out int hostPort))
            {
                PMPMod.Settings.port = hostPort;
                PMPMod.Settings.Write();
                Session.StartHost(hostPort);
            }

            list.Gap();
            list.Label("Join address");
            address = list.TextEntry(address);
            // Joining reads its port from the same Port field used for hosting; the address is
            // saved as typed but trimmed when passed to Join.
            if (list.ButtonText("Join (replaces this game)") && int.TryParse(portText, out int joinPort))
            {
                PMPMod.Settings.lastAddress = address;
                PMPMod.Settings.Write();
                Session.Join(address.Trim(), joinPort);
            }

            list.Gap();
            list.Label("Players connect directly to the host's IP. The host must"
                       + " forward the TCP port, or everyone joins the same VPN"
                       + " (Tailscale, ZeroTier, Hamachi).");
        }
        else
        {
            list.Label((Session.IsHost ? "Hosting" : "Connected")
                       + (string.IsNullOrEmpty(Session.Status) ? "" : " - " + Session.Status));
            list.Gap(6f);

            // Players are listed by id so the order stays stable between frames, and each line is
            // tinted with that player's colour.
            foreach (var pl in Session.Players.OrderBy(p => p.id))
            {
                GUI.color = PlayerPresence.ColorOf(pl.id);
                string you = pl.id == Session.LocalPlayerId ? " (you)" : "";
                // Desync flags are added only on the host, and only for players with a connection.
                if (Session.IsHost && pl.conn != null && pl.desynced) you += "  DESYNC";
                // No controlled pawn is looked up when the perspective-shift layer is unavailable.
                Pawn controlled = PerspectiveShiftCompat.Available ? PerspectiveShiftCompat.Instance.PawnOfPlayer(pl.id) : null;
                if (controlled != null) you += "  as " + controlled.LabelShort;
                list.Label($"#{pl.id} {pl.name}{you}");
            }
            GUI.color = Color.white;
            if (list.ButtonText("Your colour..."))
                Find.WindowStack.Add(new Dialog_PlayerColor());
            list.Label("Middle-click the map (without dragging) to ping a spot for everyone.");
            list.Gap(6f);

            DoSyncSection(list);
            list.Gap();

            // Take control of one of the colonists.
            if (PerspectiveShiftCompat.Available && Lockstep.Active && list.ButtonText("Choose character..."))
                Dialog_ChooseCharacter.Open();

            // Resyncing is barred while a world is loading or a resync is already in progress.
            bool resyncEnabled = !Session.Loading && !Session.WaitingForReady;
            // The button is drawn either way; because the click is tested before resyncEnabled, a
            // click while loading or waiting for players is simply dropped.
            if (list.ButtonText(Session.IsHost ? "Resync everyone" : "Request resync from host")
                && resyncEnabled)
                Session.RequestResync();
            if (list.ButtonText(Session.IsHost ? "Stop hosting" : "Disconnect"))
                Session.Stop(Session.IsHost ? "Host stopped the session" : "Disconnected");
        }

        list.GapLine();
        // The folder is created first so it can be opened before any report exists, and its
        // backslashes become forward slashes to form a file URL; any failure is shown as a
        // rejection message instead of propagating.
        if (list.ButtonText("Open desync reports folder",
                "Desync reports and game data comparisons are saved here ("
                + Determinism.ReportFolder + "). The host's folder also holds every client's report."
                + " Upload these to help fix desyncs."))
        {
            try
            {
                System.IO.Directory.CreateDirectory(Determinism.ReportFolder);
                Application.OpenURL("file:///" + Determinism.ReportFolder.Replace('\\', '/'));
            }
            catch (Exception e)
            {
                Messages.Message("Could not open the folder: " + e.Message,
                                 MessageTypeDefOf.RejectInput, false);
            }
        }
        list.Label("Compatibility layers:");
        if (ModCompat.Active.Count == 0) list.Label("  (none needed for this mod list)");
        foreach (var module in ModCompat.Active)
            list.Label("  " + (module.StatusLine ?? module.Name));
        list.End();
    }

    /// <summary>
    /// Shows the sync verdict and lag figures; the host lists lag for each connected player from
    /// their last acknowledged tick, while a client shows only its own lag behind the host.
    /// </summary>
    private static void DoSyncSection(Listing_Standard list)
    {
        // Nothing to judge until the lockstep world is up and no resync is pending.
        if (!Lockstep.Active || Session.WaitingForReady) return;

        bool inSync = !UIOverlay.Desynced;
        GUI.color = inSync ? new Color(0.45f, 1f, 0.45f) : UIOverlay.DesyncColor;
        list.Label(inSync ? "In sync" : "DESYNCED",
                   tooltip: $"Result of the last state check (every {Session.Config.checksumInterval} ticks).");
        if (!inSync && !string.IsNullOrEmpty(Session.DesyncInfo))
            list.Label(Session.DesyncInfo + " Press Resync.");

        int ticksGame = Find.TickManager.TicksGame;
        string lagTip = "How many ticks the game is behind the host. Green is in step; it turns yellow,"
                        + " orange and finally red as the lag nears " + Session.Config.maxLagTicks
                        + " ticks, where the host waits for the slow player. A desynced game can still keep"
                        + " up, so this says nothing about sync.";
        if (Session.IsHost)
        {
            foreach (var pl in Session.Players.OrderBy(p => p.id))
            {
                if (pl.conn == null) continue;
                // An acknowledgement from an older epoch carries no usable tick, so that player
                // shows as waiting in gray; at tick 5000 with a current-epoch ack at 4970, the
                // player is 30 ticks behind.
                bool sends = pl.lastAckEpoch == Session.Epoch;
                int behind = sends ? Mathf.Max(0, ticksGame - pl.lastAckTick) : -1;
                // While desynced, lag figures are dimmed to gray instead of using the lag colours.
                GUI.color = !sends ? Color.gray
                        : !inSync ? new Color(0.6f, 0.6f, 0.6f)
                        : UIOverlay.LagColor(behind);
                list.Label(sends
                    ? $"  {pl.name}: {behind} ticks behind ({UIOverlay.LagWord(behind)})"
                    : "  " + pl.name + ": waiting", tooltip: lagTip);
            }
            // LagTicks returns -1 when no connected player has reported for the current epoch, and
            // the slowest-client line is then hidden.
            int slow = UIOverlay.LagTicks();
            if (slow >= 0)
            {
                GUI.color = !inSync ? new Color(0.6f, 0.6f, 0.6f) : UIOverlay.LagColor(slow);
                list.Label($"Slowest client: {slow} ticks behind ({UIOverlay.LagWord(slow)})",
                           tooltip: lagTip);
            }
        }
        else
        {
            int behind = UIOverlay.LagTicks();
            if (behind >= 0)
            {
                GUI.color = !inSync ? new Color(0.6f, 0.6f, 0.6f) : UIOverlay.LagColor(behind);
                list.Label($"Behind host: {behind} ticks ({UIOverlay.LagWord(behind)})", tooltip: lagTip);
            }
        }
        GUI.color = Color.white;
    }

    private void DoChatPanel(Rect rect)
    {
        Widgets.DrawMenuSection(rect);
        Rect inner = rect.ContractedBy(8f);
        Rect log = new Rect(inner.x, inner.y, inner.width, inner.height - 34f);
        var lines = Session.ChatLog;
        float lineH = Text.LineHeight;
        // The content grows with the number of lines but never drops below the viewport height, so
        // a short log does not scroll.
        Rect content = new Rect(0f, 0f, log.width - 16f, Mathf.Max(lines.Count * lineH, log.height));
        Widgets.BeginScrollView(log, ref chatScroll, content);
        for (int i = 0; i < lines.Count; i++)
            Widgets.Label(new Rect(0f, i * lineH, content.width, lineH), lines[i]);
        Widgets.EndScrollView();

        Rect field = new Rect(inner.x, log.yMax + 6f, inner.width - 70f, 28f);
        // Naming the field lets the Enter check below confirm the chat field has focus, so Enter
        // pressed elsewhere does not send.
        GUI.SetNextControlName("PMPChat");
        chatInput = Widgets.TextField(field, chatInput);
        bool enter = Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)
                     && GUI.GetNameOfFocusedControl() == "PMPChat";
        if (Widgets.ButtonText(new Rect(field.xMax + 6f, field.y, 64f, 28f), "Send") || enter)
        {
            Session.SendChat(chatInput);
            chatInput = "";
            // Set past the end so the log scrolls to its newest line.
            chatScroll.y = float.MaxValue;
            // Consuming the Enter event keeps it from reaching other handlers in the same frame.
            if (enter) Event.current.Use();
        }
    }
}
