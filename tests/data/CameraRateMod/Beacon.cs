// Test mod: a beacon that counts its interval ticks. Its tick rate reads the camera as some mods' rate
// getters do: every tick while the camera sees it, else every fifth. In a session it must count alike on
// every machine.
using Verse;

namespace CameraRateMod
{
    public class Beacon : ThingWithComps
    {
        public int intervals;

        public override int UpdateRateTicks => Find.CameraDriver.CurrentViewRect.Contains(Position) ? 1 : 5;

        public override void TickInterval(int delta) => intervals++;
    }
}
