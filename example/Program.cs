/*
 * Runs the mod headlessly and drives it from standard input. Main reads the data and mod folders,
 * tees standard output and loads the mods. It runs frames until the loading long events are done,
 * then evaluates each input line as a C# script with a Host as its globals. Host's methods advance
 * the game through Frame, which paces frames at 60 per second and updates and draws the Root.
 * TeeWriter records every output line so wait can search what was written after a given point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Verse;

namespace ProgressionMP.Example
{
    // The host example: it plays the game's part for the mod. It starts, loads the running mods
    // as the game does (core, this mod, then each --mod folder), runs frames and takes the
    // player's input: each line of standard input is C# run with the globals of Host.
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = null;
            var mods = new List<string>();
            // Arguments are read in pairs, and an unknown flag is skipped along with its value. A
            // last argument without a value is ignored, so "--mod a --data d" gives data "d" and
            // one mod, the full path of "a".
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--mod") mods.Add(Path.GetFullPath(args[i + 1]));
            }
            if (data == null)
            {
                Console.Error.WriteLine("usage: Example --data DIR [--mod DIR]...");
                return 2;
            }

            // Frame flushes Host.Output, so it must be set before the first frame runs.
            Console.SetOut(Host.Output = new TeeWriter(Console.Out));
            string root = RepositoryRoot();
            Directory.CreateDirectory(data);
            GenFilePaths.SaveDataFolderPath = Path.GetFullPath(data);
            // Mods load in this order: the stub Core, the repository root (this mod), then each
            // --mod folder in the order given.
            LoadedModManager.LoadAllMods(new[] { Path.Combine(root, "stubs", "Game", "Core"), root }.Concat(mods));
            Current.Root = new Root_Entry();
            // The loading long events (the mod's LatePatch among them) run in the first frames.
            Host.Frame();
            while (LongEventHandler.AnyEventNowOrWaiting) Host.Frame();
            Host.Frame();

            // Only assemblies backed by a file can be referenced, so dynamic assemblies and those
            // without a location are left out.
            var options = ScriptOptions.Default
                .WithReferences(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location != ""))
                .WithImports("System", "System.Linq", "Verse", "RimWorld", "RimWorld.Planet", "UnityEngine", "ProgressionMP");
            var host = new Host();
            ScriptState<object> state = null;
            string line;
            while (!Host.Quit && (line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                try
                {
                    // The first line creates the script state with host as its globals. Later
                    // lines continue that state, so variables declared on one line stay usable on
                    // the next.
                    state = state == null
                        ? CSharpScript.RunAsync(line, options, host, typeof(Host)).Result
                        : state.ContinueWithAsync(line, options).Result;
                    // A line ending in an expression prints its value; a plain statement returns
                    // null and prints nothing.
                    if (state.ReturnValue != null) Console.WriteLine(state.ReturnValue);
                }
                catch (AggregateException e) { Console.WriteLine("exception: " + e.InnerException); }
                catch (Exception e) { Console.WriteLine("exception: " + e); }
                Console.Out.Flush();
            }
            return 0;
        }

        static string RepositoryRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "ProgressionMP.sln"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("ProgressionMP.sln not found above " + AppContext.BaseDirectory);
        }
    }

    /// <summary>
    /// The globals of a script line: the player's hands on the game.
    /// </summary>
    public class Host
    {
        public static TeeWriter Output;
        public static bool Quit;
        const float FrameSeconds = 1f / 60f;
        static DateTime lastFrame = DateTime.UtcNow;

        /// <summary>
        /// One frame as the game runs it: input, Root.Update (long events, ticks, maps), then the UI.
        /// </summary>
        public static void Frame()
        {
            var now = DateTime.UtcNow;
            float dt = (float)(now - lastFrame).TotalSeconds;
            // If less than one frame has passed, it sleeps for the remainder. For example, after
            // 0.005 s it sleeps about 0.0117 s.
            if (dt < FrameSeconds)
            {
                Thread.Sleep(TimeSpan.FromSeconds(FrameSeconds - dt));
                now = DateTime.UtcNow;
                dt = (float)(now - lastFrame).TotalSeconds;
            }
            lastFrame = now;
            // Game time advances at most 0.1 s per frame, so a 2 s pause spent reading input
            // counts as only 0.1 s.
            UnityEngine.Time.AdvanceFrame(Math.Min(dt, 0.1f));
            HeadlessUI.BeginFrame();
            Current.Root.Update();
            Current.Root.OnGUI();
            HeadlessUI.EndFrame();
            Output.Flush();
        }

        public void frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        public void wait(string text, float seconds = 30)
        {
            // Only output written after this mark counts, plus the unfinished current line and the
            // last frame's screen.
            int mark = Output.LineCount;
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                // This check runs before any frame, so text that is already present returns
                // without advancing the game.
                if (Output.ContainsSince(mark, text) || HeadlessUI.LastFrame.Any(l => l.Contains(text)))
                {
                    Console.WriteLine("waited: " + text);
                    return;
                }
                Frame();
            }
            // The limit is wall-clock time, 30 s by default, not a number of frames.
            Console.WriteLine("timeout: " + text);
        }

        public void screen()
        {
            foreach (string l in HeadlessUI.LastFrame) Console.WriteLine(l);
        }

        public void click(string label)
        {
            HeadlessUI.Click(label);
            Frame();
        }

        public void type(string label, string text)
        {
            HeadlessUI.Type(label, text);
            Frame();
        }

        public void newColony()
        {
            NewColony.Start();
            Frame();
        }

        public void quit() => Quit = true;
    }

    /// <summary>
    /// Standard output that also keeps its lines, so wait() can look for a log line.
    /// </summary>
    public sealed class TeeWriter : TextWriter
    {
        readonly TextWriter inner;
        readonly List<string> lines = new List<string>();
        readonly System.Text.StringBuilder current = new System.Text.StringBuilder();

        public TeeWriter(TextWriter inner) { this.inner = inner; }
        public override System.Text.Encoding Encoding => inner.Encoding;

        public int LineCount { get { lock (lines) return lines.Count; } }

        public bool ContainsSince(int mark, string text)
        {
            lock (lines) return lines.Skip(mark).Any(l => l.Contains(text)) || current.ToString().Contains(text);
        }

        /// <summary>
        /// Single characters go through Write(string), so they are split into lines too.
        /// </summary>
        public override void Write(char value) => Write(value.ToString());

        public override void Write(string value)
        {
            if (value == null) return;
            lock (lines)
            {
                inner.Write(value);
                foreach (char c in value)
                {
                    // Lines end at '\n' and '\r' is dropped, so writing "a\r\nb" stores "a" and
                    // leaves "b" in current.
                    if (c == '\n') { lines.Add(current.ToString()); current.Clear(); }
                    else if (c != '\r') current.Append(c);
                }
            }
        }

        public override void Flush() { lock (lines) inner.Flush(); }
    }
}
