using HarmonyLib;
using Verse;

namespace ProgressionMP.Compat
{
    // Smart Speed adjusts the game speed on its own, at moments that can vary from PC to PC.
    // In a session the host sets the pace.
    public sealed class SmartSpeedCompat : CompatModule
    {
        public override string Name => "Smart Speed";
        public override string PackageId => "sarg.smartspeed";

        /// <summary>
        /// Nothing is patched here. The module only supplies its name, package id and status line.
        /// </summary>
        public override string StatusLine => "Smart Speed: host sets the pace";
    }
}
