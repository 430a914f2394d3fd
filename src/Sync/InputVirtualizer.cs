/*
 * Records the modifier keys, mouse buttons, mouse map position, double-click and temperature
 * display mode a player had when issuing a command, packs them into three floats and one flag
 * byte, and replays them on receiving clients. InputVirtualizer.Use installs a snapshot as shared
 * static state, and methods rewritten by Transpiler then read input through InputVirtualizer
 * instead of the real devices. VirtualizeType patches only methods whose IL calls a mapped input
 * member. Patch_SuppressRemoteUI skips local UI effects while Lockstep.SuppressLocalUI is set.
 * UISandbox puts back bill ingredient search ticks after the outermost wrapped preview call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Verse;
using RimWorld;

namespace ProgressionMP.Sync
{
    /// <summary>Input state of a player when a command was issued, replayed with it on every client.</summary>
    public struct InputSnapshot
    {
        /// <summary>
        /// Kept at full precision; MouseCell converts it to a cell only when it is read.
        /// </summary>
        public UnityEngine.Vector3 mouseMapPos;
        public bool shift, ctrl, alt, mouse0, mouse1, doubleClick;
        /// <summary>
        /// Only the low two bits survive Write, so a mode above 3 would come back as its value
        /// &amp; 3.
        /// </summary>
        public byte tempMode;

        public static InputSnapshot Capture()
        {
            return new InputSnapshot
            {
                mouseMapPos = Verse.UI.MouseMapPosition(),
                shift = UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftShift) || UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightShift),
                ctrl = UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftControl) || UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightControl),
                alt = UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftAlt) || UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightAlt),
                mouse0 = UnityEngine.Input.GetMouseButton(0),
                mouse1 = UnityEngine.Input.GetMouseButton(1),
                doubleClick = UnityEngine.Event.current != null && UnityEngine.Event.current.clickCount >= 2,
                tempMode = (byte)Prefs.TemperatureMode,
            };
        }

        public void Write(Net.ByteWriter w)
        {
            w.WriteFloat(mouseMapPos.x); w.WriteFloat(mouseMapPos.y); w.WriteFloat(mouseMapPos.z);
            // Bit layout: 1 shift, 2 ctrl, 4 alt, 8 left button, 16 right button, bits 5 and 6 the
            // temperature mode, 128 double-click. Example: shift, left button and mode 2 give 1 |
            // 8 | 64 = 73.
            byte flags = (byte)((shift ? 1 : 0) | (ctrl ? 2 : 0) | (alt ? 4 : 0) | (mouse0 ? 8 : 0) | (mouse1 ? 16 : 0) | ((tempMode & 3) << 5) | (doubleClick ? 128 : 0));
            w.WriteByte(flags);
        }

        public static InputSnapshot Read(Net.ByteReader r)
        {
            var s = new InputSnapshot();
            // C# evaluates arguments left to right, so the three reads consume x, y and z in the
            // order Write put them.
            s.mouseMapPos = new UnityEngine.Vector3(r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
            var flags = r.ReadByte();
            s.shift = (flags & 1) != 0; s.ctrl = (flags & 2) != 0; s.alt = (flags & 4) != 0;
            s.mouse0 = (flags & 8) != 0; s.mouse1 = (flags & 16) != 0;
            // Reverses the shift in Write: 73 >> 5 = 2, and & 3 gives mode 2.
            s.tempMode = (byte)((flags >> 5) & 3);
            s.doubleClick = (flags & 128) != 0;
            return s;
        }
    }

    /// <summary>Replaces input source reads with virtual input during a remote command.</summary>
    public static class InputVirtualizer
    {
        /// <summary>Applies a remote player's input until the returned scope is disposed.</summary>
        public static Scope Use(InputSnapshot s) => new Scope(s);

        /// <summary>
        /// Null means no command is being replayed, and every accessor falls through to the real
        /// device.
        /// </summary>
        private static InputSnapshot? active;
        /// <summary>
        /// Created on the first virtual read and then changed in place by each CurrentEvent call,
        /// so a caller still holding it sees later values.
        /// </summary>
        private static UnityEngine.Event dummyEvent;

        /// <summary>
        /// Saves the previously active snapshot, so scopes nest; they must be disposed in reverse
        /// order of creation for each outer snapshot to come back.
        /// </summary>
        public readonly struct Scope : IDisposable
        {
            private readonly InputSnapshot? prev;
            public Scope(InputSnapshot s) { prev = active; active = s; }
            public void Dispose() => active = prev;
        }

        public static bool IsVirtual => active != null;

        public static bool GetKey(UnityEngine.KeyCode k)
        {
            // With a snapshot active, only the six modifier keys have values; every other key
            // reads as not held, since the snapshot records nothing else.
            if (active == null) return UnityEngine.Input.GetKey(k);
            var a = active.Value;
            switch (k)
            {
                case UnityEngine.KeyCode.LeftShift:
                case UnityEngine.KeyCode.RightShift:
                    return a.shift;
                case UnityEngine.KeyCode.LeftControl:
                case UnityEngine.KeyCode.RightControl:
                    return a.ctrl;
                case UnityEngine.KeyCode.LeftAlt:
                case UnityEngine.KeyCode.RightAlt:
                    return a.alt;
            }
            return false;
        }

        public static bool GetKeyDown(UnityEngine.KeyCode k)
        {
            // Key presses are not replayed: while a snapshot is active, every key reads as not
            // newly pressed.
            if (active != null) return false;
            return UnityEngine.Input.GetKeyDown(k);
        }

        public static bool GetMouseButton(int b)
        {
            if (active == null) return UnityEngine.Input.GetMouseButton(b);
            // Only buttons 0 and 1 are recorded; any other button reads as released.
            if (b == 0) return active.Value.mouse0;
            if (b == 1) return active.Value.mouse1;
            return false;
        }

        public static IntVec3 MouseCell()
        {
            if (active == null) return Verse.UI.MouseCell();
            return active.Value.mouseMapPos.ToIntVec3();
        }

        public static UnityEngine.Vector3 MouseMapPosition()
        {
            if (active == null) return Verse.UI.MouseMapPosition();
            return active.Value.mouseMapPos;
        }

        /// <summary>Returns a fixed frame time while deterministic code runs in a session,
        /// and the engine's Time.deltaTime otherwise.</summary>
        public static float DeltaTime()
        {
            // Every client must see the same value inside the deterministic simulation.
            if (Lockstep.Active && Lockstep.InDeterministic)
                return 1f / 60f;
            // Outside deterministic code the real frame time is returned even while a snapshot is
            // active; this accessor ignores the snapshot.
            return UnityEngine.Time.deltaTime;
        }

        public static TemperatureDisplayMode TemperatureMode()
        {
            // A replayed command's recorded mode takes priority over both the deterministic
            // Celsius default and the local preference.
            if (active != null) return (TemperatureDisplayMode)active.Value.tempMode;
            // In a deterministic sim with no command active, a change to this
            // preference would
            // otherwise leak into the simulation; every client uses Celsius there.
            if (Lockstep.Active && Lockstep.InDeterministic) return TemperatureDisplayMode.Celsius;
            return Prefs.TemperatureMode;
        }

        /// <summary>
        /// Kept apart from Transpiler because this getter is not in Replacements; it rewrites only
        /// plain Call instructions that target the static Prefs getter.
        /// </summary>
        public static IEnumerable<CodeInstruction> TemperatureModeTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var getter = AccessTools.PropertyGetter(typeof(Prefs), nameof(Prefs.TemperatureMode));
            var rep = AccessTools.Method(typeof(InputVirtualizer), nameof(InputVirtualizer.TemperatureMode));
            foreach (var inst in instructions)
            {
                if (inst.opcode == OpCodes.Call && inst.operand is MethodInfo mi && mi == getter)
                    inst.operand = rep;
                yield return inst;
            }
        }

        public static UnityEngine.Event CurrentEvent()
        {
            if (active == null) return UnityEngine.Event.current;
            if (dummyEvent == null) dummyEvent = new UnityEngine.Event();
            dummyEvent.type = UnityEngine.EventType.MouseDown;
            dummyEvent.button = 0;
            dummyEvent.shift = active.Value.shift;
            dummyEvent.clickCount = active.Value.doubleClick ? 2 : 1;
            return dummyEvent;
        }

        private static Dictionary<MethodInfo, MethodInfo> replacements;

        /// <summary>
        /// Built on the first use by Transpiler or ReadsInput and then reused; a member AccessTools
        /// cannot find is left out, so calls to it stay untouched.
        /// </summary>
        private static Dictionary<MethodInfo, MethodInfo> Replacements
        {
            get
            {
                if (replacements != null) return replacements;
                replacements = new Dictionary<MethodInfo, MethodInfo>();
                void Map(MethodInfo from, string to)
                {
                    if (from != null)
                        replacements[from] = AccessTools.Method(typeof(InputVirtualizer), to);
                }
                // Only the KeyCode overloads of GetKey and GetKeyDown are mapped; calls taking a
                // string keep reading the real keyboard.
                Map(AccessTools.Method(typeof(UnityEngine.Input), nameof(UnityEngine.Input.GetKey), new[] { typeof(UnityEngine.KeyCode) }), nameof(GetKey));
                Map(AccessTools.Method(typeof(UnityEngine.Input), nameof(UnityEngine.Input.GetKeyDown), new[] { typeof(UnityEngine.KeyCode) }), nameof(GetKeyDown));
                Map(AccessTools.Method(typeof(UnityEngine.Input), nameof(UnityEngine.Input.GetMouseButton), new[] { typeof(int) }), nameof(GetMouseButton));
                Map(AccessTools.Method(typeof(Verse.UI), nameof(Verse.UI.MouseCell)), nameof(MouseCell));
                Map(AccessTools.Method(typeof(Verse.UI), nameof(Verse.UI.MouseMapPosition)), nameof(MouseMapPosition));
                // Time.deltaTime and Event.current are properties, so their getter methods are the
                // keys matched against call operands.
                Map(AccessTools.PropertyGetter(typeof(UnityEngine.Time), nameof(UnityEngine.Time.deltaTime)), nameof(DeltaTime));
                Map(AccessTools.PropertyGetter(typeof(UnityEngine.Event), nameof(UnityEngine.Event.current)), nameof(CurrentEvent));
                return replacements;
            }
        }

        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var inst in instructions)
            {
                // Callvirt is accepted as well because matching is by MethodInfo; every
                // replacement is static, so the opcode is turned into Call.
                if ((inst.opcode == OpCodes.Call || inst.opcode == OpCodes.Callvirt) && inst.operand is MethodInfo mi)
                {
                    if (Replacements.TryGetValue(mi, out var rep))
                    {
                        // Each original here is static and its replacement has the same parameters
                        // and return type, so the evaluation stack is unchanged.
                        inst.opcode = OpCodes.Call;
                        inst.operand = rep;
                    }
                }
                yield return inst;
            }
        }

        /// <summary>
        /// Returns how many methods were patched. Covers the type and the types declared directly
        /// inside it, not deeper levels.
        /// </summary>
        public static int VirtualizeType(Type type, Func<MethodBase, bool> filter = null)
        {
            int patched = 0;
            var types = new List<Type> { type };
            types.AddRange(type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic));
            var tr = new HarmonyMethod(typeof(InputVirtualizer), nameof(Transpiler));
            foreach (var t in types)
            {
                foreach (var m in AccessTools.GetDeclaredMethods(t))
                {
                    // Skips methods with no IL to rewrite: abstract ones, open generic ones and
                    // those whose GetMethodBody is null.
                    if (m.IsAbstract || m.ContainsGenericParameters || m.GetMethodBody() == null)
                        continue;
                    if (filter != null && !filter(m)) continue;
                    // Only methods whose IL calls a mapped member are patched, so the type's other
                    // methods keep their original code.
                    if (!ReadsInput(m)) continue;
                    try
                    {
                        PMPMod.Harmony.Patch(m, transpiler: tr);
                        patched++;
                    }
                    catch (Exception e)
                    {
                        // A failed patch is logged and skipped, so the returned count covers only
                        // successes.
                        PMPLog.Warning($"Could not virtualize input in {t.Name}.{m.Name}: {e.Message}");
                    }
                }
            }
            return patched;
        }

        private static bool ReadsInput(MethodBase m)
        {
            try
            {
                foreach (var inst in PatchProcessor.GetOriginalInstructions(m))
                {
                    // The operand is checked regardless of opcode; Transpiler then rewrites only
                    // Call and Callvirt.
                    if (inst.operand is MethodInfo mi && Replacements.ContainsKey(mi))
                        return true;
                }
            }
            catch { }
            // If the instructions cannot be read, the method counts as not reading input and stays
            // unpatched.
            return false;
        }
    }

    /// <summary>
    /// Keeps a remote command's local UI effects off this client's screen: while
    /// Lockstep.SuppressLocalUI is set, opening windows, targeting, designator selection,
    /// camera sounds, messages and camera jumps are skipped. The command's own result is
    /// still applied on every client.
    /// </summary>
    [HarmonyPatch]
    static class Patch_SuppressRemoteUI
    {
        // WindowStack.Add opens a window.
        // Targeter.BeginTargeting puts the mouse into targeting mode.
        // DesignatorManager.Select/Deselect are the toolbar side of drafting.
        // SoundStarter.PlayOneShotOnCamera plays a UI sound.
        // Messages.Message puts a message on THIS screen.
        // CameraJumper.TryJump* moves the camera.
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(WindowStack), nameof(WindowStack.Add));
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Targeter)).Where(m => m.Name == nameof(Targeter.BeginTargeting)))
                yield return m;
            yield return AccessTools.Method(typeof(DesignatorManager), nameof(DesignatorManager.Select));
            yield return AccessTools.Method(typeof(DesignatorManager), nameof(DesignatorManager.Deselect));
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Verse.Sound.SoundStarter)).Where(m => m.Name == nameof(Verse.Sound.SoundStarter.PlayOneShotOnCamera)))
                yield return m;
            // Overloads with a return value are left out, as are TryJump methods that return
            // something.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Messages)).Where(m => m.Name == nameof(Messages.Message) && m.ReturnType == typeof(void)))
                yield return m;
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(CameraJumper)).Where(m => m.Name.StartsWith("TryJump") && m.ReturnType == typeof(void)))
                yield return m;
        }

        /// <summary>
        /// Returning false makes Harmony skip the original, so on this client the window, sound,
        /// message or jump does not happen; with the flag clear the original runs as usual.
        /// </summary>
        private static bool Prefix() => !Lockstep.SuppressLocalUI;
    }

    /// <summary>
    /// Runs UI code that reads game state outside the deterministic simulation (float menu
    /// options, WorkGiver_DoBill.JobOnThing and StartOrResumeBillJob) in a sandbox: the
    /// Prefix saves every bill's next ingredient search tick before the outermost call, and
    /// the Finalizer puts them back afterwards, so a preview on one client cannot change the
    /// simulation.
    /// </summary>
    public static class UISandbox
    {
        /// <summary>Methods this class has put the sandbox around.</summary>
        public static int Wrapped { get; private set; }

        /// <summary>
        /// Nesting count of wrapped calls in progress; saving and restoring happen only when it
        /// goes from 0 to 1 and from 1 to 0.
        /// </summary>
        private static int depth;
        /// <summary>
        /// Never reset here, so the restore message is logged at most once while it stays set.
        /// </summary>
        private static bool reported;

        public static void Init()
        {
            // Every overload named GetOptions is wrapped.
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(FloatMenuMakerMap))
                .Where(m => m.Name == nameof(FloatMenuMakerMap.GetOptions)))
                Wrap(m);
            Wrap(AccessTools.Method(typeof(WorkGiver_DoBill), nameof(WorkGiver_DoBill.JobOnThing)));
            Wrap(AccessTools.Method(typeof(WorkGiver_DoBill), nameof(WorkGiver_DoBill.StartOrResumeBillJob)));
        }

        public static void Wrap(MethodBase method)
        {
            // A method that was not found is skipped, leaving Wrapped unchanged.
            if (method == null) return;
            try
            {
                // Ahead of every other prefix, so the snapshot is taken before any of them runs.
                PMPMod.Harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(UISandbox), nameof(Prefix)) { priority = 860 },
                    finalizer: new HarmonyMethod(typeof(UISandbox), nameof(Finalizer)));
                Wrapped++;
            }
            catch (Exception e) { PMPLog.Warning($"Could not sandbox {method.DeclaringType?.Name}.{method.Name}: {e.Message}"); }
        }

        private static void Prefix(out bool __state)
        {
            __state = false;
            // Nothing is saved outside a session, inside deterministic code or with no game
            // loaded; __state stays false, so the Finalizer leaves depth alone.
            if (!Lockstep.Active || Lockstep.InDeterministic || Current.Game == null) return;
            // Example: GetOptions calling JobOnThing takes depth from 0 to 1 with a snapshot, then
            // from 1 to 2 without one; the inner Finalizer brings it back to 1, and the outer one
            // to 0, which restores.
            if (depth++ == 0) Snapshot();
            __state = true;
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            // After the original call, normal or throwing: by the Finalizer every postfix has already run too.
            if (__state && --depth == 0) RestoreBills();
            // Returning the exception unchanged lets it propagate as before; null means the call
            // ended normally.
            return __exception;
        }

        /// <summary>Each bill with its next ingredient search tick, saved before a sandboxed call.</summary>
        private static readonly List<KeyValuePair<Bill, int>> billTimers = new List<KeyValuePair<Bill, int>>();

        private static void Snapshot()
        {
            // Cleared first so that values from an earlier call never mix into this snapshot.
            billTimers.Clear();
            // If enumeration throws partway, the bills read so far stay in the list and are still
            // restored.
            try
            {
                foreach (var bill in BillUtility.GlobalBills())
                {
                    // Bills that first appear during the call are not in the list and are not
                    // touched on restore.
                    if (bill != null) billTimers.Add(new KeyValuePair<Bill, int>(bill, bill.nextTickToSearchForIngredients));
                }
            }
            catch (Exception e) { PMPLog.WarningOnce($"Could not snapshot bills for a UI preview: {e.Message}", 23297); }
        }

        /// <summary>
        /// Puts every bill's next ingredient search tick back and, once per session, logs how
        /// many a preview had changed.
        /// </summary>
        private static void RestoreBills()
        {
            int changed = 0;
            for (int i = 0; i < billTimers.Count; i++)
            {
                var kv = billTimers[i];
                // Only bills whose value differs are written back and counted for the log message.
                if (kv.Key.nextTickToSearchForIngredients != kv.Value) { kv.Key.nextTickToSearchForIngredients = kv.Value; changed++; }
            }
            // Cleared so that the next outermost call starts from an empty list.
            billTimers.Clear();
            if (changed > 0 && !reported)
            {
                reported = true;
                PMPLog.Message($"A UI preview (float menu or cursor) changed {changed} bill search timer(s); they were put back so every player stays in step. (Logged once.)");
            }
        }
    }
}
