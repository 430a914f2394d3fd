// Stand-in of the Vehicle Framework mod for this mod: vehicles with their seats, the seats assigned while a caravan
// forms, and vehicle caravans with their own path follower.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Vehicles.World;

namespace Vehicles
{
    public class VehiclePawn : Pawn
    {
        public List<VehicleRoleHandler> handlers = new List<VehicleRoleHandler>();
    }

    // One seat group of a vehicle and the pawns in it.
    public class VehicleRoleHandler
    {
        public int uniqueID;
        public VehiclePawn vehicle;
        public List<Pawn> occupants = new List<Pawn>();
    }

    public class AssignedSeat
    {
        public Pawn pawn;
        public VehicleRoleHandler handler;

        public AssignedSeat(Pawn pawn, VehicleRoleHandler handler)
        {
            this.pawn = pawn;
            this.handler = handler;
        }
    }

    // The seats chosen in the caravan form-up window, by pawn.
    public class SeatAssignments
    {
        public Dictionary<Pawn, AssignedSeat> pawnAssignment = new Dictionary<Pawn, AssignedSeat>();

        public void SetAssignment(AssignedSeat seat) => pawnAssignment[seat.pawn] = seat;

        // Drops the seats of pawns that are gone.
        public void UpdateVehicleAssignments()
        {
            foreach (Pawn pawn in pawnAssignment.Keys.Where(p => p.Destroyed).ToList()) pawnAssignment.Remove(pawn);
        }
    }

    public static class CaravanHelper
    {
        public static SeatAssignments assignedSeats = new SeatAssignments();
    }

    // Pawns with an assigned seat leave in their vehicles, as a vehicle caravan, and the window closes as on Send.
    [HarmonyPatch(typeof(Dialog_FormCaravan), nameof(Dialog_FormCaravan.TrySend))]
    public static class Patch_FormCaravanDialog
    {
        public static bool Prefix(Dialog_FormCaravan __instance, ref bool __result)
        {
            List<Pawn> pawns = __instance.transferables.Where(t => t.CountToTransfer > 0).SelectMany(t => t.things).OfType<Pawn>().ToList();
            List<AssignedSeat> seats = CaravanHelper.assignedSeats.pawnAssignment.Values.Where(s => pawns.Contains(s.pawn)).ToList();
            if (seats.Count == 0) return true;
            var caravan = new VehicleCaravan { Tile = __instance.startingTile };
            foreach (AssignedSeat seat in seats)
            {
                seat.handler.occupants.Add(seat.pawn);
                caravan.AddPawn(seat.handler.vehicle);
            }
            foreach (Pawn pawn in pawns) caravan.AddPawn(pawn);
            Find.WorldObjects.Add(caravan);
            __instance.Close(false);
            __result = true;
            return false;
        }
    }
}

namespace Vehicles.World
{
    public class VehicleCaravan : Caravan
    {
        public VehicleCaravan_PathFollower vehiclePather;

        public VehicleCaravan()
        {
            vehiclePather = new VehicleCaravan_PathFollower(this);
        }
    }

    public class VehicleCaravan_PathFollower
    {
        public VehicleCaravan caravan;
        public bool moving;
        public PlanetTile destTile = PlanetTile.Invalid;
        public CaravanArrivalAction arrivalAction;

        public VehicleCaravan_PathFollower(VehicleCaravan caravan)
        {
            this.caravan = caravan;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartPath(PlanetTile destTile, CaravanArrivalAction arrivalAction, bool repathImmediately = false, bool resetPauseStatus = true)
        {
            if (!destTile.Valid) return false;
            this.destTile = destTile;
            this.arrivalAction = arrivalAction;
            moving = true;
            return true;
        }
    }
}
