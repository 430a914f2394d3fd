/*
 * Sets up a fresh game with one player colony so a scripted session has something to play. It
 * creates the game and world, adds the player's settlement on tile 1 and generates a 50×50 map for
 * it. It then spawns three colonists and four stacks of ten items. Finally it switches to the
 * playing state and runs each game component's FinalizeInit and then StartedNewGame.
 * Host.newColony calls it and then runs one frame.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace ProgressionMP.Example
{
    // A new small colony, as the game's new-game does: a world with the player's settlement on
    // it, one map, three colonists and a few items.
    public static class NewColony
    {
        public static void Start()
        {
            var game = new Game();
            Current.Game = game;
            game.World = new World();
            var settlement = new Settlement { ID = 1, factionInt = Faction.OfPlayer, Name = "New Arrivals" };
            settlement.Tile = 1;
            game.World.worldObjects.Add(settlement);
            Map map = MapGenerator.GenerateMap(new IntVec3(50, 1, 50), settlement, null);
            var kind = DefDatabase<PawnKindDef>.GetNamed("Colonist");
            // The colonists stand on cells x 24, 25 and 26 at z 24.
            for (int i = 0; i < 3; i++)
                GenSpawn.Spawn(PawnGenerator.GeneratePawn(kind, Faction.OfPlayer), new IntVec3(24 + i, 0, 24), map);
            string[] items = { "Steel", "WoodLog", "MealSimple", "MedicineHerbal" };
            for (int i = 0; i < items.Length; i++)
            {
                Thing t = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(items[i]));
                t.stackCount = 10;
                // The four stacks go on cells x 24 to 27 at z 28, four rows north of the
                // colonists.
                GenSpawn.Spawn(t, new IntVec3(24 + i, 0, 28), map);
            }
            Current.ProgramState = ProgramState.Playing;
            Current.Root = new Root_Play();
            // Every component gets FinalizeInit before any component gets StartedNewGame.
            foreach (GameComponent c in game.components) c.FinalizeInit();
            foreach (GameComponent c in game.components) c.StartedNewGame();
        }
    }
}
