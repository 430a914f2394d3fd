/*
 * Harmony prefixes decide whether view changes made during lockstep deterministic execution go
 * ahead on this client: setting Game.CurrentMap, CameraJumper's TryJump and TrySelect methods, and
 * WindowStack.Add. The answer comes from a static scope owner, or else from the player whose
 * command is executing. Prefixes around caravan arrival, caravan map entry and settlement-naming
 * dialogs set that owner, and finalizers restore it. A caravan's owner is found from pawn
 * controllers, recorded orders or recorded senders. Init must run before the patched methods are
 * reached, and ResetForLoad clears the recorded state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld.Planet;
using Verse;
using ProgressionMP.Compat;

namespace ProgressionMP.Sync
{
    // Decides whether a map switch, camera jump or window made during the
    // deterministic simulation belongs to this player. A switch is allowed
    // when it is this player's to make: this player's own command, or the
    // arrival of a caravan attributed to this player. Anything else is
    // refused.
    public static class ViewSwitch
    {
        // Map removal uses CurrentMap internally to relocate the view. That
        // is internal bookkeeping, not a view choice.
        private static int removingMap;

        public static void Init()
        {
            Harmony harmony = PMPMod.Harmony;
            // Harmony runs higher priorities first, so at 800 a refused switch also skips prefixes
            // at the default 400.
            const int priority = 800;

            harmony.Patch(AccessTools.PropertySetter(typeof(Game), nameof(Game.CurrentMap)),
                prefix: new HarmonyMethod(typeof(ViewSwitch), nameof(PrefixVoid)) { priority = priority });

            foreach (var method in AccessTools.GetDeclaredMethods(typeof(CameraJumper)))
            {
                if (!method.Name.StartsWith("TryJump") && !method.Name.StartsWith("TrySelect")) continue;
                // Void methods are skipped by returning false, while bool methods also need a
                // false result. Methods with any other return type are left unpatched.
                if (method.ReturnType == typeof(void))
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(ViewSwitch), nameof(PrefixVoid)) { priority = priority });
                else if (method.ReturnType == typeof(bool))
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(ViewSwitch), nameof(PrefixBool)) { priority = priority });
            }

            // The finalizer runs even when removal throws, so the counter cannot stay raised and
            // block the checks for good.
            harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.DeinitAndRemoveMap)),
                prefix: new HarmonyMethod(typeof(ViewSwitch), nameof(RemovingPrefix)),
                finalizer: new HarmonyMethod(typeof(ViewSwitch), nameof(RemovingFinalizer)));

            // The method is looked up by name, and nothing is patched if it is absent.
            var arrive = AccessTools.Method(typeof(Caravan_PathFollower), "PatherArrived");
            if (arrive != null)
                harmony.Patch(arrive,
                    prefix: new HarmonyMethod(typeof(ViewSwitch), nameof(PatherArrivedPrefix)),
                    finalizer: new HarmonyMethod(typeof(ViewSwitch), nameof(ScopeFinalizer)));

            foreach (var method in AccessTools.GetDeclaredMethods(typeof(CaravanEnterMapUtility)))
            {
                if (method.Name != "Enter") continue;
                if (method.GetParameters().Length == 0) continue;
                // Only overloads whose first parameter is a Caravan are patched, because
                // CaravanFirstArgPrefix reads __args[0].
                if (method.GetParameters()[0].ParameterType != typeof(Caravan)) continue;
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(ViewSwitch), nameof(CaravanFirstArgPrefix)),
                    finalizer: new HarmonyMethod(typeof(ViewSwitch), nameof(ScopeFinalizer)));
            }

            // Types are resolved by name at runtime, and a missing type or PostOpen is skipped.
            foreach (var name in new[] { "RimWorld.Dialog_NamePlayerSettlement", "RimWorld.Dialog_NamePlayerFactionAndSettlement" })
            {
                var type = AccessTools.TypeByName(name);
                var open = type == null ? null : AccessTools.DeclaredMethod(type, "PostOpen");
                if (open == null) continue;
                harmony.Patch(open,
                    prefix: new HarmonyMethod(typeof(ViewSwitch), nameof(NobodyPrefix)),
                    finalizer: new HarmonyMethod(typeof(ViewSwitch), nameof(ScopeFinalizer)));
            }

            // At 600 this prefix still runs before default-priority prefixes on WindowStack.Add.
            harmony.Patch(AccessTools.Method(typeof(WindowStack), nameof(WindowStack.Add)),
                prefix: new HarmonyMethod(typeof(ViewSwitch), nameof(WindowAddPrefix)) { priority = 600 });
        }

        // ---- caravan attribution ----
        //
        // A caravan belongs to the player controlling one of its pawns, else
        // to the player who ordered it, else to the player who sent one of
        // its pawns. Otherwise it belongs to nobody.

        public const int NoScope = int.MinValue;
        /// <summary>
        /// NoScope means no scope is set. Nobody is a set scope whose value no recorded owner can
        /// equal, since negative ids are never stored.
        /// </summary>
        public const int Nobody = -1;

        /// <summary>
        /// This field is shared by every prefix. Each prefix saves the old value in __state and
        /// ScopeFinalizer restores it, so scopes nest.
        /// </summary>
        private static int scopeOwner = NoScope;
        private static readonly Dictionary<int, int> caravanOrderedBy = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> pawnSentBy = new Dictionary<int, int>();

        public static void NoteOrdered(Caravan c, int playerId)
        {
            // A negative player id is ignored, and a later order for the same caravan overwrites
            // the earlier one.
            if (c != null && playerId >= 0) caravanOrderedBy[c.ID] = playerId;
        }

        public static void NoteSent(IEnumerable<Pawn> pawns, int playerId)
        {
            if (pawns == null || playerId < 0) return;
            foreach (var p in pawns)
                if (p != null) pawnSentBy[p.thingIDNumber] = playerId;
        }

        /// <summary>
        /// The first match wins. For example, with no controller and no recorded order, if the
        /// second pawn was sent by player 2, the result is 2.
        /// </summary>
        public static int ResponsibleFor(Caravan c)
        {
            if (c == null) return Nobody;
            int id;

            // Controllers are checked in pawn-list order, and only an id of zero or more counts.
            var ps = PerspectiveShiftCompat.Available ? PerspectiveShiftCompat.Instance : null;
            if (ps != null)
            {
                for (int i = 0; i < c.PawnsListForReading.Count; i++)
                {
                    int own = ps.ControllerId(c.PawnsListForReading[i]);
                    if (own >= 0) return own;
                }
            }

            if (caravanOrderedBy.TryGetValue(c.ID, out id)) return id;

            for (int i = 0; i < c.PawnsListForReading.Count; i++)
                if (pawnSentBy.TryGetValue(c.PawnsListForReading[i].thingIDNumber, out id)) return id;

            return Nobody;
        }

        public static void ResetForLoad()
        {
            caravanOrderedBy.Clear();
            pawnSentBy.Clear();
            scopeOwner = NoScope;
            removingMap = 0;
        }

        public static int Capture()
        {
            return scopeOwner;
        }

        /// <summary>
        /// The returned value must be passed back to Exit, as in prev = Enter(3) and later
        /// Exit(prev), to restore an outer scope.
        /// </summary>
        public static int Enter(int owner)
        {
            int prev = scopeOwner;
            scopeOwner = owner;
            return prev;
        }

        public static void Exit(int prev)
        {
            scopeOwner = prev;
        }

        private static void PatherArrivedPrefix(Caravan_PathFollower __instance, out int __state)
        {
            // The old scope is saved even when lockstep is inactive, so the finalizer always
            // writes back the value it found.
            __state = scopeOwner;
            if (!Lockstep.Active || !Lockstep.InDeterministic) return;
            // Unlike CaravanFirstArgPrefix, this prefix replaces any outer scope.
            scopeOwner = ResponsibleFor(__instance.caravan);
        }

        private static void CaravanFirstArgPrefix(object[] __args, out int __state)
        {
            __state = scopeOwner;
            // This prefix only fills an empty scope, so a surrounding arrival scope decides
            // instead.
            if (!Lockstep.Active || !Lockstep.InDeterministic || scopeOwner != NoScope) return;
            if (!(__args[0] is Caravan c)) return;
            // A caravan entered by a command is left to the command's own
            // attribution.
            if (Lockstep.ExecutingCommand) return;
            scopeOwner = ResponsibleFor(c);
        }

        private static void NobodyPrefix(out int __state)
        {
            __state = scopeOwner;
            // Nobody makes Allowed refuse the switch unless the local player id is -1, and
            // WindowAddPrefix refuses new windows in the same way.
            if (Lockstep.Active && Lockstep.InDeterministic && !Lockstep.ExecutingCommand && scopeOwner == NoScope)
                scopeOwner = Nobody;
        }

        private static Exception ScopeFinalizer(Exception __exception, int __state)
        {
            scopeOwner = __state;
            // Returning the exception unchanged lets it propagate after the scope is restored.
            return __exception;
        }

        private static void RemovingPrefix()
        {
            removingMap++;
        }

        private static Exception RemovingFinalizer(Exception __exception)
        {
            removingMap = Math.Max(0, removingMap - 1);
            return __exception;
        }

        public static bool LocalIsResponsible
        {
            get
            {
                // Outside deterministic execution, every view action is local.
                if (!Lockstep.Active || !Lockstep.InDeterministic) return true;
                if (scopeOwner != NoScope) return scopeOwner == Session.LocalPlayerId;
                // With no scope, the action is allowed unless a command from another player is
                // executing.
                return !Lockstep.ExecutingCommand || Lockstep.ExecutingPlayer == Session.LocalPlayerId;
            }
        }

        private static bool Allowed(object[] args)
        {
            // While a map is being removed, the game moves the view itself, so the switch is
            // always allowed.
            if (!Lockstep.Active || !Lockstep.InDeterministic || removingMap > 0) return true;
            var game = Current.Game;
            // With no valid current map, the switch is let through.
            if (game == null || game.currentMapIndex < 0 || game.currentMapIndex >= game.Maps.Count) return true;

            int owner = scopeOwner;
            // The first Caravan argument decides, whether passed directly or as the world object
            // of a GlobalTargetInfo. A jump to a caravan ordered by player 1 passes only on player
            // 1's client.
            if (owner == NoScope && !Lockstep.ExecutingCommand && args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    Caravan c = args[i] as Caravan;
                    if (c == null && args[i] is GlobalTargetInfo)
                    {
                        var t = (GlobalTargetInfo)args[i];
                        if (t.HasWorldObject) c = t.WorldObject as Caravan;
                    }
                    if (c == null) continue;

                    owner = ResponsibleFor(c);
                    break;
                }
            }

            // This is the same fallback that LocalIsResponsible uses.
            if (owner == NoScope) return !Lockstep.ExecutingCommand || Lockstep.ExecutingPlayer == Session.LocalPlayerId;
            return owner == Session.LocalPlayerId;
        }

        private static bool PrefixVoid(object[] __args)
        {
            return Allowed(__args);
        }

        private static bool PrefixBool(object[] __args, ref bool __result)
        {
            if (Allowed(__args)) return true;
            // Callers see the refused jump as a failed one.
            __result = false;
            return false;
        }

        private static bool WindowAddPrefix()
        {
            // Windows are refused only inside a set scope and outside commands. Windows opened by
            // commands, or with no scope set, always open.
            if (!Lockstep.Active || !Lockstep.InDeterministic || Lockstep.ExecutingCommand || scopeOwner == NoScope) return true;
            return scopeOwner == Session.LocalPlayerId;
        }
    }
}
