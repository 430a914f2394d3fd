// Stand-in of Achtung!'s multiplayer support for this mod: the two getters its compatibility code patches.
using System.Runtime.CompilerServices;

namespace AchtungMod
{
    public static class MultiplayerSupport
    {
        // The mod's own multiplayer mode, off here: no Multiplayer API session runs.
        public static bool IsActive
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => false;
        }

        public static bool ShouldShowCommandFeedback
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => true;
        }
    }
}
