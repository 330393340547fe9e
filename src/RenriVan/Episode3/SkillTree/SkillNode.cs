using System;
using RenriVan.Episode3.Unions;

namespace RenriVan.Episode3.SkillTree
{
    /// <summary>
    /// One node in the Septagon constellation skill tree.
    /// </summary>
    [Serializable]
    public sealed class SkillNode
    {
        /// <summary>
        /// Stable key that unlock lists and Prereqs refer to.
        /// </summary>
        public string Id;              // "where_were_going"
        public string Name;            // "Where we're going"
        /// <summary>
        /// Effect numbers and resource names are parsed from this text, so rewording it changes
        /// gameplay.
        /// </summary>
        public string Description;     // effect text the skill effects are parsed from
        public int Tier;               // selection tier
        public int Cost;               // base cost
        public string[] Prereqs;       // other node IDs that gate this one
        public UnionType Union;        // which union arc this node belongs to
        public string IconItem;        // Valheim prefab used as the icon
        /// <summary>
        /// Ring 0 is the center, 1 to 3 are union arcs and 4 is the neutral outer ring.
        /// </summary>
        public int Ring;               // 0 center, 1/2/3 union arc, 4 neutral outer
        public float Lane;             // angular lane
        public bool Giant;             // large glyph cell
        public bool IsCenter;          // THE ONE center star
        public bool IsCompanion;       // companion-ring node
        public string CompanionPrefab; // companion prefab name when IsCompanion

        /// <summary>Position on the constellation grid.</summary>
        public float X;
        public float Y;

        public SkillNode(string id, string name, string description, int tier,
            int cost, UnionType union, string[] prereqs = null,
            string iconItem = null)
        {
            Id = id;
            Name = name;
            Description = description;
            Tier = tier;
            Cost = cost;
            Union = union;
            // Never null after construction, so callers can enumerate it directly.
            Prereqs = prereqs ?? Array.Empty<string>();
            IconItem = iconItem;
        }
    }
}
