using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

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
