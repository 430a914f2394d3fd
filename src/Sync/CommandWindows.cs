/*
 * Wraps the callbacks of message boxes, sliders and float menus that are added to the window stack
 * during deterministic lockstep simulation, so that a click made while interception is on becomes
 * a sync command instead of running. A Harmony prefix on WindowStack.Add gives each such window a
 * key built from the game tick, the window type and a per-tick ordinal. It stores the window in a
 * bounded pending list and replaces its callbacks. Exec receives the command, looks up the key,
 * closes the local window and runs the stored original inside the captured context, map, selection
 * and input. Keys only match across peers when each adds the same windows in the same order within
 * a tick.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ProgressionMP.Net;
using RimWorld;
using Verse;

namespace ProgressionMP.Sync
{
    // Message boxes, sliders and float menus opened during deterministic simulation get
    // their callbacks wrapped: a local click sends a sync command, and that command runs
    // the original callback on every peer.
    public static class CommandWindows
    {
        /// <summary>
        /// Scope supplied by whoever opens a window; it is captured at add time and entered again
        /// around the original callback when the command executes.
        /// </summary>
        public interface IContext
        {
            IDisposable Enter();
        }

        /// <summary>
        /// Copied into each new entry at add time, so it must be set before WindowStack.Add is
        /// called; ResetForLoad clears it.
        /// </summary>
        public static IContext CurrentContext;

        private const string Handler = "pmp.wnd";
        /// <summary>
        /// Cap on remembered windows; past it the oldest entry is dropped, and a later command for
        /// its key is ignored by Exec.
        /// </summary>
        private const int MaxPending = 64;
        private static readonly List<Entry> pending = new List<Entry>();
        /// <summary>
        /// Count of windows of each type added during the tick held in countsTick, which gives each
        /// key its ordinal.
        /// </summary>
        private static readonly Dictionary<string, int> counts = new Dictionary<string, int>();
        private static int countsTick = -1;

        private sealed class Entry
        {
            public string key;
            public Window window;
            public IContext context;
            /// <summary>
            /// Unwrapped callbacks in wrapping order; a command's index picks from this list.
            /// </summary>
            public readonly List<Delegate> originals = new List<Delegate>();
        }

        public static void Init()
        {
            CommandHandlers.Register(Handler, (cmd, r) => Exec(cmd, r));
            // Priority 900 runs this prefix ahead of default-priority prefixes on WindowStack.Add.
            PMPMod.Harmony.Patch(AccessTools.Method(typeof(WindowStack), nameof(WindowStack.Add)),
                prefix: new HarmonyMethod(typeof(CommandWindows), nameof(AddPrefix)) { priority = 900 });
        }

        /// <summary>
        /// Drops every tracked window, so commands keyed to windows from before a load find no
        /// entry.
        /// </summary>
        public static void ResetForLoad()
        {
            pending.Clear();
            counts.Clear();
            countsTick = -1;
            CurrentContext = null;
        }

        private static bool Handles(Window w)
        {
            return w is Dialog_MessageBox || w is Dialog_Slider || w is FloatMenu;
        }

        private static void AddPrefix(Window window)
        {
            // Only windows added by deterministic simulation in an active session, outside
            // RandIsolation, are tracked; everything else opens untouched.
            if (window is null || !Lockstep.Active || !Lockstep.InDeterministic || RandIsolation.Isolating || !Handles(window)) return;
            // A window added twice keeps its first entry, so its callbacks are not wrapped a
            // second time.
            if (pending.Any(e => ReferenceEquals(e.window, window))) return;
            int tick = Find.TickManager.TicksGame;
            // Ordinals restart each tick: the second Dialog_MessageBox added at tick 5000 gets the
            // key "5000:<its full type name>:1".
            if (tick != countsTick)
            {
                counts.Clear();
                countsTick = tick;
            }

            string typeKey = window.GetType().FullName;
            counts.TryGetValue(typeKey, out int ordinal);
            counts[typeKey] = ordinal + 1;
            var entry = new Entry
            {
                key = tick + ":" + typeKey + ":" + ordinal,
                window = window,
                context = CurrentContext
            };
            Wrap(entry);
            pending.Add(entry);
            // Removing index 0 evicts the oldest entry, keeping at most 64.
            if (pending.Count > MaxPending) pending.RemoveAt(0);
        }

        private static Action WrapAction(Entry e, Action original)
        {
            // A missing callback stays null and takes no index.
            if (original is null) return null;
            // The slot in originals is what gets sent instead of running; 0 fills the unused
            // argument.
            int index = e.originals.Count;
            e.originals.Add(original);
            return () =>
            {
                if (Lockstep.ShouldIntercept)
                {
                    Send(e.key, index, 0);
                    return;
                }

                original();
            };
        }

        private static void Wrap(Entry e)
        {
            switch (e.window)
            {
                case Dialog_MessageBox m:
                    m.buttonAAction = WrapAction(e, m.buttonAAction);
                    m.buttonBAction = WrapAction(e, m.buttonBAction);
                    m.buttonCAction = WrapAction(e, m.buttonCAction);
                    m.acceptAction = WrapAction(e, m.acceptAction);
                    m.cancelAction = WrapAction(e, m.cancelAction);
                    break;

                case Dialog_Slider s:
                    // The chosen slider value travels as the command argument and is handed to the
                    // original in Exec.
                    if (s.confirmAction != null)
                    {
                        var original = s.confirmAction;
                        int index = e.originals.Count;
                        e.originals.Add(original);
                        s.confirmAction = value =>
                        {
                            if (Lockstep.ShouldIntercept)
                            {
                                Send(e.key, index, value);
                                return;
                            }

                            original(value);
                        };
                    }

                    break;

                case FloatMenu fm:
                    if (fm.options != null)
                    {
                        // Each non-null option gets the next index, so options A, null, B give A
                        // index 0 and B index 1.
                        foreach (FloatMenuOption option in fm.options)
                        {
                            if (option is null) continue;
                            option.action = WrapAction(e, option.action);
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// The write order must match the reads in Exec: key, index, argument, selection, input
        /// snapshot, then the current map id or -1.
        /// </summary>
        private static void Send(string key, int index, int arg)
        {
            var w = new ByteWriter();
            w.WriteString(key);
            w.WriteInt(index);
            w.WriteInt(arg);
            SelectionContext.Write(w);
            InputSnapshot.Capture().Write(w);
            w.WriteInt(Find.CurrentMap?.uniqueID ?? -1);
            Session.SendCommand(Handler, w.ToArray());
        }

        private static void Exec(SyncCommand cmd, ByteReader r)
        {
            string key = r.ReadString();
            int index = r.ReadInt();
            int arg = r.ReadInt();
            var sel = SelectionContext.Read(r);
            InputSnapshot input = InputSnapshot.Read(r);
            Map map = SyncSerializer.FindMap(r.ReadInt());

            // Keys that were never tracked, were evicted or were already executed are ignored;
            // removing the entry lets each key run at most once.
            int entryIndex = pending.FindIndex(e => e.key == key);
            if (entryIndex < 0)
            {
                return;
            }

            Entry entry = pending[entryIndex];
            pending.RemoveAt(entryIndex);

            // The window is closed on each peer before its callback runs, without the close sound.
            if (Find.WindowStack.IsOpen(entry.window)) Find.WindowStack.TryRemove(entry.window, false);
            if (index < 0 || index >= entry.originals.Count) return;

            IDisposable sim = null;
            try
            {
                // The context captured at add time is entered first and disposed in finally, even
                // if the callback throws.
                sim = entry.context?.Enter();
                using (MapContext.Force(map))
                using (SelectionContext.Apply(sel))
                using (InputVirtualizer.Use(input))
                {
                    // The stored delegate's type picks the call: plain actions ignore arg, and
                    // slider callbacks receive it.
                    switch (entry.originals[index])
                    {
                        case Action action:
                            action();
                            break;
                        case Action<int> intAction:
                            intAction(arg);
                            break;
                    }
                }
            }
            finally
            {
                sim?.Dispose();
            }
        }
    }
}
