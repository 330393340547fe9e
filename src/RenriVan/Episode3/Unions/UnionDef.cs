using UnityEngine;

namespace RenriVan.Episode3.Unions
{
    /// <summary>Pure data for one Trade Union. No behaviour, no engine state.</summary>
    public sealed class UnionDef
    {
        public readonly UnionType Type;        // engine identity — NEVER changes
        public readonly string    BaseName;    // canonical English name — stable reference frame
        /// <summary>
        /// A null or empty custom name restores the base name for display.
        /// </summary>
        public string             CustomName;  // player-set name; empty reads back as BaseName
        public readonly string    ShortName;
        public readonly string    Tagline;
        public readonly string    Description;
        public readonly string    ResourceFocus;
        public readonly bool      HoldsTerritory;
        public readonly Color     Color;
        public readonly string    ColorHex;
        /// <summary>Display + hall-reward item.</summary>
        public readonly string    EmblemItem;

        /// <summary>
        /// What everyone SEES. Falls back to <see cref="BaseName"/> whenever the player hasn't set
        /// one, so a union that never renamed itself displays exactly as it always did.
        /// </summary>
        public string Name => string.IsNullOrEmpty(CustomName) ? BaseName : CustomName;

        public UnionDef(UnionType type, string name, string shortName, string tagline,
                        string description, string resourceFocus, bool holdsTerritory,
                        string colorHex, string emblemItem = null)
        {
            Type           = type;
            BaseName       = name;
            ShortName      = shortName;
            Tagline        = tagline;
            Description    = description;
            ResourceFocus  = resourceFocus;
            HoldsTerritory = holdsTerritory;
            ColorHex       = colorHex;
            EmblemItem     = emblemItem;
            // An unparseable hex string falls back to white, while ColorHex keeps the raw text
            // used in rich-text tags.
            Color = ColorUtility.TryParseHtmlString(colorHex, out var c) ? c : Color.white;
        }

        public string ColoredName => $"<color={ColorHex}>{Name}</color>";
    }
}
