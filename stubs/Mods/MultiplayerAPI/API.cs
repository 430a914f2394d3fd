// Stand-in of the Multiplayer API for this mod: the attributes and the registration call with
// which a mod declares its sync points, as MultiplayerApiBridge reads them. The Multiplayer mod
// that would act on them is not here, so the registration call does nothing.
using System;

namespace Multiplayer.API
{
    [Flags]
    public enum SyncContext
    {
        None = 0,
        MapSelected = 2,
        WorldSelected = 4,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class SyncMethodAttribute : Attribute
    {
        public SyncContext context;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncFieldAttribute : Attribute
    {
    }

    public static class MP
    {
        public static void RegisterSyncMethod(Type type, string methodOrPropertyName)
        {
        }
    }
}
