// Stand-in for the game's spawn cards and card pools (RoR2.SpawnCard, CharacterSpawnCard, DirectorCard,
// DirectorCardCategorySelection, FamilyDirectorCardCategorySelection) and the hook class
// On.RoR2.DirectorCardCategorySelection: pools of cards by category, weighted for the director; a character card
// spawns as the director spawns it (its master on the monster team, the body standing on the point).
using System;
using System.Collections.Generic;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2
{
    public partial class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public bool sendOverNetwork;
        public HullClassification hullSize;
        public MapNodeGroup.GraphType nodeGraphType;
        public NodeFlags requiredFlags;
        public NodeFlags forbiddenFlags;
        public int directorCreditCost;
        public bool occupyPosition;
    }

    public partial class CharacterSpawnCard : SpawnCard
    {
        // The director's spawn of this card at a point on the ground: a master of the monster team, its body's feet on the point.
        public CharacterMaster DoSpawn(Vector3 position, Quaternion rotation)
        {
            var master = Instantiate(prefab).GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Monster;
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public partial class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public DirectorCore.MonsterSpawnDistance spawnDistance;
        public int minimumStageCompletions;

        /// <summary>
        /// Only the spawn card and the stage count are checked here, while the game's card also
        /// checks its required and forbidden unlockables.
        /// </summary>
        public bool IsAvailable() =>
            spawnCard && (!Run.instance || Run.instance.stageClearCount >= minimumStageCompletions);
    }

    public partial class DirectorCardCategorySelection : ScriptableObject
    {
        public partial struct Category
        {
            public string name;
            public DirectorCard[] cards;
            public float selectionWeight;
        }

        public Category[] categories = new Category[0];

        public int FindCategoryIndexByName(string categoryName)
        {
            for (int i = 0; i < categories.Length; i++)
                if (string.CompareOrdinal(categories[i].name, categoryName) == 0) return i;
            return -1;
        }

        public int AddCard(int categoryIndex, DirectorCard card)
        {
            if (categoryIndex < 0 || categoryIndex >= categories.Length) throw new ArgumentOutOfRangeException(nameof(categoryIndex));
            ref var cards = ref categories[categoryIndex].cards;
            if (cards == null) cards = new DirectorCard[0];
            Array.Resize(ref cards, cards.Length + 1);
            cards[cards.Length - 1] = card;
            return cards.Length - 1;
        }

        public void RemoveCardsThatFailFilter(Predicate<DirectorCard> predicate)
        {
            for (int i = 0; i < categories.Length; i++)
            {
                var kept = new List<DirectorCard>();
                foreach (var card in categories[i].cards ?? new DirectorCard[0])
                    if (predicate(card)) kept.Add(card);
                categories[i].cards = kept.ToArray();
            }
        }

        public float SumAllWeightsInCategory(Category category)
        {
            float sum = 0f;
            foreach (var card in category.cards ?? new DirectorCard[0])
                if (card != null && card.IsAvailable()) sum += card.selectionWeight;
            return sum;
        }

        // Each available card, weighted by its share of its category times the category's weight.
        public WeightedSelection<DirectorCard> GenerateDirectorCardWeightedSelection() =>
            global::On.RoR2.DirectorCardCategorySelection.Invoke_GenerateDirectorCardWeightedSelection(this);

        internal WeightedSelection<DirectorCard> GenerateDirectorCardWeightedSelection_Body()
        {
            var selection = new WeightedSelection<DirectorCard>();
            foreach (var category in categories)
            {
                float sum = SumAllWeightsInCategory(category);
                if (sum <= 0f) continue;
                float share = category.selectionWeight / sum;
                foreach (var card in category.cards)
                    if (card != null && card.IsAvailable()) selection.AddChoice(card, card.selectionWeight * share);
            }
            return selection;
        }
    }

    public partial class FamilyDirectorCardCategorySelection : DirectorCardCategorySelection
    {
    }
}

namespace On.RoR2
{
    public static partial class DirectorCardCategorySelection
    {
        public delegate global::RoR2.WeightedSelection<global::RoR2.DirectorCard> orig_GenerateDirectorCardWeightedSelection(global::RoR2.DirectorCardCategorySelection self);
        public delegate global::RoR2.WeightedSelection<global::RoR2.DirectorCard> hook_GenerateDirectorCardWeightedSelection(orig_GenerateDirectorCardWeightedSelection orig, global::RoR2.DirectorCardCategorySelection self);

        private static readonly List<hook_GenerateDirectorCardWeightedSelection> hooks = new List<hook_GenerateDirectorCardWeightedSelection>();
        public static event hook_GenerateDirectorCardWeightedSelection GenerateDirectorCardWeightedSelection { add => hooks.Add(value); remove => hooks.Remove(value); }

        internal static global::RoR2.WeightedSelection<global::RoR2.DirectorCard> Invoke_GenerateDirectorCardWeightedSelection(global::RoR2.DirectorCardCategorySelection self)
        {
            orig_GenerateDirectorCardWeightedSelection chain = HookChain.Build(hooks, (orig_GenerateDirectorCardWeightedSelection)(s => s.GenerateDirectorCardWeightedSelection_Body()), (hook, next) => s => hook(next, s));
            return chain(self);
        }
    }
}
