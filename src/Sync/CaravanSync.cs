/*
 * Sends caravan, loading, trade and settlement-stock actions as lockstep commands instead of
 * running them on the machine where they were clicked. Harmony prefixes and a call-site transpiler
 * catch world-map path orders, the accept buttons of the form-up, split, transporter and portal
 * windows, gear drags and trade execution. Each one serializes the relevant state and passes it to
 * Session.SendCommand. The handler registered for each command reads the fields back in the same
 * order and replays the action, for windows through a headless twin whose counts are matched by
 * thing id. Twins and the real windows waiting to close share static lists that ResetForLoad
 * clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ProgressionMP.Net;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace ProgressionMP.Sync
{
    /// <summary>
    /// Caravan orders, caravan form-up and split windows, caravan gear moves,
    /// transporter and portal loading, trades and settlement stock.
    ///
    /// Orders given on the world map are sent as commands and started on every
    /// machine. The windows' buttons send the window's current settings as a
    /// command, which every machine replays through a headless twin of the window.
    /// </summary>
    public static class CaravanSync
    {
        /// <summary>
        /// Each handler key pairs a SendCommand call with the Exec method registered for it in
        /// Init. Sender and receiver must use the same string, or the command reaches no handler.
        /// </summary>
        private const string OrderHandler = "pmp.cvorder";
        private const string FormHandler = "pmp.cvform";
        private const string SplitHandler = "pmp.cvsplit";
        private const string GearHandler = "pmp.cvgear";
        private const string TradeHandler = "pmp.trade";
        private const string StockHandler = "pmp.stock";
        private const string TransportHandler = "pmp.transport";
        private const string PortalHandler = "pmp.portal";

        // Vehicle Framework: vehicle caravans (Vehicles.World.VehicleCaravan_PathFollower)
        // have their own path follower, so its StartPath is patched separately.
        private static Type vfPatherType;
        /// <summary>
        /// These stay null when the Vehicle Framework pather type is not loaded. The vehicle
        /// prefixes are installed only when both members were found, so they read vfPatherCaravan
        /// without a null check.
        /// </summary>
        private static MethodInfo vfStartPath;
        private static FieldInfo vfPatherCaravan;

        /// <summary>
        /// Registers the eight command handlers and installs every patch. A patch is installed only
        /// when its target is found, so a missing game or mod member leaves that action running
        /// locally, unsynced.
        /// </summary>
        public static void Init()
        {
            var harmony = PMPMod.Harmony;
            CommandHandlers.Register(OrderHandler, ExecOrder);
            CommandHandlers.Register(FormHandler, ExecForm);
            CommandHandlers.Register(SplitHandler, ExecSplit);
            CommandHandlers.Register(GearHandler, ExecGear);
            CommandHandlers.Register(TradeHandler, ExecTrade);
            CommandHandlers.Register(StockHandler, ExecStock);
            CommandHandlers.Register(TransportHandler, ExecTransport);
            CommandHandlers.Register(PortalHandler, ExecPortal);
            // Priority.First puts this prefix ahead of other prefixes, so it can skip StartPath
            // before they run.
            harmony.Patch(
                AccessTools.Method(typeof(Caravan_PathFollower), "StartPath"),
                prefix: new HarmonyMethod(typeof(CaravanSync), nameof(StartPathPrefix)) { priority = Priority.First });
            vfPatherType = AccessTools.TypeByName("Vehicles.World.VehicleCaravan_PathFollower");
            vfStartPath = vfPatherType == null
                ? null
                : AccessTools.Method(vfPatherType, "StartPath");
            vfPatherCaravan = vfPatherType == null
                ? null
                : AccessTools.Field(vfPatherType, "caravan");
            // Only bool and void return types have a matching prefix, so a vehicle StartPath with
            // any other return type is left unpatched.
            if (vfStartPath != null && vfPatherCaravan != null
                && (vfStartPath.ReturnType == typeof(bool) || vfStartPath.ReturnType == typeof(void)))
            {
                harmony.Patch(vfStartPath,
                    prefix: new HarmonyMethod(typeof(CaravanSync),
                        vfStartPath.ReturnType == typeof(bool)
                            ? nameof(VfStartPathPrefixBool) : nameof(VfStartPathPrefixVoid))
                    { priority = Priority.First });
            }
            // Fills the wrappers table and transpiles every method that calls a wrapped dialog or
            // trade method.
            PatchCallSites();
            // Closing a headless twin is intercepted; the real window it stands for
            // is closed instead.
            harmony.Patch(AccessTools.Method(typeof(Window), nameof(Window.Close)),
                prefix: new HarmonyMethod(typeof(CaravanSync), nameof(WindowClosePrefix))
                {
                    priority = Priority.First
                });

            // Every overload named Start gets the same prefix. The prefix blocks the route planner
            // only while openingHeadless is above zero, that is, while a headless twin runs
            // PostOpen.
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(WorldRoutePlanner))
                         .Where(m => m.Name == "Start"))
            {
                harmony.Patch(m,
                    prefix: new HarmonyMethod(typeof(CaravanSync), nameof(RoutePlannerStartPrefix)));
            }

            // Caravan inventory tab: which colonist a weapon or apparel goes to,
            // and where a carried item of any kind is stored.
            MethodInfo tryEquip = AccessTools.Method(typeof(WITab_Caravan_Gear), "TryEquipDraggedItem");
            MethodInfo moveToInv = AccessTools.Method(typeof(WITab_Caravan_Gear), "MoveDraggedItemToInventory");
            // Each gear-tab prefix is installed only if its private method is found. A missing
            // method leaves that drag unsynced.
            if (tryEquip != null)
            {
                harmony.Patch(tryEquip,
                    prefix: new HarmonyMethod(typeof(CaravanSync), nameof(EquipPrefix))
                    {
                        priority = Priority.First
                    });
            }

            if (moveToInv != null)
            {
                harmony.Patch(moveToInv,
                    prefix: new HarmonyMethod(typeof(CaravanSync), nameof(MovePrefix))
                    {
                        priority = Priority.First
                    });
            }

            // Abandon and banish are static entry points taking the caravan
            // (TryAbandonViaInterface, TryAbandonSpecificCountWithLetter...).
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(CaravanAbandonOrBanishUtility)))
            {
                // Matching both the start and the end of the name keeps only the static
                // TryAbandon…ViaInterface entry points.
                if (m.IsStatic && m.Name.StartsWith("TryAbandon") && m.Name.EndsWith("ViaInterface"))
                    SyncMethods.Register(m);
            }

            // Trade: the dialog's constructor replaces the live trade state, which is
            // restored afterwards where this machine is not responsible for it.
            ConstructorInfo tradeCtor = AccessTools.GetDeclaredConstructors(typeof(Dialog_Trade)).FirstOrDefault();
            if (tradeCtor != null)
            {
                // The prefix decides whether to save TradeSession. The finalizer restores it even
                // when the constructor throws, and it returns the exception unchanged so it still
                // propagates.
                harmony.Patch(tradeCtor,
                    prefix: new HarmonyMethod(typeof(CaravanSync), nameof(TradeCtorPrefix)),
                    finalizer: new HarmonyMethod(typeof(CaravanSync), nameof(TradeCtorFinalizer)));
            }

            // Quests a trader hands out are synced as a method call.
            MethodInfo quest = AccessTools.Method(typeof(TradeUtility), nameof(TradeUtility.ReceiveQuestFromTrader));
            if (quest != null) SyncMethods.Register(quest);

            // Settlement stock: outside the deterministic context, generating it is
            // requested as a command so every machine generates it at the same point.
            MethodInfo regen = AccessTools.Method(typeof(Settlement_TraderTracker), nameof(Settlement_TraderTracker.RegenerateStock));
            if (regen != null)
            {
                harmony.Patch(regen,
                    prefix: new HarmonyMethod(typeof(CaravanSync), nameof(RegenerateStockPrefix)) { priority = Priority.First });
            }

            // Reading stock that was never generated requests it and sees an empty
            // list until the command has run.
            MethodInfo stock = AccessTools.PropertyGetter(typeof(Settlement_TraderTracker),
                nameof(Settlement_TraderTracker.StockListForReading));
            if (stock != null)
            {
                // Swapping in an empty list on the calling machine lets callers iterate safely
                // until the stock command has run.
                harmony.Patch(stock,
                    prefix: new HarmonyMethod(typeof(CaravanSync), nameof(StockListPrefix)) { priority = Priority.First });
            }

            // Faction and settlement renaming are synced through their setters.
            SyncMethods.RegisterSetter(typeof(Faction), nameof(Faction.Name));
            SyncMethods.RegisterSetter(typeof(Settlement), nameof(Settlement.Name));

            // The naming prompt's availability reads the viewed map.
            MapContext.Patch(
                AccessTools.Method(typeof(NamePlayerFactionAndSettlementUtility), nameof(NamePlayerFactionAndSettlementUtility.CanNameAnythingNow)),
                nameof(MapContext.ViewedHomeTranspiler), "naming prompt");

            MapContext.Patch(
                AccessTools.DeclaredMethod(typeof(ThingSetMaker_TraderStock), "Generate"),
                nameof(MapContext.NullInSimTranspiler), "trader stock");

            // Loading windows: accepting is sent as a command and replayed on every
            // machine through a headless twin of the window.
            MethodInfo loadAccept = AccessTools.Method(typeof(Dialog_LoadTransporters), "TryAccept");
            if (loadAccept != null)
            {
                harmony.Patch(loadAccept,
                    prefix: new HarmonyMethod(typeof(CaravanSync), nameof(LoadAcceptPrefix)) { priority = Priority.First });
            }

            MethodInfo portalAccept = AccessTools.Method(typeof(Dialog_EnterPortal), "TryAccept");
            if (portalAccept != null)
            {
                harmony.Patch(portalAccept,
                    prefix: new HarmonyMethod(typeof(CaravanSync), nameof(PortalAcceptPrefix)) { priority = Priority.First });
            }

            // Looks up the Vehicle Framework seat members. When that mod's helper type is absent,
            // Vf.Capture returns null, Vf.Apply does nothing and WriteSeats writes zero rows.
            Vf.Init();
        }

        /// <summary>
        /// Clears the twin list, the pending closes and the requested stock ids, so entries from
        /// the previous game cannot match windows or settlement ids in the loaded one. The
        /// reflected field cache and the wrappers table depend only on types and are kept.
        /// </summary>
        public static void ResetForLoad()
        {
            headless.Clear();
            toClose.Clear();
            stockRequested.Clear();
        }

        /// <summary>A caravan order is sent as a command instead of started here.</summary>
        private static bool StartPathPrefix(Caravan_PathFollower __instance, object[] __args,
            ref bool __result)
        {
            // When interception is off or the pather has no caravan, the original StartPath runs
            // here as usual.
            if (!Lockstep.ShouldIntercept || __instance.caravan == null)
                return true;
            // If the order could not be serialized, SendOrder has already logged it and the path
            // starts locally.
            if (!SendOrder(__instance.caravan, vehicle: false, __args))
                return true;
            __result = true;            // StartPath reports bool
            return false;               // the command starts it on every machine
        }

        /// <summary>
        /// Used when the Vehicle Framework StartPath returns bool. The caravan comes from the
        /// pather's "caravan" field, because the pather's type is known only through reflection.
        /// </summary>
        private static bool VfStartPathPrefixBool(object __instance, object[] __args, ref bool __result)
        {
            if (!Lockstep.ShouldIntercept)
                return true;
            Caravan caravan = vfPatherCaravan.GetValue(__instance) as Caravan;
            if (caravan == null)
                return true;
            if (!SendOrder(caravan, vehicle: true, __args))
                return true;
            __result = true;            // StartPath reports bool
            return false;               // the command starts it on every machine
        }

        /// <summary>
        /// Void variant: it skips the original only when the order was sent, and otherwise lets it
        /// run locally.
        /// </summary>
        private static bool VfStartPathPrefixVoid(object __instance, object[] __args)
        {
            if (!Lockstep.ShouldIntercept)
                return true;
            Caravan caravan = vfPatherCaravan.GetValue(__instance) as Caravan;
            if (caravan == null)
                return true;
            return !SendOrder(caravan, vehicle: true, __args);
        }

        /// <summary>
        /// Wire order: vehicle flag, caravan, destination tile, arrival action, continueRosterEdit,
        /// restoreLastPauseState. ExecOrder reads them in exactly this order. Missing trailing
        /// arguments take fixed values: with only two arguments, false and then true are written.
        /// </summary>
        private static bool SendOrder(Caravan caravan, bool vehicle, object[] __args)
        {
            try
            {
                var w = new ByteWriter();
                w.WriteBool(vehicle);
                SyncSerializer.Write(w, caravan);
                SyncSerializer.Write(w, __args[0]);            // PlanetTile destTile
                // The arrival action is sent field by field and rebuilt by the receiver.
                WriteReflected(w, __args.Length > 1 ? __args[1] : null);
                w.WriteBool(__args.Length > 2 && __args[2] is bool b && b);        // continueRosterEdit
                w.WriteBool(__args.Length <= 3 || !(__args[3] is bool fb) || fb);  // restoreLastPauseState
                Session.SendCommand(OrderHandler, w.ToArray());
                return true;
            }
            catch (SyncSerializerException e)
            {
                PMPLog.WarningOnce("A caravan order could not be synced (" + e.Message +
                    "). It ran on this machine only, which may desync.", 27649);
                // False tells the calling prefix to run StartPath locally.
                return false;
            }
        }

        private static void ExecOrder(SyncCommand cmd, ByteReader r)
        {
            bool vehicle = r.ReadBool();
            // Every field is read before anything is checked, so the reader has consumed the whole
            // command even when the order is dropped.
            Caravan caravan = SyncSerializer.Read(r) as Caravan;
            PlanetTile dest = PlanetTile.Invalid;
            // Any value that is not a PlanetTile leaves the destination Invalid.
            if (SyncSerializer.Read(r, typeof(PlanetTile)) is PlanetTile pt)
                dest = pt;
            CaravanArrivalAction action = ReadReflected(r) as CaravanArrivalAction;
            bool continueRosterEdit = r.ReadBool();
            bool restorePause = r.ReadBool();

            // The caravan may have been destroyed or merged away between sending and executing, so
            // the order is dropped.
            if (caravan == null || caravan.Destroyed)
                return;
            ViewSwitch.NoteOrdered(caravan, cmd.playerId);
            if (vehicle)
            {
                // VF's own signature; the remaining optional parameters take their
                // declared defaults rather than the nulls an args array would pad with.
                object pather = vfStartPath == null ? null : caravan.GetType().GetFields(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(f => vfPatherType.IsAssignableFrom(f.FieldType))
                    .Select(f => f.GetValue(caravan)).FirstOrDefault(x => x != null);
                // The pather is the first non-null instance field of the caravan whose type
                // derives from the Vehicle Framework pather type. No field name is relied on.
                if (pather == null)
                {
                    PMPLog.Warning("Vehicle caravan order skipped: its path follower was not found.");
                    return;
                }
                ParameterInfo[] ps = vfStartPath.GetParameters();
                object[] args = new object[ps.Length];
                object[] known = { dest, action, continueRosterEdit, restorePause };
                for (int i = 0; i < ps.Length; i++)
                {
                    // Worked case: for a parameter list (tile, action, bool, bool, extra),
                    // positions 0–3 take the decoded values when the type fits. A null action fits
                    // any reference-type parameter. Position 4, or any slot whose value does not
                    // fit, takes its declared default, then default(T) for value types or null.
                    args[i] = i < known.Length && (known[i] == null
                            ? !ps[i].ParameterType.IsValueType
                            : ps[i].ParameterType.IsInstanceOfType(known[i]))
                        ? known[i]
                        : (ps[i].HasDefaultValue
                            ? ps[i].DefaultValue
                            : (ps[i].ParameterType.IsValueType
                                ? Activator.CreateInstance(ps[i].ParameterType) : null));
                }
                vfStartPath.Invoke(pather, args);
                return;
            }
            // A plain caravan without a pather cannot take an order, so nothing happens.
            if (caravan.pather == null) return;
            caravan.pather.StartPath(dest, action, continueRosterEdit, restorePause);
        }

        // ---- reflected arrival actions -----------------------------------

        // Instance fields per type, cached.
        private static readonly Dictionary<Type, List<FieldInfo>> reflectedFields =
            new Dictionary<Type, List<FieldInfo>>();

        /// <summary>All instance fields of a type and its base types, in a fixed order.</summary>
        private static List<FieldInfo> FieldsOf(Type t)
        {
            // Results are cached per type, so the reflection walk and the sort run once per
            // arrival-action type.
            if (reflectedFields.TryGetValue(t, out List<FieldInfo> hit))
                return hit;
            var list = new List<FieldInfo>();
            // DeclaredOnly lists each class's own fields once while the loop climbs to object.
            // Constants are skipped because they have no per-instance storage.
            for (Type c = t; c != null && c != typeof(object); c = c.BaseType)
            {
                foreach (FieldInfo f in c.GetFields(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly))
                {
                    if (!f.IsLiteral) list.Add(f);
                }
            }
            // Fields shadowed by a subclass appear once per declaration; the name
            // is type-qualified so sender and receiver keep them paired.
            list.Sort((a, b) => string.CompareOrdinal(
                a.DeclaringType.Name + "." + a.Name, b.DeclaringType.Name + "." + b.Name));
            // The ordinal sort on "DeclaringType.FieldName" gives both machines the same order,
            // whatever order reflection returns.
            reflectedFields[t] = list;
            return list;
        }

        /// <summary>
        /// Format: a presence flag, then the type's full name, the field count, and for each field
        /// its qualified name and its value serialized with the declared field type. A null action
        /// writes only the false flag.
        /// </summary>
        private static void WriteReflected(ByteWriter w, object o)
        {
            w.WriteBool(o != null);
            if (o == null) return;
            Type t = o.GetType();
            w.WriteString(t.FullName);
            List<FieldInfo> fields = FieldsOf(t);
            w.WriteInt(fields.Count);
            foreach (FieldInfo f in fields)
            {
                w.WriteString(f.DeclaringType.Name + "." + f.Name);
                SyncSerializer.Write(w, f.GetValue(o), f.FieldType);
            }
        }

        private static object ReadReflected(ByteReader r)
        {
            if (!r.ReadBool()) return null;
            var type = SyncSerializer.ResolveType(r.ReadString());
            // A type that is not a concrete CaravanArrivalAction is refused, but its fields are
            // still read below so the buffer stays aligned.
            if (type != null && (!typeof(CaravanArrivalAction).IsAssignableFrom(type) || type.IsAbstract))
            {
                PMPLog.Warning("Arrival action of unexpected type " + type.FullName + " was ignored.");
                type = null;
            }
            int count = r.ReadInt();
            object instance = null;
            try
            {
                // The true argument allows a non-public parameterless constructor. If construction
                // fails, the instance stays null and the loop only consumes the values.
                if (type != null) instance = Activator.CreateInstance(type, true);
            }
            catch (Exception e) { PMPLog.Warning("Could not recreate " + type?.Name + ": " + e.Message); }

            List<FieldInfo> fields = type == null ? new List<FieldInfo>() : FieldsOf(type);
            for (int i = 0; i < count; i++)
            {
                string name = r.ReadString();
                // Fields are matched by qualified name rather than by position, so a field the
                // receiver lacks is skipped without shifting the others.
                FieldInfo f = fields.FirstOrDefault(x => x.DeclaringType.Name + "." + x.Name == name);
                // Always consume the value so an outdated message cannot desync the buffer.
                object value = SyncSerializer.Read(r, f?.FieldType);
                if (instance == null || f == null) continue;
                // A value that cannot be set is logged, and the remaining fields are still
                // applied.
                try { f.SetValue(instance, SyncSerializer.ConvertForField(value, f.FieldType)); }
                catch (Exception e) { PMPLog.Warning($"{type.Name}.{f.Name}: {e.Message}"); }
            }
            return instance;
        }

        // ---- caravan form-up, split, loading and trade windows -------

        /// <summary>Targets and their sync counterparts, by method.</summary>
        private static readonly Dictionary<MethodInfo, MethodInfo> wrappers = new Dictionary<MethodInfo, MethodInfo>();

        /// <summary>
        /// Pairs a twin with a test that recognizes, among open windows of the same type, the real
        /// window it stands for. WindowClosePrefix uses this when the twin closes.
        /// </summary>
        private sealed class Headless
        {
            public Window window;
            public Func<Window, bool> matchesReal;
        }

        /// <summary>Headless twins of dialogs this machine built but never showed,
        /// oldest first.</summary>
        private static readonly List<Headless> headless = new List<Headless>();

        /// <summary>Real windows to close once the headless twin standing for them
        /// has run.</summary>
        private static readonly List<Window> toClose = new List<Window>();

        /// <summary>World-object ids whose stock was already requested.</summary>
        private static readonly HashSet<int> stockRequested = new HashSet<int>();

        /// <summary>
        /// Installed as CommandWindows.CurrentContext while the form command's TrySend runs.
        /// Entering it swaps in the Vehicle Framework state stored in vfState and keeps the live
        /// state. Disposing the scope puts the live state back and closes any queued real windows.
        /// </summary>
        private sealed class FormContext : CommandWindows.IContext
        {
            public object vfState;
            public IDisposable Enter()
            {
                object saved = Vf.Capture();
                Vf.Apply(vfState);
                return new Restore(saved);
            }
            private sealed class Restore : IDisposable
            {
                private readonly object saved;
                public Restore(object s) { saved = s; }
                public void Dispose() { Vf.Apply(saved); FlushCloses(); }
            }
        }

        /// <summary>Global trade state saved around a headless execution.</summary>
        private struct TradeStatics
        {
            public ITrader trader;
            public Pawn negotiator;
            public TradeDeal deal;
            public bool gift;

            public static TradeStatics Capture() => new TradeStatics
            {
                trader = TradeSession.trader,
                negotiator = TradeSession.playerNegotiator,
                deal = TradeSession.deal,
                gift = TradeSession.giftMode
            };

            /// <summary>
            /// Writes back all four values, nulls included, so whatever the replay set up is fully
            /// undone.
            /// </summary>
            public void Restore()
            {
                TradeSession.trader = trader;
                TradeSession.playerNegotiator = negotiator;
                TradeSession.deal = deal;
                TradeSession.giftMode = gift;
            }
        }

        /// <summary>Vehicle Framework seat assignments (Vehicles.CaravanHelper), so
        /// vehicle caravan windows capture and follow them like every other option.</summary>
        private static class Vf
        {
            private static FieldInfo assignedSeats, pawnAssignment, seatPawn, seatHandler;
            private static FieldInfo handlerUniqueId, vehicleHandlers;
            private static MethodInfo setAssignment, updateAssignments;
            private static ConstructorInfo seatCtor;

            /// <summary>Static fields of Vehicle Framework's caravan formation types,
            /// saved and restored around every form-up command.</summary>
            private static List<FieldInfo> statics;
            private static bool active;

            /// <summary>
            /// Each member is looked up only when its declaring type is found. The statics list is
            /// built whenever the helper exists, so Capture and Apply work even if active ends up
            /// false for lack of a seat member.
            /// </summary>
            public static void Init()
            {
                Type helper = AccessTools.TypeByName("Vehicles.CaravanHelper");
                if (helper == null) return;
                assignedSeats = AccessTools.Field(helper, "assignedSeats");
                Type formation = assignedSeats?.FieldType;
                pawnAssignment = formation == null ? null : AccessTools.Field(formation, "pawnAssignment");
                setAssignment = formation == null ? null : AccessTools.Method(formation, "SetAssignment");
                updateAssignments = formation == null ? null : AccessTools.Method(formation, "UpdateVehicleAssignments");
                Type seat = AccessTools.TypeByName("Vehicles.AssignedSeat");
                seatPawn = seat == null ? null : AccessTools.Field(seat, "pawn");
                seatHandler = seat == null ? null : AccessTools.Field(seat, "handler");
                Type handler = AccessTools.TypeByName("Vehicles.VehicleRoleHandler");
                handlerUniqueId = handler == null ? null : AccessTools.Field(handler, "uniqueID");
                Type vehiclePawn = AccessTools.TypeByName("Vehicles.VehiclePawn");
                vehicleHandlers = vehiclePawn == null ? null : AccessTools.Field(vehiclePawn, "handlers");
                seatCtor = seat == null || handler == null ? null
                    : AccessTools.Constructor(seat, new[] { typeof(Pawn), handler });

                statics = new List<FieldInfo>();
                foreach (string name in new[] { "Vehicles.World.CaravanFormation", "Vehicles.Patch_FormCaravanDialog" })
                {
                    Type t = AccessTools.TypeByName(name);
                    if (t == null) continue;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic
                               | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        // Const and readonly statics are skipped because Apply could not restore
                        // them.
                        if (f.IsLiteral || f.IsInitOnly) continue;
                        statics.Add(f);
                    }
                }

                // Seat syncing needs every one of these members. updateAssignments is optional,
                // because Apply calls it only if found.
                active = assignedSeats != null && pawnAssignment != null && seatPawn != null
                    && seatHandler != null && handlerUniqueId != null && vehicleHandlers != null
                    && seatCtor != null && setAssignment != null;
                if (!active)
                    PMPLog.Warning("Vehicle Framework seat assignments were not found: " +
                        "vehicle caravans may form differently on each machine.");
                else
                    PMPLog.Message("Caravan sync: Vehicle Framework seat assignments travel with caravan commands.");
            }

            /// <summary>
            /// Any missing member or null formation yields null, which callers treat as "no seats".
            /// </summary>
            private static System.Collections.IDictionary Seats =>
                pawnAssignment?.GetValue(assignedSeats?.GetValue(null)) as System.Collections.IDictionary;

            /// <summary>
            /// Stores each static value and every seat entry in new lists, so clearing the live
            /// dictionary later leaves the snapshot intact.
            /// </summary>
            public static object Capture()
            {
                if (statics == null) return null;
                var state = new State();
                foreach (FieldInfo f in statics)
                    state.fields.Add((f, f.GetValue(null)));
                System.Collections.IDictionary seats = Seats;
                if (seats != null)
                    foreach (System.Collections.DictionaryEntry e in seats)
                        state.seats.Add((e.Key, e.Value));
                return state;
            }

            /// <summary>
            /// A static that fails to set is skipped silently. The seat dictionary is cleared and
            /// refilled from the snapshot, then UpdateVehicleAssignments runs if it was found.
            /// </summary>
            public static void Apply(object state)
            {
                if (!(state is State s)) return;
                foreach ((FieldInfo f, object value) in s.fields)
                    try { f.SetValue(null, value); } catch { }
                System.Collections.IDictionary seats = Seats;
                if (seats == null) return;
                seats.Clear();
                foreach ((object key, object value) in s.seats)
                    seats[key] = value;
                try { updateAssignments?.Invoke(assignedSeats.GetValue(null), null); }
                catch { }
            }

            /// <summary>Colonist → vehicle → handler id.</summary>
            public static void WriteSeats(ByteWriter w)
            {
                // Writes zero rows when inactive, but the count is written in every case so
                // ReadSeats stays aligned. Each handler is sent as its uniqueID and matched back
                // among the vehicle's handlers on the receiver. Seats missing a handler, pawn or
                // vehicle are left out.
                System.Collections.IDictionary seats = active ? Seats : null;
                var rows = new List<(Pawn pawn, Thing vehicle, int handler)>();
                if (seats != null)
                {
                    foreach (System.Collections.DictionaryEntry e in seats)
                    {
                        object seat = e.Value;
                        if (seat == null) continue;
                        object handler = seatHandler.GetValue(seat);
                        if (handler == null) continue;
                        Thing vehicle = AccessTools.Field(handler.GetType(), "vehicle")?.GetValue(handler) as Thing;
                        Pawn pawn = seatPawn.GetValue(seat) as Pawn;
                        if (pawn == null || vehicle == null) continue;
                        rows.Add((pawn, vehicle, (int)handlerUniqueId.GetValue(handler)));
                    }
                }
                w.WriteInt(rows.Count);
                foreach ((Pawn pawn, Thing vehicle, int handler) in rows)
                {
                    SyncSerializer.Write(w, pawn);
                    SyncSerializer.Write(w, vehicle);
                    w.WriteInt(handler);
                }
            }

            public static List<(Pawn pawn, Thing vehicle, int handler)> ReadSeats(ByteReader r)
            {
                // All rows are read even when seats are inactive here, so the form command's
                // buffer is fully consumed.
                int count = r.ReadInt();
                var rows = new List<(Pawn, Thing, int)>();
                for (int i = 0; i < count; i++)
                {
                    Pawn pawn = SyncSerializer.Read(r) as Pawn;
                    Thing vehicle = SyncSerializer.Read(r) as Thing;
                    rows.Add((pawn, vehicle, r.ReadInt()));
                }
                return rows;
            }

            public static void ApplySeats(List<(Pawn pawn, Thing vehicle, int handler)> seats)
            {
                // Replaces the current assignments with the received ones. A row whose pawn or
                // vehicle did not resolve, or whose handler id matches no handler of that vehicle,
                // is dropped.
                if (!active || seats == null) return;
                System.Collections.IDictionary dict = Seats;
                if (dict == null) return;
                dict.Clear();
                object formation = assignedSeats.GetValue(null);
                foreach ((Pawn pawn, Thing vehicle, int uniqueId) in seats)
                {
                    if (pawn == null || vehicle == null) continue;
                    if (!(vehicleHandlers.GetValue(vehicle) is System.Collections.IEnumerable handlers)) continue;
                    object handler = null;
                    foreach (object h in handlers)
                        if (h != null && (int)handlerUniqueId.GetValue(h) == uniqueId) { handler = h; break; }
                    // One seat that cannot be assigned must not lose the rest.
                    if (handler != null)
                        try { setAssignment.Invoke(formation, new[] { seatCtor.Invoke(new object[] { pawn, handler }) }); }
                        catch (Exception e) { PMPLog.WarningOnce("Vehicle Framework seat could not be assigned: " + e.Message, 27654); }
                }
            }

            private sealed class State
            {
                public readonly List<(FieldInfo, object)> fields = new List<(FieldInfo, object)>();
                public readonly List<(object, object)> seats = new List<(object, object)>();
            }
        }

        /// <summary>
        /// Send replays TrySend and Instant replays DebugTryFormCaravanInstantly on the twin.
        /// </summary>
        private enum FormOp : byte { Send, Instant }

        /// <summary>
        /// Chooses the wrapper by the target's return type and records the pair for
        /// CallSiteTranspiler. A target returning neither bool nor void, or with no wrapper of the
        /// chosen name, is logged and left unwrapped.
        /// </summary>
        private static void AddWrapper(Type type, string name, string wrapperVoid, string wrapperBool,
            Type[] args = null)
        {
            MethodInfo m = args == null ? AccessTools.Method(type, name) : AccessTools.Method(type, name, args);
            if (m == null) { PMPLog.Warning($"Caravan sync: {type.Name}.{name} not found."); return; }
            MethodInfo w = AccessTools.Method(typeof(CaravanSync), m.ReturnType == typeof(bool) ? wrapperBool : wrapperVoid);
            if (w == null || m.ReturnType != typeof(bool) && m.ReturnType != typeof(void))
            { PMPLog.Warning($"Caravan sync: unexpected signature of {type.Name}.{name}."); return; }
            wrappers[m] = w;
        }

        /// <summary>The dialogs' own buttons are reached by bytecode scan, not by
        /// name: every method of the dialogs, their nested types and the mod
        /// assemblies that calls one of the wrapped methods is rerouted.</summary>
        private static void PatchCallSites()
        {
            // The nested classes the dialogs' own bodies live in.
            IEnumerable<Type> Nested(Type t) => new[] { t }
                .Concat(t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).SelectMany(Nested));

            // Each wrapper is static and takes the dialog as its first parameter, so a rewritten
            // call finds the same values on the stack.
            AddWrapper(typeof(Dialog_FormCaravan), "TrySend", "W_TrySend", "W_TrySendBool");
            AddWrapper(typeof(Dialog_FormCaravan), "DebugTryFormCaravanInstantly", "W_Instant", "W_InstantBool");
            AddWrapper(typeof(Dialog_SplitCaravan), "TrySplitCaravan", "W_Split", "W_SplitBool");
            MethodInfo deal = AccessTools.Method(typeof(TradeDeal), nameof(TradeDeal.TryExecute));
            // TradeDeal.TryExecute has an out parameter and a single wrapper, so it is added
            // directly instead of through AddWrapper.
            if (deal != null) wrappers[deal] = AccessTools.Method(typeof(CaravanSync), nameof(W_TryExecute));
            // With nothing wrapped there is nothing to reroute, so no method is scanned.
            if (wrappers.Count == 0) return;

            HarmonyMethod transpiler = new HarmonyMethod(typeof(CaravanSync), nameof(CallSiteTranspiler));
            var targets = new List<MethodBase>();
            // Takes every declared method of the three dialogs and, recursively, of their nested
            // types, which hold their lambdas and iterators.
            foreach (Type t in new[] { typeof(Dialog_FormCaravan), typeof(Dialog_SplitCaravan), typeof(Dialog_Trade) }.SelectMany(Nested))
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    targets.Add(m);
            }
            foreach (Assembly asm in ILScan.ModAssemblies())
                foreach (MethodBase m in ILScan.MethodsOf(asm)) targets.Add(m);

            int patched = 0;
            // Distinct removes methods collected from both sources. Only methods whose body
            // references a wrapped method are transpiled.
            foreach (MethodBase m in targets.Distinct())
            {
                // Abstract methods and open generic definitions cannot be patched.
                if (m.IsAbstract || m.ContainsGenericParameters) continue;
                if (!ILScan.References(m, member =>
                        member is MethodInfo mi && wrappers.ContainsKey(mi))) continue;
                try { PMPMod.Harmony.Patch(m, transpiler: transpiler); patched++; }
                catch (Exception e)
                { PMPLog.Warning($"Caravan sync: could not patch {m.DeclaringType?.Name}.{m.Name}: {e.Message}"); }
            }
            PMPLog.Message($"Caravan sync: {patched} caravan/trade window button call sites routed through the lockstep.");
        }

        /// <summary>
        /// Replaces each call or callvirt to a wrapped method with a plain call to its static
        /// wrapper. Call is required because the wrapper is static, and the operands already on the
        /// stack serve as the wrapper's arguments unchanged.
        /// </summary>
        public static IEnumerable<CodeInstruction> CallSiteTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction i in instructions)
            {
                if ((i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt)
                    && i.operand is MethodInfo m && wrappers.TryGetValue(m, out MethodInfo to))
                {
                    i.opcode = OpCodes.Call;
                    i.operand = to;
                }
                yield return i;
            }
        }

        /// <summary>
        /// Falls back to the original when interception is off or the form could not be serialized.
        /// </summary>
        public static void W_TrySend(Dialog_FormCaravan d)
        {
            if (!Lockstep.ShouldIntercept || !SendForm(d, FormOp.Send))
                d.TrySend();
        }
        /// <summary>
        /// Trace: when intercepting and the send succeeds, the left side is false, so the original
        /// is not invoked and the caller sees false. Otherwise the original TrySend runs and its
        /// result is returned.
        /// </summary>
        public static bool W_TrySendBool(Dialog_FormCaravan d) =>
            !(Lockstep.ShouldIntercept && SendForm(d, FormOp.Send))
            && (bool)AccessTools.Method(typeof(Dialog_FormCaravan), "TrySend").Invoke(d, null);
        public static void W_Instant(Dialog_FormCaravan d)
        {
            if (!Lockstep.ShouldIntercept || !SendForm(d, FormOp.Instant))
                AccessTools.Method(typeof(Dialog_FormCaravan), "DebugTryFormCaravanInstantly").Invoke(d, null);
        }
        public static bool W_InstantBool(Dialog_FormCaravan d) =>
            !(Lockstep.ShouldIntercept && SendForm(d, FormOp.Instant))
            && d.DebugTryFormCaravanInstantly();
        public static void W_Split(Dialog_SplitCaravan d)
        {
            if (!Lockstep.ShouldIntercept || !SendSplit(d))
                AccessTools.Method(typeof(Dialog_SplitCaravan), "TrySplitCaravan").Invoke(d, null);
        }
        public static bool W_SplitBool(Dialog_SplitCaravan d) =>
            !(Lockstep.ShouldIntercept && SendSplit(d))
            && d.TrySplitCaravan();
        /// <summary>
        /// Only the active session's own deal is sent. The caller is told the trade happened, and
        /// the deal itself is executed by ExecTrade on every machine.
        /// </summary>
        public static bool W_TryExecute(TradeDeal deal, out bool actuallyTraded)
        {
            if (Lockstep.ShouldIntercept && deal == TradeSession.deal && TradeSession.Active
                && SendTrade(deal))
            { actuallyTraded = true; return true; }
            return deal.TryExecute(out actuallyTraded);
        }

        // ---- shared helpers ----------------------------------------------

        private static void WriteCounts<T>(ByteWriter w, IEnumerable<T> transferables,
            Func<T, IEnumerable<Thing>> things, Func<T, int> count) where T : Transferable
        {
            // Rows with a zero count are left out and negative counts are kept. Example: a row
            // holding things 101 and 102 with count 5 writes 2, 101, 102, 5.
            var rows = (transferables ?? Enumerable.Empty<T>()).Where(t => t != null && count(t) != 0).ToList();
            w.WriteInt(rows.Count);
            foreach (T t in rows)
            {
                var ids = (things(t) ?? Enumerable.Empty<Thing>()).Where(x => x != null)
                    .Select(x => x.thingIDNumber).ToList();
                w.WriteInt(ids.Count);
                foreach (int id in ids) w.WriteInt(id);
                w.WriteInt(count(t));
            }
        }

        /// <summary>
        /// Mirrors WriteCounts: each row is its list of thing ids followed by its count.
        /// </summary>
        private static List<(List<int> ids, int n)> ReadCounts(ByteReader r)
        {
            int n = r.ReadInt();
            var list = new List<(List<int>, int)>();
            for (int i = 0; i < n; i++)
            {
                int k = r.ReadInt();
                var ids = new List<int>();
                for (int j = 0; j < k; j++) ids.Add(r.ReadInt());
                list.Add((ids, r.ReadInt()));
            }
            return list;
        }

        /// <summary>Returns the number of saved rows whose item could not be found.</summary>
        private static int ApplyCounts<T>(IEnumerable<T> transferables,
            Func<T, IEnumerable<Thing>> things, List<(List<int> ids, int n)> saved)
            where T : Transferable
        {
            // Indexes every transferable by each of its thing ids. An id shared by several rows
            // ends up pointing at the last one.
            List<T> rows = (transferables ?? Enumerable.Empty<T>()).Where(t => t != null).ToList();
            var byId = new Dictionary<int, T>();
            foreach (T t in rows)
                foreach (Thing th in things(t) ?? Enumerable.Empty<Thing>())
                    if (th != null) byId[th.thingIDNumber] = t;

            var counts = new Dictionary<T, int>();
            int missing = 0;
            foreach ((List<int> ids, int n) in saved)
            {
                T hit = null;
                // The first id still found identifies the row. Saved rows that land on the same
                // transferable add up, for example 3 + 2 gives 5.
                foreach (int id in ids) if (byId.TryGetValue(id, out hit)) break;
                if (hit == null) { missing++; continue; }
                counts.TryGetValue(hit, out int have);
                counts[hit] = have + n;
            }

            // Every live row gets a count, and rows absent from the message are forced to 0. The
            // clamp range is ordered with Min/Max so it stays valid if the minimum exceeds the
            // maximum. Example: saved 10 with a maximum of 7 gives 7.
            foreach (T t in rows)
            {
                counts.TryGetValue(t, out int n);
                if (t.CountToTransfer == n) continue;
                int min = t.GetMinimumToTransfer(), max = t.GetMaximumToTransfer();
                t.ForceTo(Mathf.Clamp(n, Math.Min(min, max), Math.Max(min, max)));
            }
            return missing;
        }

        /// <summary>
        /// A counter instead of a flag, raised and lowered in try/finally around each PostOpen.
        /// </summary>
        private static bool RoutePlannerStartPrefix() => openingHeadless == 0;
        private static int openingHeadless;

        /// <summary>A headless twin is never closed on the window stack; when this
        /// machine issued the command, the real window it stands for is queued
        /// for closing instead.</summary>
        private static bool WindowClosePrefix(Window __instance)
        {
            // A window not in the twin list closes normally. A twin is dropped from the list on
            // its first close.
            int i = headless.FindIndex(x => x.window == __instance);
            if (i < 0) return true;
            Headless hl = headless[i];
            headless.RemoveAt(i);
            // Only the machine that issued the command, or a close outside any command, queues the
            // real window. Other players' open windows stay open.
            if (Lockstep.ExecutingPlayer == Session.LocalPlayerId || !Lockstep.ExecutingCommand)
            {
                Window real = Find.WindowStack.Windows.FirstOrDefault(w =>
                    w != __instance && w.GetType() == __instance.GetType() && hl.matchesReal(w));
                if (real != null && !toClose.Contains(real)) toClose.Add(real);
            }
            // Returning false means a twin never reaches the window stack's close logic.
            return false;
        }

        private static void FlushCloses()
        {
            if (toClose.Count == 0) return;
            // The queue is copied and cleared first, so windows queued while these closes run go
            // into a fresh list.
            List<Window> batch = toClose.ToList();
            toClose.Clear();
            // A real window closing can take others with it, so each one is
            // checked before its turn.
            foreach (Window w in batch)
                if (Find.WindowStack.IsOpen(w)) w.Close(false);
        }

        /// <summary>Mutes the window's sounds and records it as a headless twin.</summary>
        private static void Register(Window w, Func<Window, bool> matchesReal)
        {
            // Silencing all three sounds keeps the twin inaudible through PostOpen and Close.
            w.soundAppear = w.soundAmbient = w.soundClose = null;
            headless.Add(new Headless { window = w, matchesReal = matchesReal });
            // Keeps at most 16 twins, dropping the oldest, so twins that never close do not pile
            // up.
            if (headless.Count > 16) headless.RemoveAt(0);
        }

        private static bool SendForm(Dialog_FormCaravan d, FormOp op)
        {
            try
            {
                // Wire order: op, map, reform, mapAboutToBeRemoved, starting tile, destination
                // tile, meeting point, auto-supplies flag, counts, Vehicle Framework seats.
                // ExecForm reads them in exactly this order.
                var w = new ByteWriter();
                w.WriteByte((byte)op);
                SyncSerializer.Write(w, d.map);
                w.WriteBool(d.reform);
                w.WriteBool(d.mapAboutToBeRemoved);
                SyncSerializer.Write(w, d.startingTile);
                SyncSerializer.Write(w, d.destinationTile);
                SyncSerializer.Write(w, d.designatedMeetingPoint);
                w.WriteBool(d.autoSelectTravelSupplies);
                WriteCounts(w, d.transferables, t => t.things, t => t.CountToTransfer);
                Vf.WriteSeats(w);
                Session.SendCommand(FormHandler, w.ToArray());
                return true;
            }
            catch (SyncSerializerException e)
            {
                PMPLog.WarningOnce("The caravan could not be synced (" + e.Message +
                    "). It was formed on this machine only, which may desync.", 27650);
                return false;
            }
        }

        private static ConstructorInfo formCtor;

        private static Dialog_FormCaravan NewFormDialog(Map map, bool reform, bool mapAboutToBeRemoved,
            IntVec3 meetingPoint)
        {
            // Cached on first use. The constructor with the most parameters is picked so that the
            // map, the flags and the meeting point can all be passed.
            formCtor = formCtor ?? AccessTools.GetDeclaredConstructors(typeof(Dialog_FormCaravan))
                .OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (formCtor == null) return null;
            ParameterInfo[] ps = formCtor.GetParameters();
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                // Arguments are matched by type or name. Map takes the map, parameters named
                // reform and mapAboutToBeRemoved take the flags, and IntVec3? takes the meeting
                // point or null when it is invalid. Everything else takes its default, then
                // default(T) or null.
                args[i] = pt == typeof(Map) ? map
                    : ps[i].Name == "reform" ? (object)reform
                    : ps[i].Name == "mapAboutToBeRemoved" ? (object)mapAboutToBeRemoved
                    : pt == typeof(IntVec3?) ? (object)(meetingPoint.IsValid ? new IntVec3?(meetingPoint) : null)
                    : ps[i].HasDefaultValue ? ps[i].DefaultValue
                    : pt.IsValueType ? Activator.CreateInstance(pt) : null;
            }
            return (Dialog_FormCaravan)formCtor.Invoke(args);
        }

        private static void ExecForm(SyncCommand cmd, ByteReader r)
        {
            var op = (FormOp)r.ReadByte();
            Map map = SyncSerializer.Read(r) as Map;
            bool reform = r.ReadBool(), onRemove = r.ReadBool();
            PlanetTile start = SyncSerializer.Read(r) is PlanetTile a ? a : PlanetTile.Invalid;
            PlanetTile dest = SyncSerializer.Read(r) is PlanetTile b ? b : PlanetTile.Invalid;
            IntVec3 meet = SyncSerializer.Read(r) is IntVec3 m ? m : IntVec3.Invalid;
            bool autoSupplies = r.ReadBool();
            var saved = ReadCounts(r);
            var vfSeats = Vf.ReadSeats(r);
            // The whole message is read before this check. A map that was removed since sending
            // drops the command.
            if (map == null || !Find.Maps.Contains(map)) return;

            // Saves the Vehicle Framework state so the twin's changes to statics and seats can be
            // undone in the finally block.
            object vfState = Vf.Capture();
            CommandWindows.IContext ctx = CommandWindows.CurrentContext;
            var vfScope = new FormContext();
            try
            {
                Dialog_FormCaravan d = NewFormDialog(map, reform, onRemove, meet);
                if (d == null) { PMPLog.Error("Caravan sync: Dialog_FormCaravan could not be built."); return; }
                // Registered before PostOpen, so any Close made during opening is caught as a twin
                // close.
                Register(d, w => ((Dialog_FormCaravan)w).map == map);
                openingHeadless++;
                try { d.PostOpen(); } finally { openingHeadless--; }
                d.autoSelectTravelSupplies = autoSupplies;
                int missing = ApplyCounts(d.transferables, t => t.things, saved);
                if (missing > 0)
                    PMPLog.Message($"Caravan sync: {missing} chosen stack(s) no longer exist and were left out.");
                // Tiles and seats are set after PostOpen and ApplyCounts, so anything those steps
                // assign is replaced by the sender's choice.
                d.startingTile = start;
                d.destinationTile = dest;
                Vf.ApplySeats(vfSeats);
                d.Notify_TransferablesChanged();
                ViewSwitch.NoteSent(d.transferables.Where(t => t.CountToTransfer > 0)
                    .Select(t => t.AnyThing as Pawn), cmd.playerId);
                // The twin's send runs inside vfScope. The finally block stores the resulting
                // Vehicle Framework state in vfScope, restores the earlier state and context, and
                // flushes closes.
                CommandWindows.CurrentContext = vfScope;
                if (op == FormOp.Send) d.TrySend(); else d.DebugTryFormCaravanInstantly();
            }
            finally { CommandWindows.CurrentContext = ctx; vfScope.vfState = Vf.Capture(); Vf.Apply(vfState); FlushCloses(); }
        }

        private static bool SendSplit(Dialog_SplitCaravan d)
        {
            try
            {
                var w = new ByteWriter();
                // Wire order: caravan, then the counts. ExecSplit reads them in the same order.
                SyncSerializer.Write(w, d.caravan);
                WriteCounts(w, d.transferables, t => t.things, t => t.CountToTransfer);
                Session.SendCommand(SplitHandler, w.ToArray());
                return true;
            }
            catch (SyncSerializerException e)
            {
                PMPLog.WarningOnce("The caravan split could not be synced (" + e.Message +
                    "). It ran on this machine only, which may desync.", 27651);
                return false;
            }
        }

        private static void ExecSplit(SyncCommand cmd, ByteReader r)
        {
            Caravan caravan = SyncSerializer.Read(r) as Caravan;
            var saved = ReadCounts(r);
            // Reads the counts before checking, so a destroyed caravan still leaves the buffer
            // consumed.
            if (caravan == null || caravan.Destroyed) return;

            var d = new Dialog_SplitCaravan(caravan);
            Register(d, w => ((Dialog_SplitCaravan)w).caravan == caravan);
            try
            {
                // The rows must exist before ApplyCounts can match ids against them.
                d.CalculateAndRecacheTransferables();
                ApplyCounts(d.transferables, t => t.things, saved);
                d.CountToTransferChanged();
                ViewSwitch.NoteOrdered(caravan, cmd.playerId);
                ViewSwitch.NoteSent(d.transferables.Where(t => t.CountToTransfer > 0)
                    .Select(t => t.AnyThing as Pawn), cmd.playerId);
                // The twin is closed only on success, which queues the sender's real split window.
                // The finally block drops the twin if it is still listed.
                if (d.TrySplitCaravan()) d.Close(false);
            }
            finally { headless.RemoveAll(x => x.window == d); FlushCloses(); }
        }

        /// <summary>Accepting a loading window is sent as a command; a headless
        /// twin runs the original.</summary>
        private static bool LoadAcceptPrefix(Dialog_LoadTransporters __instance, ref bool __result)
        {
            // The twin's own TryAccept runs the original because the twin is in the headless list.
            // A real window returns false and stays open until its twin closes it.
            if (!Lockstep.ShouldIntercept || headless.Any(x => x.window == __instance))
                return true;
            try
            {
                var w = new ByteWriter();
                SyncSerializer.Write(w, __instance.map);
                SyncSerializer.Write(w, __instance.transporters, typeof(List<CompTransporter>));
                WriteCounts(w, __instance.transferables, t => t.things, t => t.CountToTransfer);
                Session.SendCommand(TransportHandler, w.ToArray());
                __result = false;
                return false;
            }
            catch (SyncSerializerException e)
            {
                PMPLog.WarningOnce("Transporter loading could not be synced (" + e.Message +
                    "). It ran on this machine only, which may desync.", 27652);
                return true;
            }
        }

        private static void ExecTransport(SyncCommand cmd, ByteReader r)
        {
            Map map = SyncSerializer.Read(r) as Map;
            var transporters = (SyncSerializer.Read(r, typeof(List<CompTransporter>))
                    as System.Collections.IEnumerable)
                ?.OfType<CompTransporter>().Where(t => t?.parent != null && t.parent.Spawned).ToList();
            var saved = ReadCounts(r);
            if (map == null || !Find.Maps.Contains(map) || transporters == null || transporters.Count == 0)
                return;

            var d = new Dialog_LoadTransporters(map, transporters);
            // A real loading window matches if it shares any transporter with the replayed set.
            Register(d, w => ((Dialog_LoadTransporters)w).transporters
                .Any(transporters.Contains));
            try
            {
                openingHeadless++;
                try { d.PostOpen(); } finally { openingHeadless--; }
                ApplyCounts(d.transferables, t => t.things, saved);
                d.CountToTransferChanged();
                if (d.TryAccept()) d.Close(false);
            }
            finally { headless.RemoveAll(x => x.window == d); FlushCloses(); }
        }

        /// <summary>Same shape as the transport order, for Dialog_EnterPortal.</summary>
        private static bool PortalAcceptPrefix(Dialog_EnterPortal __instance, ref bool __result)
        {
            // Twins run the original TryAccept. Other calls send the portal and counts, return
            // false and leave the window open.
            if (!Lockstep.ShouldIntercept || headless.Any(x => x.window == __instance))
                return true;
            try
            {
                var w = new ByteWriter();
                SyncSerializer.Write(w, __instance.portal);
                WriteCounts(w, __instance.transferables, t => t.things, t => t.CountToTransfer);
                Session.SendCommand(PortalHandler, w.ToArray());
                __result = false;
                return false;
            }
            catch (SyncSerializerException e)
            {
                PMPLog.WarningOnce("Portal loading could not be synced (" + e.Message +
                    "). It ran on this machine only, which may desync.", 27653);
                return true;
            }
        }

        private static void ExecPortal(SyncCommand cmd, ByteReader r)
        {
            MapPortal portal = SyncSerializer.Read(r) as MapPortal;
            var saved = ReadCounts(r);
            // A portal that is gone or despawned drops the command after the counts are read.
            if (portal == null || !portal.Spawned) return;

            var d = new Dialog_EnterPortal(portal);
            Register(d, w => ((Dialog_EnterPortal)w).portal == portal);
            try
            {
                openingHeadless++;
                try { d.PostOpen(); } finally { openingHeadless--; }
                ApplyCounts(d.transferables, t => t.things, saved);
                if (d.TryAccept()) d.Close(false);
            }
            finally { headless.RemoveAll(x => x.window == d); FlushCloses(); }
        }

        private enum GearOp : byte { Equip, ToInventory }

        private static bool EquipPrefix(WITab_Caravan_Gear __instance, Pawn p)
        {
            // The original runs only when not intercepting or when SendGear did not send.
            return !Lockstep.ShouldIntercept || !SendGear(__instance, GearOp.Equip, p);
        }

        private static bool MovePrefix(WITab_Caravan_Gear __instance)
        {
            return !Lockstep.ShouldIntercept || !SendGear(__instance, GearOp.ToInventory, null);
        }

        private static bool SendGear(WITab_Caravan_Gear tab, GearOp op, Pawn p)
        {
            // The caravan comes from the world selection because the tab itself reads it from
            // there. Without a dragged item or a single selected caravan, nothing is sent and the
            // original runs.
            Thing thing = tab.draggedItem;
            Caravan caravan = Find.WorldSelector.SingleSelectedObject as Caravan;
            if (thing == null || caravan == null) return false;
            try
            {
                var w = new ByteWriter();
                w.WriteByte((byte)op);
                SyncSerializer.Write(w, caravan);
                SyncSerializer.Write(w, thing);
                SyncSerializer.Write(w, p);
                Session.SendCommand(GearHandler, w.ToArray());
                // Clearing the drag state after sending keeps the tab from acting on the drop here
                // as well.
                tab.draggedItem = null;
                tab.droppedDraggedItem = false;
                return true;
            }
            catch (SyncSerializerException e)
            {
                PMPLog.WarningOnce("A caravan gear change could not be synced (" + e.Message +
                    "). It ran on this machine only, which may desync.", 27655);
                return false;
            }
        }

        private static void ExecGear(SyncCommand cmd, ByteReader r)
        {
            var op = (GearOp)r.ReadByte();
            Caravan caravan = SyncSerializer.Read(r) as Caravan;
            Thing thing = SyncSerializer.Read(r) as Thing;
            Pawn p = SyncSerializer.Read(r) as Pawn;
            // A command naming a destroyed caravan or item is dropped.
            if (caravan == null || caravan.Destroyed || thing == null || thing.Destroyed) return;
            // The tab reads the caravan from the world selection.
            var tab = new WITab_Caravan_Gear { draggedItem = thing };
            // A fresh tab holding the dragged item runs inside a selection scope that shows only
            // this caravan. An Equip command with no colonist does nothing.
            using (SelectionContext.Apply(new SelectionContext.Data { world = { caravan } }))
            {
                if (op == GearOp.Equip)
                {
                    if (p != null) tab.TryEquipDraggedItem(p);
                }
                else tab.MoveDraggedItemToInventory();
            }
        }

        private static bool SendTrade(TradeDeal deal)
        {
            try
            {
                var w = new ByteWriter();
                SyncSerializer.Write(w, TradeSession.trader);
                SyncSerializer.Write(w, TradeSession.playerNegotiator);
                w.WriteBool(TradeSession.giftMode);
                // Each row carries its type, the ids of its things on both sides
                // and the count chosen.
                var rows = deal.AllTradeables.Where(t => t != null && !t.IsCurrency && t.CountToTransfer != 0).ToList();
                w.WriteInt(rows.Count);
                foreach (Tradeable t in rows)
                {
                    w.WriteString(t.GetType().FullName);
                    var ids = (t.thingsColony ?? new List<Thing>()).Concat(t.thingsTrader ?? new List<Thing>())
                        .Where(x => x != null).Select(x => x.thingIDNumber).ToList();
                    w.WriteInt(ids.Count);
                    foreach (int id in ids) w.WriteInt(id);
                    w.WriteInt(t.CountToTransfer);
                }
                Session.SendCommand(TradeHandler, w.ToArray());
                return true;
            }
            catch (SyncSerializerException e)
            {
                PMPLog.WarningOnce("This trade could not be synced (" + e.Message +
                    "). It ran on this machine only, which may desync.", 27656);
                return false;
            }
        }

        private static void ExecTrade(SyncCommand cmd, ByteReader r)
        {
            ITrader trader = SyncSerializer.Read(r) as ITrader;
            Pawn negotiator = SyncSerializer.Read(r) as Pawn;
            bool giftMode = r.ReadBool();
            int n = r.ReadInt();
            var saved = new List<(string type, List<int> ids, int count)>();
            for (int i = 0; i < n; i++)
            {
                string type = r.ReadString();
                int k = r.ReadInt();
                var ids = new List<int>();
                for (int j = 0; j < k; j++) ids.Add(r.ReadInt());
                saved.Add((type, ids, r.ReadInt()));
            }
            // Every row is read before this check, so a skipped trade still leaves the reader at
            // the end of the command.
            if (trader == null || negotiator == null)
            { PMPLog.Warning("Trade skipped: the trader or negotiator no longer exists."); return; }

            // TradeSession is saved first and restored in finally, so a dialog open on this
            // machine keeps its own session.
            TradeStatics prior = TradeStatics.Capture();
            try
            {
                // The deal is set up again on this machine and the chosen counts
                // are applied to it by thing id.
                TradeSession.SetupWith(trader, negotiator, giftMode);
                TradeDeal deal = TradeSession.deal;
                if (deal == null) return;

                var byId = new Dictionary<int, Tradeable>();
                // Colony and trader things both map to their tradeable, matching how SendTrade
                // collected the ids.
                foreach (Tradeable t in deal.AllTradeables)
                    if (t != null)
                        foreach (Thing th in (t.thingsColony ?? new List<Thing>()).Concat(t.thingsTrader ?? new List<Thing>()))
                            if (th != null) byId[th.thingIDNumber] = t;

                // Rows without things are matched by type; rows whose things no
                // longer exist are left out.
                int missing = 0;
                foreach ((string type, List<int> ids, int count) in saved)
                {
                    Tradeable hit = null;
                    foreach (int id in ids) if (byId.TryGetValue(id, out hit)) break;
                    // A row sent without any thing ids falls back to the first tradeable of the
                    // same runtime type.
                    if (hit == null && ids.Count == 0)
                        hit = deal.AllTradeables.FirstOrDefault(t => t != null && t.GetType().FullName == type);
                    if (hit == null) { missing++; continue; }
                    int min = hit.GetMinimumToTransfer(), max = hit.GetMaximumToTransfer();
                    // The count is clamped to the rebuilt deal's limits, so a stack that shrank
                    // since sending transfers only what is left.
                    hit.ForceTo(Mathf.Clamp(count, Math.Min(min, max), Math.Max(min, max)));
                }
                if (missing > 0)
                    PMPLog.Message($"Trade: {missing} chosen item(s) no longer exist and were left out.");
                // After a completed trade the negotiator's caravan, if any, recaches its
                // inventory.
                if (deal.TryExecute(out bool traded) && traded)
                {
                    Caravan c = CaravanUtility.GetCaravan(negotiator);
                    if (c == null) return;
                    c.RecacheInventory();
                }
            }
            finally { prior.Restore(); }
        }

        /// <summary>Inside the deterministic context, on a machine not responsible
        /// for the view, the trade state the dialog's constructor sets up is
        /// restored afterwards.</summary>
        private static void TradeCtorPrefix(out TradeStatics? __state)
        {
            // A null state makes the finalizer do nothing. The session is saved only when lockstep
            // is active, inside the deterministic context, and the local machine is not
            // responsible.
            __state = !Lockstep.Active || !Lockstep.InDeterministic
                || ViewSwitch.LocalIsResponsible
                ? (TradeStatics?)null : TradeStatics.Capture();
        }

        private static Exception TradeCtorFinalizer(Exception __exception, TradeStatics? __state)
        {
            __state?.Restore();
            return __exception;
        }

        private static void RequestStock(Settlement_TraderTracker tracker)
        {
            Settlement s = tracker?.settlement;
            // HashSet.Add returns false for an id already requested, so a settlement sends one
            // stock command until ExecStock removes its id.
            if (s == null || !stockRequested.Add(s.ID)) return;
            var w = new ByteWriter();
            SyncSerializer.Write(w, s);
            Session.SendCommand(StockHandler, w.ToArray());
        }

        /// <summary>Outside the deterministic context, stock is requested as a
        /// command instead of generated here.</summary>
        private static bool RegenerateStockPrefix(Settlement_TraderTracker __instance)
        {
            // Outside an active, playing lockstep session, or inside the deterministic context,
            // stock is generated directly.
            if (!Lockstep.Active || Lockstep.InDeterministic || Current.ProgramState != ProgramState.Playing)
                return true;
            RequestStock(__instance);
            return false;
        }

        private static bool StockListPrefix(Settlement_TraderTracker __instance,
            ref List<Thing> __result)
        {
            // Stock that already exists is returned as usual. Only a missing list triggers a
            // request.
            if (!Lockstep.Active || Lockstep.InDeterministic || __instance.stock != null
                || Current.ProgramState != ProgramState.Playing)
                return true;
            RequestStock(__instance);
            __result = new List<Thing>();
            return false;
        }

        private static void ExecStock(SyncCommand cmd, ByteReader r)
        {
            Settlement s = SyncSerializer.Read(r) as Settlement;
            // The id is removed before the check, so a later read can request again. Stock is
            // generated only while it is still null, so a second command for the same settlement
            // does nothing.
            if (s != null) stockRequested.Remove(s.ID);
            if (s?.trader != null && s.trader.stock == null)
                s.trader.RegenerateStock();
        }
    }
}
