using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

// Each job test runs one or two game processes; run one test at a time so their frames keep pace.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ProgressionMP.Tests
{
    /// <summary>
    /// One player's game: the example host in its own process, driven through standard input
    /// and read through standard output.
    /// </summary>
    public sealed class GameProcess : IDisposable
    {
        public static readonly string Root = FindRoot();
        readonly Process process;
        readonly List<string> lines = new List<string>();
        public readonly string DataDir;

        public GameProcess(params string[] mods)
        {
            DataDir = Path.Combine(Path.GetTempPath(), "pmp-test-" + Guid.NewGuid().ToString("N"));
            string exe = Path.Combine(Root, "example", "bin", Configuration, "net10.0", "Example.dll");
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (string a in new[] { exe, "--data", DataDir }.Concat(mods.SelectMany(m => new[] { "--mod", Path.Combine(Root, m) })))
                info.ArgumentList.Add(a);
            process = Process.Start(info);
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add("stderr: " + e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        static string Configuration => AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";

        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        public int Mark => Lines.Length;

        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits for an output line containing text after the mark; returns that line.
        /// </summary>
        public string WaitFor(string text, int mark = 0, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                string hit = Lines.Skip(mark).FirstOrDefault(l => l.Contains(text));
                if (hit != null) return hit;
                if (process.HasExited) break;
                Thread.Sleep(50);
            }
            throw new TimeoutException($"no \"{text}\" in output:\n" + string.Join("\n", Lines.Skip(mark)));
        }

        /// <summary>
        /// Runs a script line and the frames after it; returns the output it printed.
        /// </summary>
        public string[] Run(string line)
        {
            int mark = Mark;
            string token = "done-" + Guid.NewGuid().ToString("N");
            Send(line);
            Send($"\"{token}\"");
            WaitFor(token, mark);
            return Lines.Skip(mark).TakeWhile(l => !l.Contains(token)).ToArray();
        }

        /// <summary>
        /// Sends the same line to every game at once, so their frames run side by side, and
        /// waits for each to print its "waited:" or "timeout:" answer.
        /// </summary>
        public static void WaitAll(string text, int seconds, params GameProcess[] games)
        {
            int[] marks = games.Select(g => g.Mark).ToArray();
            foreach (var g in games) g.Send($"wait(\"{text}\", {seconds})");
            for (int i = 0; i < games.Length; i++)
            {
                string answer = games[i].WaitFor(": " + text, marks[i], seconds + 30);
                if (answer.StartsWith("timeout")) throw new TimeoutException(answer + "\n" + string.Join("\n", games[i].Lines.Skip(marks[i])));
            }
        }

        /// <summary>
        /// The host starts a colony and hosts it on the port from the Multiplayer tab; the
        /// client joins from the main menu's dialog. Returns once both have loaded the world.
        /// </summary>
        public static (GameProcess host, GameProcess client) StartSession(int port, string clientName = "Bob", string[] hostMods = null, string[] clientMods = null)
        {
            var host = new GameProcess(hostMods ?? new string[0]);
            var client = new GameProcess(clientMods ?? new string[0]);
            host.Run("newColony()");
            HostAndJoin(host, client, port, clientName);
            return (host, client);
        }

        /// <summary>The host hosts its loaded colony on the port and the client joins it from the main menu.</summary>
        public static void HostAndJoin(GameProcess host, GameProcess client, int port, string clientName = "Bob")
        {
            host.Run("click(\"Multiplayer\")");
            host.Run($"type(\"Port\", \"{port}\")");
            host.Run("click(\"Host this colony\")");
            WaitAll("Everyone is in sync", 30, host);
            client.Run("click(\"Join Multiplayer...\")");
            client.Run($"type(\"Your name\", \"{clientName}\")");
            client.Run($"type(\"Port\", \"{port}\")");
            client.Run("click(\"Connect\")");
            WaitAll("World loaded for epoch 2", 60, host, client);
        }

        /// <summary>An expression naming the open windows, main tabs left out, in stack order.</summary>
        public const string OpenWindows = @"string.Join("","", Find.WindowStack.Windows.Where(w => !(w is MainTabWindow)).Select(w => w.GetType().Name))";

        /// <summary>Runs a line in every game at once, so their frames run side by side.</summary>
        public static void Both(string line, params GameProcess[] games)
        {
            var tokens = games.Select(g => (g, mark: g.Mark, token: "done-" + Guid.NewGuid().ToString("N"))).ToList();
            foreach (var (g, _, token) in tokens) { g.Send(line); g.Send($"\"{token}\""); }
            foreach (var (g, mark, token) in tokens) g.WaitFor(token, mark, 120);
        }

        /// <summary>Runs frames in both games until the expression is true in the first; false if it never is.</summary>
        public static bool Until(string expr, GameProcess game, GameProcess other)
        {
            for (int i = 0; i < 60; i++)
            {
                if (game.Run(expr).Last() == "True") return true;
                Both("frames(5)", game, other);
            }
            return false;
        }

        /// <summary>Lets the host order and run the client's commands, then the client run them.</summary>
        public static void Settle(GameProcess host, GameProcess client)
        {
            host.Run("frames(5)");
            client.Run("frames(5)");
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "ProgressionMP.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            try { Send("quit()"); if (!process.WaitForExit(5000)) process.Kill(true); } catch { }
            try { Directory.Delete(DataDir, true); } catch { }
        }
    }
}
