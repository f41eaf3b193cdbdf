// Stand-in for the game's spawn director types (RoR2.HullClassification, HullMask, WeightedSelection,
// DirectorCore, ClassicStageInfo) and ViewablesCatalog.Node: the weighted selection the director draws from, made
// from the stage's monster pool (the host's) when the stage starts and when its cards are rebuilt.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public enum HullClassification { Human = 0, Golem = 1, BeetleQueen = 2, Count = 3 }

    [Flags]
    public enum HullMask { None = 0, Human = 1, Golem = 2, BeetleQueen = 4 }

    public partial class WeightedSelection<T>
    {
        public partial struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        private readonly List<ChoiceInfo> choicesList;
        public float totalWeight { get; private set; }
        public int Count => choicesList.Count;

        public WeightedSelection(int capacity = 8) { choicesList = new List<ChoiceInfo>(capacity); }

        public void AddChoice(T value, float weight) => AddChoice(new ChoiceInfo { value = value, weight = weight });

        public void AddChoice(ChoiceInfo choice)
        {
            choicesList.Add(choice);
            totalWeight += choice.weight;
        }

        public ChoiceInfo GetChoice(int i) => choicesList[i];

        // The choice at a point in [0, 1) of the total weight.
        public int EvaluateToChoiceIndex(float normalizedIndex)
        {
            if (choicesList.Count == 0) throw new InvalidOperationException("Cannot evaluate empty WeightedSelection.");
            float target = normalizedIndex * totalWeight, sum = 0f;
            for (int i = 0; i < choicesList.Count; i++)
            {
                sum += choicesList[i].weight;
                if (target < sum) return i;
            }
            return choicesList.Count - 1;
        }

        public T Evaluate(float normalizedIndex) => choicesList[EvaluateToChoiceIndex(normalizedIndex)].value;
    }

    public partial class DirectorCore : UnityEngine.MonoBehaviour
    {
        public enum MonsterSpawnDistance { Standard, Close, Far }
        public static DirectorCore instance { get; private set; }
        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public partial class ClassicStageInfo : UnityEngine.MonoBehaviour
    {
        public static ClassicStageInfo instance { get; private set; }
        public DirectorCardCategorySelection monsterCategories;
        public WeightedSelection<DirectorCard> monsterSelection { get; private set; }

        private void Awake() { instance = this; monsterCategories = Stubs.HostContent.StageMonsters(); }
        private void Start() => RebuildCards();
        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>
        /// Only the monster selection is rebuilt here, while the game's RebuildCards also builds
        /// the stage's interactable selection.
        /// </summary>
        public void RebuildCards() => monsterSelection = monsterCategories.GenerateDirectorCardWeightedSelection();
    }

    public static partial class ViewablesCatalog
    {
        public partial class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }
        }
    }
}
