using System.Runtime.CompilerServices;
using HarmonyLib;
using Verse;
using RimWorld;

namespace ProgressionMP.Sync;

/// Gear drag-and-drop and apparel 'prioritize wear' marks drift between peers
/// otherwise. Both are single setter calls with no gameplay code after them, so
/// re-executing the setter on peers is exact.
public static class GearSync
{
    public static void Init()
    {
        // The two static wrappers and the two tracker methods below become synced calls. The
        // wrappers are NoInlining so the JIT cannot inline them past the patch that makes them
        // synced.
        SyncMethods.Register(typeof(GearSync), nameof(DropFromInventory));
        SyncMethods.Register(typeof(GearSync), nameof(SetApparelForced));
        SyncMethods.Register(typeof(Pawn_InventoryTracker), nameof(Pawn_InventoryTracker.DropAllNearPawn));
        SyncMethods.Register(typeof(Pawn_InventoryTracker), nameof(Pawn_InventoryTracker.DropCount));
    }

    /// Drop from a pawn's inventory. Registered as a synced method, so it runs on every peer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DropFromInventory(Pawn pawn, Thing thing, int count, IntVec3 cell, ThingPlaceMode mode)
    {
        var inv = pawn?.inventory;
        if (inv == null || thing == null || thing.Destroyed || thing.def.destroyOnDrop)
            return;
        // These are checked again on each peer. A stale or repeated drop, or one whose pawn has
        // left the map, does nothing rather than acting on a thing the pawn no longer holds.
        if (!pawn.Spawned || !pawn.inventory.innerContainer.Contains(thing))
            return;
        // An invalid or off-map cell falls back to the pawn's own position.
        if (!cell.IsValid || !cell.InBounds(pawn.Map))
            cell = pawn.Position;
        // Zero, negative or oversized counts mean the whole stack. With a stack of 5, a count of 0
        // or of 7 both drop 5.
        if (count <= 0 || count > thing.stackCount)
            count = thing.stackCount;
        // The drop made here is not taken over again, also when this call runs locally because
        // it could not be sent.
        dropping = true;
        try { inv.innerContainer.TryDrop(thing, cell, pawn.Map, mode, count, out _, null, null); }
        finally { dropping = false; }
    }

    /// Set while DropFromInventory makes its own drop.
    static bool dropping;

    /// The pawn, if this UI drop is the pawn's inventory dropping a thing in that
    /// inventory. TryDrop also runs on containers, so the owner's type decides.
    static Pawn UIInventoryDrop(ThingOwner owner, Thing thing)
    {
        if (!Lockstep.ShouldIntercept || dropping || thing == null) return null;
        // Only a spawned pawn's inventory is taken over. Drops from other containers, or from a
        // pawn off the map, run as usual.
        if (owner?.Owner is not Pawn_InventoryTracker inv || inv.pawn == null || !inv.pawn.Spawned)
            return null;
        if (!owner.Contains(thing)) return null;
        return inv.pawn;
    }

    [HarmonyPatch(typeof(ThingOwner), nameof(ThingOwner.TryDrop),
        new[] { typeof(Thing), typeof(IntVec3), typeof(Map), typeof(ThingPlaceMode),
                typeof(int), typeof(Thing), typeof(System.Action<Thing, int>), typeof(System.Predicate<IntVec3>) },
        new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal,
                ArgumentType.Normal, ArgumentType.Out, ArgumentType.Normal, ArgumentType.Normal })]
    static class Patch_TryDropCount
    {
        static bool Prefix(ThingOwner __instance, Thing thing, IntVec3 dropLoc,
            ThingPlaceMode mode, int count, ref Thing resultingThing, ref bool __result)
        {
            var pawn = UIInventoryDrop(__instance, thing);
            if (pawn == null) return true;
            DropFromInventory(pawn, thing, count, dropLoc, mode);
            // The synced call does the drop, so the local caller is told nothing was dropped and
            // gets no resulting thing.
            resultingThing = null;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ThingOwner), nameof(ThingOwner.TryDrop),
        new[] { typeof(Thing), typeof(IntVec3), typeof(Map), typeof(ThingPlaceMode),
                typeof(Thing), typeof(System.Action<Thing, int>), typeof(System.Predicate<IntVec3>), typeof(bool) },
        new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal,
                ArgumentType.Out, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal })]
    static class Patch_TryDropAll
    {
        static bool Prefix(ThingOwner __instance, Thing thing, IntVec3 dropLoc,
            ThingPlaceMode mode, ref Thing lastResultingThing, ref bool __result)
        {
            var pawn = UIInventoryDrop(__instance, thing);
            if (pawn == null) return true;
            DropFromInventory(pawn, thing, 0, dropLoc, mode);
            lastResultingThing = null;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ITab_Pawn_Gear), "InterfaceDrop")]
    static class Patch_InterfaceDrop
    {
        static bool Prefix(ITab_Pawn_Gear __instance, Thing t)
        {
            if (!Lockstep.ShouldIntercept || t == null) return true;
            var pawn = __instance.SelPawnForGear;
            if (pawn?.inventory == null) return true;
            // Worn apparel and equipment keep the vanilla path; only a plain inventory
            // item routes through DropFromInventory.
            if (t is Apparel a && pawn.apparel != null && pawn.apparel.WornApparel.Contains(a))
                return true;
            if (t is ThingWithComps e && pawn.equipment != null && pawn.equipment.AllEquipmentListForReading.Contains(e))
                return true;
            if (!pawn.inventory.innerContainer.Contains(t)) return true;
            DropFromInventory(pawn, t, 0, pawn.Position, ThingPlaceMode.Near);
            return false;
        }
    }

    /// Pawn directly holding this thing, if any.
    public static Pawn OwnerPawn(Thing t) => t?.ParentHolder switch
    {
        Pawn_ApparelTracker at => at.pawn,
        Pawn_EquipmentTracker et => et.pawn,
        Pawn_InventoryTracker it => it.pawn,
        _ => null,
    };

    /// Sets the forced-wear mark. Registered as a synced method, so it runs on every peer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetApparelForced(Pawn pawn, Apparel apparel, bool forced)
    {
        var handler = pawn?.outfits?.forcedHandler;
        if (handler == null || apparel == null)
            return;
        // This lets Patch_SetForced pass the inner call through instead of sending it again. The
        // finally clears it even if SetForced throws.
        passthrough = true;
        try { handler.SetForced(apparel, forced); }
        finally { passthrough = false; }
    }

    static bool passthrough;

    /// Routes forced-wear changes on a pawn's own handler through SetApparelForced.
    [HarmonyPatch(typeof(OutfitForcedHandler), nameof(OutfitForcedHandler.SetForced))]
    static class Patch_SetForced
    {
        static bool Prefix(OutfitForcedHandler __instance, Apparel ap, bool forced)
        {
            if (passthrough || !Lockstep.ShouldIntercept || ap == null) return true;
            var owner = OwnerPawn(ap);
            // Only a change made on the wearer's own handler is synced. Apparel not held by a
            // pawn, or a change on another handler, keeps the vanilla call.
            if (owner?.outfits?.forcedHandler != __instance) return true;
            SetApparelForced(owner, ap, forced);
            return false;
        }
    }
}
