using System;

namespace BriraVio.Data
{
    /// <summary>
    /// One rent (or unlock) objective of a territory: kill, gather or pay an amount of a target.
    /// </summary>
    [Serializable]
    public class TerritoryObjective
    {
        /// <summary>
        /// Kind of objective.
        /// </summary>
        public ObjectiveType Type { get; set; }

        /// <summary>
        /// Prefab to kill, gather or pay.
        /// </summary>
        public string TargetPrefab { get; set; }

        /// <summary>
        /// Target name (for display).
        /// </summary>
        public string TargetDisplayName { get; set; }

        /// <summary>
        /// Amount needed to complete the objective.
        /// </summary>
        public int RequiredAmount { get; set; }

        /// <summary>
        /// Amount done so far.
        /// </summary>
        public int CurrentAmount { get; set; }

        /// <summary>
        /// Whether this objective unlocks the territory rather than pays its rent.
        /// </summary>
        public bool IsForUnlock { get; set; }

        /// <summary>
        /// Biome the target was picked from.
        /// </summary>
        public Heightmap.Biome SourceBiome { get; set; }

        /// <summary>
        /// Check if the required amount has been reached.
        /// </summary>
        public bool IsComplete
        {
            get { return CurrentAmount >= RequiredAmount; }
        }

        /// <summary>
        /// Create an empty objective.
        /// </summary>
        public TerritoryObjective()
        {
        }

        /// <summary>
        /// Create an objective with values.
        /// </summary>
        /// <param name="type">Kind of objective.</param>
        /// <param name="targetPrefab">Prefab to kill, gather or pay.</param>
        /// <param name="targetDisplayName">Target name for display.</param>
        /// <param name="requiredAmount">Amount needed.</param>
        /// <param name="isForUnlock">Whether it unlocks the territory.</param>
        /// <param name="sourceBiome">Biome the target was picked from.</param>
        public TerritoryObjective(ObjectiveType type, string targetPrefab, string targetDisplayName, int requiredAmount, bool isForUnlock, Heightmap.Biome sourceBiome)
        {
            Type = type;
            TargetPrefab = targetPrefab;
            TargetDisplayName = targetDisplayName;
            RequiredAmount = requiredAmount;
            IsForUnlock = isForUnlock;
            SourceBiome = sourceBiome;
        }

        /// <summary>
        /// Get a line describing the objective and its progress, e.g. "Kill Boars: 2/5".
        /// </summary>
        public string GetDescription()
        {
            string verb;
            switch (Type)
            {
                case ObjectiveType.KillMonsters: verb = "Kill"; break;
                case ObjectiveType.GatherResources: verb = "Gather"; break;
                default: verb = "Pay"; break;
            }
            return $"{verb} {TargetDisplayName}: {Math.Min(CurrentAmount, RequiredAmount)}/{RequiredAmount}";
        }
    }
}
