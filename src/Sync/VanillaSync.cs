/*
 * Registers RimWorld player actions with SyncMethods and CommandHandlers: time speed, drafting,
 * ordered jobs, forbidding, work priorities, schedules, policies, bill edits, storage priority and
 * pawn or role assignments. Init does all the registration and also calls the gear and styling
 * Init methods. Adding a bill takes a separate path. A Harmony prefix on BillStack.AddBill
 * serializes the stack, recipe, precept and repeat mode and sends them as a "bill.add" command.
 * ExecuteAddBill then reads those values back in the same order and builds the bill.
 */
using System;
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using ProgressionMP.Net;

namespace ProgressionMP.Sync
{
    public static class VanillaSync
    {
        /// <summary>
        /// The prefix sends under this name and Init registers ExecuteAddBill under it, so both
        /// sides must use the same string.
        /// </summary>
        const string AddBillHandler = "bill.add";

        public static void Init()
        {
            ModWindowWatch.RegisterSerializers();
            SyncMethods.RegisterSetter(typeof(TickManager), nameof(TickManager.CurTimeSpeed));
            SyncMethods.Register(typeof(TickManager), nameof(TickManager.TogglePaused));
            SyncMethods.Register(typeof(TickManager), nameof(TickManager.Pause));

            SyncMethods.RegisterSetter(typeof(Pawn_DraftController), nameof(Pawn_DraftController.Drafted));
            SyncMethods.RegisterSetter(typeof(Pawn_DraftController), nameof(Pawn_DraftController.FireAtWill));

            SyncMethods.Register(typeof(Pawn_JobTracker), nameof(Pawn_JobTracker.TryTakeOrderedJob));
            SyncMethods.Register(typeof(Pawn_JobTracker), nameof(Pawn_JobTracker.TryTakeOrderedJobPrioritizedWork));

            SyncMethods.RegisterSetter(typeof(CompForbiddable), nameof(CompForbiddable.Forbidden));
            SyncMethods.Register(typeof(Pawn_WorkSettings), nameof(Pawn_WorkSettings.SetPriority));
            SyncMethods.Register(typeof(Pawn_TimetableTracker), nameof(Pawn_TimetableTracker.SetAssignment));

            // Outfit / food / drug / reading / area / master selection (setters)
            TrySetter(typeof(Pawn_OutfitTracker), nameof(Pawn_OutfitTracker.CurrentApparelPolicy));
            TrySetter(typeof(Pawn_FoodRestrictionTracker), nameof(Pawn_FoodRestrictionTracker.CurrentFoodPolicy));
            TrySetter(typeof(Pawn_DrugPolicyTracker), nameof(Pawn_DrugPolicyTracker.CurrentPolicy));
            TrySetter(typeof(Pawn_ReadingTracker), nameof(Pawn_ReadingTracker.CurrentPolicy));
            TrySetter(typeof(Pawn_PlayerSettings), nameof(Pawn_PlayerSettings.AreaRestrictionInPawnCurrentMap));
            TrySetter(typeof(Pawn_PlayerSettings), nameof(Pawn_PlayerSettings.Master));

            // Bill list order / removal
            SyncMethods.Register(typeof(BillStack), nameof(BillStack.Delete));
            SyncMethods.Register(typeof(BillStack), nameof(BillStack.Reorder));
            CommandHandlers.Register(AddBillHandler, ExecuteAddBill);

            // Storage settings priority setter
            TrySetter(typeof(StorageSettings), nameof(StorageSettings.Priority));

            GearSync.Init();
            StylingSync.Init();

            // Pawn assignment hierarchies (assignable comps, ideology roles)
            RegisterHierarchy(typeof(CompAssignableToPawn), nameof(CompAssignableToPawn.TryAssignPawn), nameof(CompAssignableToPawn.TryUnassignPawn));
            RegisterHierarchy(typeof(Precept_Role), nameof(Precept_Role.Assign), nameof(Precept_Role.Unassign));
        }

        /// <summary>
        /// Walks the root type and every subclass, and registers each declared method whose name is
        /// in names, that is not abstract and that SyncMethods.CanSync accepts.
        /// </summary>
        static void RegisterHierarchy(Type root, params string[] names)
        {
            foreach (var t in root.AllSubclasses().Prepend(root))
            {
                // Methods on open generic types cannot be invoked without type arguments, so those
                // types are skipped.
                if (t.ContainsGenericParameters) continue;
                // Only declared methods are taken, so an override is registered on the subclass
                // that defines it and not again through its base.
                foreach (var m in AccessTools.GetDeclaredMethods(t))
                    if (names.Contains(m.Name) && !m.IsAbstract
                        && SyncMethods.CanSync(m)) SyncMethods.Register(m);
            }
        }

        /// <summary>
        /// Registers the property only when it has a setter. A read-only or absent property is
        /// skipped without an error.
        /// </summary>
        static void TrySetter(Type t, string prop)
        {
            if (AccessTools.PropertySetter(t, prop) != null) SyncMethods.RegisterSetter(t, prop);
        }

        static void ExecuteAddBill(SyncCommand cmd, ByteReader r)
        {
            // The read order must match the argument order of WriteArgs in the prefix: stack,
            // recipe, precept, repeat mode.
            var stack = SyncSerializer.Read(r, null) as BillStack;
            var recipe = SyncSerializer.Read(r, null) as RecipeDef;
            var precept = SyncSerializer.Read(r, null) as Precept_ThingStyle;
            var repeat = SyncSerializer.Read(r, null) as BillRepeatModeDef;
            // Precept and repeat mode may be null. Without a stack or recipe, the command is
            // dropped.
            if (stack == null || recipe == null) return;
            var bill = BillUtility.MakeNewBill(recipe, precept);
            // The repeat mode applies only to production bills. Other bill types keep their
            // default.
            if (repeat != null && bill is Bill_Production bp) bp.repeatMode = repeat;
            stack.AddBill(bill);
        }

        [HarmonyPatch(typeof(BillStack), nameof(BillStack.AddBill))]
        static class Patch_AddBill
        {
            static bool Prefix(BillStack __instance, Bill bill)
            {
                // Returning true runs the original AddBill locally, which happens when not
                // intercepting or when the bill has no recipe.
                if (!Lockstep.ShouldIntercept || bill?.recipe == null) return true;
                try
                {
                    var data = SyncSerializer.WriteArgs(__instance, bill.recipe, bill.precept, (bill as Bill_Production)?.repeatMode);
                    Session.SendCommand(AddBillHandler, data);
                    // Returning false skips the local add, so the bill appears only when the
                    // command is executed.
                    return false;
                }
                catch (SyncSerializerException e) { PMPLog.Warning("Could not sync new bill: " + e.Message); return true; }
            }
        }
    }
}
