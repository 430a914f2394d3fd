using HarmonyLib;
using System;
using ProgressionMP.Sync;

namespace ProgressionMP.Compat
{
    // Achtung! has its own multiplayer mode. It is switched on for the session, so the
    // commands are the same on everyone and run through alike for every player. The command
    // feedback is only shown to the player who issued the command.
    public sealed class AchtungCompat : CompatModule
    {
        public override string Name => "Achtung!";
        public override string PackageId => "brrainz.achtung";

        public override void Init()
        {
            // Both lookups throw when missing, unlike the optional feedback getter below.
            var multiplayer = AccessTools.TypeByName("AchtungMod.MultiplayerSupport")
                ?? throw new Exception("AchtungMod.MultiplayerSupport not found");

            var isActive = AccessTools.PropertyGetter(multiplayer, "IsActive")
                ?? throw new Exception("MultiplayerSupport.IsActive not found");
            PMPMod.Harmony.Patch(isActive, prefix: new HarmonyMethod(typeof(AchtungCompat), nameof(Prefix_IsActive)));

            // Feedback is shown while no command executes, or to the player who issued it.
            var feedback = AccessTools.PropertyGetter(multiplayer, "ShouldShowCommandFeedback");
            if (feedback != null)
                PMPMod.Harmony.Patch(feedback, prefix: new HarmonyMethod(typeof(AchtungCompat), nameof(Prefix_Feedback)));
        }

        /// <summary>
        /// Outside a session the mod's own answer stands. In a session its multiplayer mode is
        /// always on.
        /// </summary>
        static bool Prefix_IsActive(ref bool __result)
        {
            if (!Session.InSession) return true;
            __result = true;
            return false;
        }

        static bool Prefix_Feedback(ref bool __result)
        {
            if (!Session.InSession) return true;
            // If player 2 issues a command, only the PC whose local id is 2 shows its feedback.
            // With no command executing, every PC shows it.
            __result = !Lockstep.ExecutingCommand || Lockstep.ExecutingPlayer == Session.LocalPlayerId;
            return false;
        }

        public override string StatusLine => Session.InSession ? "Achtung!: lockstep mode on" : null;
    }
}
