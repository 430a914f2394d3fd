// Stand-in of the game for this mod: the game's policy databases (Game fields), written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public partial class Game
    {
        public OutfitDatabase outfitDatabase = new OutfitDatabase();
        public FoodRestrictionDatabase foodRestrictionDatabase = new FoodRestrictionDatabase();
        public DrugPolicyDatabase drugPolicyDatabase = new DrugPolicyDatabase();
        public ReadingPolicyDatabase readingPolicyDatabase = new ReadingPolicyDatabase();
    }
}

namespace RimWorld
{
    public partial class OutfitDatabase : IExposable
    {
        /// <summary>
        /// The list starts empty and nothing here fills it, while the game gives a new game its
        /// starting apparel policies.
        /// </summary>
        public List<ApparelPolicy> outfits = new List<ApparelPolicy>();
        public List<ApparelPolicy> AllOutfits => outfits;
        public void ExposeData() => Scribe_Collections.Look(ref outfits, "outfits", LookMode.Deep);
    }

    public partial class FoodRestrictionDatabase : IExposable
    {
        public List<FoodPolicy> foodRestrictions = new List<FoodPolicy>();
        public List<FoodPolicy> AllFoodRestrictions => foodRestrictions;
        public void ExposeData() => Scribe_Collections.Look(ref foodRestrictions, "foodRestrictions", LookMode.Deep);
    }

    public partial class DrugPolicyDatabase : IExposable
    {
        public List<DrugPolicy> policies = new List<DrugPolicy>();
        public List<DrugPolicy> AllPolicies => policies;
        public void ExposeData() => Scribe_Collections.Look(ref policies, "policies", LookMode.Deep);
    }

    public partial class ReadingPolicyDatabase : IExposable
    {
        public List<ReadingPolicy> policies = new List<ReadingPolicy>();
        public List<ReadingPolicy> AllReadingPolicies => policies;
        public void ExposeData() => Scribe_Collections.Look(ref policies, "policies", LookMode.Deep);
    }
}
