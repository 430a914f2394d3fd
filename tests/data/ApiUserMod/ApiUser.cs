// A test mod written for the Multiplayer mod: it declares its sync points with the Multiplayer API,
// one by the attribute (with the selection as its context) and one by the registration call.
using Multiplayer.API;
using Verse;

namespace ApiUser
{
    public class ApiUserMod : Mod
    {
        public ApiUserMod(ModContentPack content) : base(content)
        {
            MP.RegisterSyncMethod(typeof(ApiCounter), nameof(ApiCounter.Add));
        }
    }

    // A counter saved with the game, and a rename of the selected pawns.
    public class ApiCounter : GameComponent
    {
        [SyncField]
        public int count;

        public ApiCounter(Game game)
        {
        }

        public void Add(int n)
        {
            count += n;
            Log.Message($"ApiUserMod: count {count} at tick {Find.TickManager.TicksGame}");
        }

        [SyncMethod(context = SyncContext.MapSelected)]
        public static void RenameSelected(string name)
        {
            foreach (object o in Find.Selector.SelectedObjects)
            {
                if (o is Pawn p)
                {
                    p.Name = new NameSingle(name);
                    Log.Message($"ApiUserMod: renamed {p.thingIDNumber} to {name} at tick {Find.TickManager.TicksGame}");
                }
            }
        }

        public override void ExposeData()
        {
            Scribe_Values.Look(ref count, "count");
        }
    }
}
