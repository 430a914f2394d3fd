/*
 * Provides the multiplayer status shown outside the tab: a critical alert while the lockstep
 * worlds differ, and a translucent box in the lower left with role, player count, sync state and a
 * scoreboard of each player's ping and ticks behind. The lag helpers measure how far behind the
 * host a game runs and turn that lag, relative to the configured allowance, into a colour and a
 * word; the multiplayer tab reuses them. Desynced combines the locally recorded desync tick with
 * the host's per-player flags and feeds both the alert and the box.
 */
using System.Collections.Generic;
using System.Linq;
using ProgressionMP.Sync;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace ProgressionMP.UI;

/// The alert shown when the lockstep worlds no longer match. Click it to resync.
public class Alert_MultiplayerDesync : Alert_Critical
{
    public Alert_MultiplayerDesync()
    {
        defaultLabel = "Multiplayer desync";
        defaultPriority = AlertPriority.Critical;
    }

    /// <summary>
    /// The alert stays hidden while a world is loading or a resync is waiting for players, even if
    /// a desync is still recorded.
    /// </summary>
    private static bool Showing => Session.InSession && !Session.Loading
                                                      && !Session.WaitingForReady && UIOverlay.Desynced;

    public override AlertReport GetReport() => Showing ? AlertReport.Active : AlertReport.Inactive;

    public override string GetLabel()
    {
        if (Session.IsHost)
        {
            // Only the host has other players' desync flags; on a client, or with only one
            // desynced player, the plain label is used.
            int n = Session.Players.Count(p => p.desynced);
            if (n > 1) return $"Multiplayer desync ({n} players)";
        }
        return "Multiplayer desync";
    }

    public override TaggedString GetExplanation()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Session.DesyncInfo.NullOrEmpty()
                          ? "The games of the players no longer match."
                          : Session.DesyncInfo);
        if (Session.IsHost)
        {
            var outOfSync = Session.Players.Where(p => p.desynced).Select(p => p.name).ToList();
            if (outOfSync.Count > 0)
                sb.AppendLine("Out of sync: " + string.Join(", ", outOfSync) + ".");
        }
        sb.AppendLine();
        sb.AppendLine("The world now differs between computers, so what you see may not be what the"
                      + " others see.");
        sb.AppendLine();
        sb.AppendLine(Session.IsHost
                          ? "Click this alert to resync: everyone reloads your world and the game continues paused."
                          : "Click this alert to ask the host for a resync: everyone reloads the host's world and"
                            + " the game continues paused.");
        sb.AppendLine();
        sb.Append("A desync report was saved to " + Determinism.ReportFolder + ".");
        return sb.ToString();
    }

    /// <summary>
    /// Clicking the alert makes the same resync request as the tab's button.
    /// </summary>
    public override void OnClick() => Session.RequestResync();
}

/// Small on-screen status box drawn over every game view so you can always see whether you
/// are in perfect step with the other players.
public static class UIOverlay
{
    private const float Width = 240f;

    /// How far behind the host this game is running, in game ticks. -1 when the lockstep world isn't
    /// up yet or no player has reported for the current epoch.
    public static int LagTicks()
    {
        if (!Lockstep.Active || Session.WaitingForReady) return -1;

        int ticksGame = Find.TickManager.TicksGame;
        // A client measures against the tick the host is aiming for, clamped at 0 so running ahead
        // reads as no lag; a host target of 1200 at local tick 1150 gives 50.
        if (Session.IsClient)
            return Mathf.Max(0, Session.HostTargetTick - ticksGame);

        int worst = -1;
        foreach (var pl in Session.Players)
        {
            // On the host, players with no connection or whose last acknowledgement belongs to an
            // older epoch are skipped, and the largest gap among the rest is kept.
            if (pl.conn == null || pl.lastAckEpoch != Session.Epoch) continue;
            worst = Mathf.Max(worst, ticksGame - pl.lastAckTick);
        }
        return worst >= 0 ? Mathf.Max(0, worst) : -1;
    }

    /// Green -> yellow -> orange -> red as the lag approaches the host's allowance for being
    /// behind.
    public static Color LagColor(int lag)
    {
        // The allowance is floored at 30 ticks, so a zero or tiny maxLagTicks cannot divide by
        // zero. With a max of 120, lag 15 gives t 0.125 (halfway from green to yellow), lag 60
        // gives t 0.5 (about 71% from yellow to orange), and lag 120 or more is full red.
        float max = Mathf.Max(30f, Session.Config.maxLagTicks);
        float t = Mathf.Clamp01(lag / max);
        Color green = new Color(0.45f, 1f, 0.45f);
        Color yellow = new Color(1f, 0.92f, 0.3f);
        Color orange = new Color(1f, 0.6f, 0.2f);
        Color red = new Color(1f, 0.3f, 0.3f);
        if (t < 0.25f) return Color.Lerp(green, yellow, t / 0.25f);
        if (t < 0.6f) return Color.Lerp(yellow, orange, (t - 0.25f) / 0.35f);
        return Color.Lerp(orange, red, (t - 0.6f) / 0.4f);
    }

    public static string LagWord(int lag)
    {
        // Uses the same floored ratio and 0.25 and 0.6 breakpoints as LagColor, plus a band below
        // 5%: with a max of 120, 5 ticks (0.042) is keeping up, while 6 ticks (exactly 0.05) is
        // slight lag.
        float t = lag / Mathf.Max(30f, Session.Config.maxLagTicks);
        if (t < 0.05f) return "keeping up";
        if (t < 0.25f) return "slight lag";
        if (t < 0.6f) return "lagging";
        return "heavy lag";
    }

    private static readonly Color Dim = new Color(0.65f, 0.65f, 0.65f);
    public static readonly Color DesyncColor = new Color(1f, 0.25f, 0.25f);

    /// Whether the lockstep worlds have been observed to differ: a recorded desync tick, or on the
    /// host any player marked as desynced.
    public static bool Desynced
    {
        get
        {
            // A desync tick of zero or more means a desync was recorded on this machine; a
            // negative value means none.
            if (Session.DesyncTick >= 0) return true;
            return Session.IsHost && Session.Players.Any(p => p.desynced);
        }
    }

    public static Color PingColor(int ms)
    {
        // Ping bands in milliseconds: under 80 green, under 150 yellow, under 300 orange, red
        // otherwise.
        if (ms < 80) return new Color(0.45f, 1f, 0.45f);
        if (ms < 150) return new Color(1f, 0.92f, 0.3f);
        if (ms < 300) return new Color(1f, 0.6f, 0.2f);
        return new Color(1f, 0.3f, 0.3f);
    }

    public static void Draw()
    {
        // Nothing is drawn while screenshot mode is filtering the current event.
        if (Find.UIRoot is UIRoot_Play uiPlay && uiPlay.screenshotMode.FiltersCurrentEvent)
            return;

        var overlay = new List<(string, Color)>();
        string role = Session.IsHost ? "Host" : "Client";
        overlay.Add(($"MP {role} · {Session.Players.Count} player{(Session.Players.Count == 1 ? "" : "s")}", Color.white));

        // Sync state is reported only once the lockstep world runs and no resync is pending; until
        // then the box shows the loading line or the session status.
        bool running = Lockstep.Active && !Session.WaitingForReady;
        bool desynced = running && Desynced;

        if (Session.Loading)
            overlay.Add(("Loading world...", new Color(0.85f, 0.85f, 0.85f)));
        else if (!running)
        {
            if (!Session.Status.NullOrEmpty())
                overlay.Add((Session.Status, new Color(0.85f, 0.85f, 0.85f)));
        }
        else
        {
            overlay.Add((desynced ? "DESYNCED" : "in sync", desynced ? DesyncColor : new Color(0.45f, 1f, 0.45f)));
            if (Lockstep.HoldPaused)
                overlay.Add(("Paused until a player unpauses", new Color(0.85f, 0.85f, 0.85f)));
            if (desynced)
                overlay.Add(("Resync from the Multiplayer tab", DesyncColor));
        }

        var ordered = Session.Players.OrderBy(p => p.id).ToList();
        // Font, anchor and word wrap are global GUI settings; they are saved here and restored at
        // the end because this method and DrawScoreboard change them.
        var oldFont = Text.Font;
        var oldAnchor = Text.Anchor;
        bool oldWordWrap = Text.WordWrap;
        Text.Font = GameFont.Tiny;
        Text.Anchor = TextAnchor.UpperLeft;
        Text.WordWrap = true;
        float lineH = Text.LineHeight;

        // The box's bottom edge is kept above the bottom bar and the map controls.
        const float mapControlsHeight = 165f;
        const float gapAboveMapControls = 14f;

        // The height is measured before drawing so the box can be anchored by its bottom edge: 4
        // pixels of padding, each wrapped line's height, and for the scoreboard a 6-pixel gap plus
        // a header row and one row per player.
        float height = 4f;
        foreach (var (text, _) in overlay) height += Text.CalcHeight(text, Width - 8f);
        float scoreboardH = ordered.Count > 0 ? 6f + lineH * (ordered.Count + 1) : 0f;
        height += scoreboardH;
        // On a 1080-pixel screen the bottom limit is 1080 - 35 - 165 - 14 = 866, so a 200-pixel
        // box starts at 666; the top is floored at 80, so a box too tall for that room extends
        // below the limit.
        float bottom = Verse.UI.screenHeight - 35f - mapControlsHeight - gapAboveMapControls;
        float boxY = Mathf.Max(80f, bottom - height);
        Rect box = new Rect(0f, boxY, Width, height);
        Widgets.DrawBoxSolid(box, new Color(0f, 0f, 0f, 0.35f));
        float y = boxY + 2f;
        foreach (var (text, color) in overlay)
        {
            float h = Text.CalcHeight(text, Width - 8f);
            GUI.color = color;
            Widgets.Label(new Rect(5f, y, Width - 8f, h), text);
            y += h;
        }
        if (ordered.Count > 0)
            DrawScoreboard(ordered, y + 4f, lineH);
        GUI.color = Color.white;
        // The tooltip region is registered only while the mouse is over the box.
        if (Mouse.IsOver(box))
            TooltipHandler.TipRegion(box,
                "Progression Multiplayer v0.0.1.\n\n'in sync' / 'DESYNCED' is the result of the"
                + $" last state check (every {Session.Config.checksumInterval} ticks).\n\n"
                + "Ping: round trip between that player and the host, in milliseconds.\n"
                + "Behind: how many game ticks that player's game is behind the host's. The host waits for anyone"
                + $" {Session.Config.maxLagTicks} ticks behind. "
                + "Both are measured by the host and refreshed every second.\n\n"
                + "Open the Multiplayer tab (bottom bar) to choose a character or resync.");
        Text.Font = oldFont;
        Text.Anchor = oldAnchor;
        Text.WordWrap = oldWordWrap;
    }

    /// Widths of the scoreboard's "Ping" and "Behind" columns; the player name takes the rest.
    private const float PingColW = 50f;
    private const float BehindColW = 58f;

    /// Connection ping and sync state per player.
    private static void DrawScoreboard(List<PlayerInfo> players, float y, float lineH)
    {
        // Columns are laid out from the right: Behind takes the last 58 pixels, Ping the 50 before
        // it, and the name the remaining 230 - 108 = 122 pixels.
        const float left = 5f, right = Width - 5f;
        float pingW = PingColW, behindW = BehindColW;
        float nameW = right - left - pingW - behindW;
        // These rects fix only x and width; each use copies one and sets its y to the current row.
        Rect behindRect = new Rect(right - behindW, 0f, behindW, lineH);
        Rect pingRect = new Rect(behindRect.x - pingW, 0f, pingW, lineH);

        Widgets.DrawLineHorizontal(left, y - 2f, right - left, new Color(1f, 1f, 1f, 0.2f));
        // Word wrap is off so long names or values stay on a single row; Draw restores the
        // caller's setting afterwards.
        Text.WordWrap = false;
        GUI.color = Dim;
        Text.Anchor = TextAnchor.UpperLeft;
        Widgets.Label(new Rect(left, y, nameW, lineH), "Player");
        Text.Anchor = TextAnchor.UpperRight;
        Rect headerCell = pingRect; headerCell.y = y;
        Widgets.Label(headerCell, "Ping");
        headerCell = behindRect; headerCell.y = y;
        Widgets.Label(headerCell, "Behind");
        y += lineH;
        foreach (var pl in players)
        {
            // Id 0 is treated as the host: its ping cell reads "host", its lag cell "-", and it
            // never shows DESYNC here.
            bool isHost = pl.id == 0;
            bool isSelf = pl.id == Session.LocalPlayerId;
            Text.Anchor = TextAnchor.UpperLeft;

            // Player colour: swatch dot + tinted name.
            Color plColor = PlayerPresence.ColorOf(pl.id);
            Widgets.DrawBoxSolid(new Rect(left, y + lineH / 2f - 4f, 8f, 8f), plColor);
            GUI.color = plColor;
            float swatchW = 11f;
            // The label leaves 11 pixels for the swatch, and the text is truncated 2 pixels
            // narrower than that.
            Widgets.Label(new Rect(left + swatchW, y,
                nameW - swatchW,
                lineH), (pl.name + (isSelf ? " (you)" : "")).Truncate(nameW - 13f));

            Text.Anchor = TextAnchor.UpperRight;
            if (isHost)
            {
                GUI.color = Dim;
                Rect pingCell = pingRect; pingCell.y = y;
                Widgets.Label(pingCell, "host");
            }
            else if (pl.pingMs < 0)
            {
                GUI.color = Dim;
                Rect pingCell = pingRect; pingCell.y = y;
                Widgets.Label(pingCell, "...");
            }
            else
            {
                GUI.color = PingColor(pl.pingMs);
                Rect pingCell = pingRect; pingCell.y = y;
                Widgets.Label(pingCell, pl.pingMs + " ms");
            }

            string state;
            Color stateColor;
            // A desync flag outranks the lag figure; after that a negative ticksBehind shows as
            // loading, and otherwise the count is coloured by LagColor, with "tick" used only for
            // exactly one.
            if (pl.desynced && !isHost)
            {
                state = "DESYNC";
                stateColor = DesyncColor;
            }
            else if (isHost)
            {
                state = "-";
                stateColor = Dim;
            }
            else if (pl.ticksBehind < 0)
            {
                state = "loading";
                stateColor = Dim;
            }
            else
            {
                state = pl.ticksBehind + (pl.ticksBehind == 1 ? " tick" : " ticks");
                stateColor = LagColor(pl.ticksBehind);
            }
            GUI.color = stateColor;
            Rect stateCell = behindRect; stateCell.y = y;
            Widgets.Label(stateCell, state);

            y += lineH;
        }

        // Only the anchor is reset here; Draw then restores its saved font, anchor and word wrap.
        Text.Anchor = TextAnchor.UpperLeft;
    }
}
