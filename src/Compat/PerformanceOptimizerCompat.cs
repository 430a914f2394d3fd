using System;
using System.Collections.Generic;
using HarmonyLib;
using Verse;

namespace ProgressionMP.Compat
{
    // Performance Optimizer replaces a long list of vanilla hot-path methods with its own
    // cached versions, some of which keep state (MoodThresholds.mentalBreakTreshold,
    // StatWorker.recipeMarketValues, the social-mode enums) that can go stale while a pawn or
    // the style dominance changes. The PCs refresh these caches at different times, so the
    // pawn makes different decisions. There is no switch for the caches, so the patches these
    // belong to are removed for the session.
    public sealed class PerformanceOptimizerCompat : CompatModule
    {
        // Every patch that can change a simulation decision.
        // The rest are layout and rendering paths.
        static readonly HashSet<string> SimulationAffecting = new HashSet<string>
        {
            "Optimization_CompOverseerSubject_CanGoFeral",
            "Optimization_Frame_WorkToBuild",
            "Optimization_GenCelestial_CurCelestialSunGlow",
            "Optimization_MoodThresholdExtensions_CurrentMoodThresholdFor",
            "Optimization_PawnUtility_IsInvisible",
            "Optimization_ForbidUtility_IsForbidden",
            "Optimization_Pawn_InteractionsTracker_CurrentSocialMode",
            "Optimization_HediffDef_PossibleToDevelopImmunityNaturally",
            "Optimization_StatWorker_MarketValue_CalculableRecipe",
            "Optimization_SkillRecord_LearnRateFactor",
            "Optimization_Precept_RoleSingle_RecacheActivity",
            "Optimization_Precept_RoleMulti_RecacheActivity",
            "Optimization_IdeoUtility_GetStyleDominance",
            "Optimization_WindManager_WindManagerTick",
            "Optimization_Plant_TickLong",
            "Optimization_JobGiver_ConfigurableHostilityResponse",
            "Optimization_MentalBreaker_BreakThresholdExtreme",
            "Optimization_Need_Beauty_CurrentInstantBeauty",
            "Optimization_PawnUtility_IsTeetotaler",
            "Optimization_QuestUtility_IsQuestLodger",
            "Optimization_ThoughtHandler_TotalMoodOffset",
            "Optimization_Misc", // mentalBreakTreshold as well
        };

        public override string Name => "Performance Optimizer";
        public override string PackageId => "Taranchuk.PerformanceOptimizer";

        /// <summary>
        /// One-shot for the whole game run. The patches are not restored when the session ends.
        /// </summary>
        bool done = false;
        int removed;

        public override void BeforeSessionSave()
        {
            if (done) return;
            done = true;

            // Patches are matched by Name against the set above. A name that matches nothing
            // removes nothing.
            removed = PatchQuarantine.Unpatch("PerformanceOptimizer", t => SimulationAffecting.Contains(t.Name));
            PMPLog.Message($"Performance Optimizer: turned off {removed} simulation-affecting patch(es) until the game restarts.");
        }

        /// <summary>
        /// null until the patches have been removed.
        /// </summary>
        public override string StatusLine => done ? $"Performance Optimizer: {removed} simulation caches off" : null;
    }
}
