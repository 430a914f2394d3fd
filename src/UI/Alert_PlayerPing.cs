using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace ProgressionMP.UI;

/// <summary>
/// Shows up when someone has pinged a map location: lists the latest one (who and when — the colour is their player colour), and clicking the alert jumps the camera to where it points.
/// </summary>
public class Alert_PlayerPing : Alert
{
    public Alert_PlayerPing()
    {
        defaultLabel = "Ping";
        defaultPriority = AlertPriority.High;
    }

    public override AlertReport GetReport()
    {
        // No alert outside a session or while it is still loading; otherwise it stays active only
        // while there are ping targets to list.
        if (!Session.InSession || Session.Loading) return AlertReport.Inactive;
        List<GlobalTargetInfo> targets = PlayerPresence.AlertTargets();
        return targets.Count != 0 ? AlertReport.CulpritsAre(targets) : AlertReport.Inactive;
    }

    public override string GetLabel()
    {
        (string who, _, int count) = PlayerPresence.LatestPing();
        // With no latest ping, keep the plain default label.
        if (who == null) return "Ping";
        return count > 1 ? $"Pings ({count}): {who}" : $"Ping: {who}";
    }

    public override TaggedString GetExplanation()
    {
        (string who, _, int count) = PlayerPresence.LatestPing();
        string first = count > 1
            ? $"{count} players pinged locations; the latest is {who}'s."
            : $"{who} pinged a location.";
        return first + "\n\nHover this alert to see an arrow toward it. Click to jump there (click again for the next ping).";
    }

    public override Color BGColor
    {
        get
        {
            (string who, Color color, _) = PlayerPresence.LatestPing();
            if (who == null) return base.BGColor;
            // Gentle pulse in the pinger's colour so the alert catches the eye.
            float pulse = 0.5f + (0.5f * Mathf.Sin(Time.realtimeSinceStartup * 3f));
            // The pulse runs from 0 to 1 about every 2.1 seconds, so the alpha swings between 0.25
            // and 0.45 over the pinger's RGB.
            return new Color(color.r, color.g, color.b, 0.25f + (0.2f * pulse));
        }
    }
}
