using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Verse;

namespace ProgressionMP.Sync;

/// <summary>
/// Keeps the most recent Log.Error / Log.Warning messages for desync reports.
/// <para>
/// Only the first line of each message is kept, cut at 400 characters, together with
/// the tick and the context it was logged in, so the lines just before a failure are
/// in the report itself.
/// </para>
/// </summary>
public static class LogWatch
{
    const int MaxLines = 300;
    static readonly List<string> lines = new();
    static int errors, warnings;
    /// <summary>
    /// Per thread, so a message logged on another thread is not blocked by an addition in progress.
    /// </summary>
    [ThreadStatic] static bool inside;

    public static void Reset()
    {
        lines.Clear();
        errors = warnings = 0;
    }

    public static void Init()
    {
        int wired = 0;
        // Only the overloads that take one string are patched.
        var e = AccessTools.Method(typeof(Log), nameof(Log.Error), new[] { typeof(string) });
        if (e != null)
        {
            PMPMod.Harmony.Patch(e, postfix: new HarmonyMethod(typeof(LogWatch), nameof(Post_Error)));
            wired++;
        }
        var w = AccessTools.Method(typeof(Log), nameof(Log.Warning), new[] { typeof(string) });
        if (w != null)
        {
            PMPMod.Harmony.Patch(w, postfix: new HarmonyMethod(typeof(LogWatch), nameof(Post_Warning)));
            wired++;
        }
        PMPLog.Message($"Errors and warnings are copied into desync reports ({wired} hooks).");
    }

    static void Post_Error(string text)
    {
        // The counters grow even when Add keeps no line: outside lockstep, off the main thread, or
        // re-entered.
        System.Threading.Interlocked.Increment(ref errors);
        Add("ERROR", text);
    }

    static void Post_Warning(string text)
    {
        System.Threading.Interlocked.Increment(ref warnings);
        Add("warning", text);
    }

    // Main thread only, and never re-entered: anything logged while a line is being added
    // is not copied again.
    static void Add(string kind, string text)
    {
        // A message logged from inside Add would come back here and recurse; the flag drops it.
        if (inside || !Lockstep.Active || !UnityData.IsInMainThread) return;
        inside = true;
        try
        {
            var s = text ?? "";
            int cut = s.IndexOf('\n');
            if (cut >= 0) s = s.Substring(0, cut);
            // A long line keeps 400 characters plus "...".
            if (s.Length > 400) s = s.Substring(0, 400) + "...";
            int t = Find.TickManager?.TicksGame ?? -1;
            var ctx = JobAudit.ContextLabel();
            lines.Add($"tick {t} [{ctx}] {kind}: {s}");
            // The list may grow to 350 before it is cut back to the newest 300.
            if (lines.Count > MaxLines + 50)
                lines.RemoveRange(0, lines.Count - MaxLines);
        }
        catch { }
        finally { inside = false; }
    }

    public static void Append(StringBuilder sb)
    {
        if (lines.Count == 0) { sb.AppendLine("(none)"); return; }
        sb.AppendLine($"{errors} error(s) and {warnings} warning(s) since the session started; " +
            $"the last {lines.Count} (oldest first):");
        foreach (var l in lines) sb.AppendLine(l);
    }
}
