namespace RenriVan.Episode3.Unions
{
    /// <summary>
    /// The texts and the passive stat buff of each Trade Union. <see cref="UnionBuffManager"/>
    /// builds the "SE_AuroraUnion" status effect from <see cref="Configure"/> and
    /// <see cref="BuffSummary"/>; the selection panel shows the same texts.
    /// </summary>
    public static class UnionPerks
    {
        /// <summary>What membership grants, in one line: the perks the union's systems apply.</summary>
        public static string PerkSummary(UnionType union)
        {
            switch (union)
            {
                case UnionType.Lumber:   return "Union Crystals from wood gathered and trees felled on your land, and from planting.";
                case UnionType.Metal:    return "Union Crystals from ore and metal gathered on your land.";
                case UnionType.Marine:   return "Summon your own ship with /fleet; Union Crystals from sea goods gathered on your land.";
                case UnionType.Fortress: return "Monsters deal reduced damage to you on Fortified land; Union Crystals from stone and mining there.";
                case UnionType.Runner:   return "A rotating Hunt Biome with ×10 Capital and bounties, and a random Forsaken power every 15 minutes.";
                case UnionType.Boss:     return "No tribute at boss altars; Union Crystals for every boss brought down.";
                case UnionType.Thief:    return "Union Crystals from valuables gathered anywhere; no land to defend.";
                default:                 return "—";
            }
        }

        /// <summary>The passive buff, as written into the status effect's tooltip.</summary>
        public static string BuffSummary(UnionType union)
        {
            switch (union)
            {
                case UnionType.Lumber:   return "+50 carry weight";
                case UnionType.Metal:    return "+10% stamina regeneration";
                case UnionType.Marine:   return "+5% movement speed";
                case UnionType.Fortress: return "+5 armor";
                case UnionType.Runner:   return "+10% movement speed, -10% run stamina drain";
                case UnionType.Boss:     return "+10% health regeneration";
                case UnionType.Thief:    return "-25% noise, +25% stealth";
                default:                 return "";
            }
        }

        /// <summary>Item prefab whose icon is the buff's icon: the union's emblem.</summary>
        public static string IconItem(UnionType union)
        {
            return UnionRegistry.Get(union)?.EmblemItem ?? "Coins";
        }

        /// <summary>Writes the union's passive (as described by <see cref="BuffSummary"/>) into the effect.</summary>
        public static void Configure(SE_Stats stats, UnionType union)
        {
            if (stats == null) return;
            switch (union)
            {
                case UnionType.Lumber:   stats.m_addMaxCarryWeight = 50f; break;
                case UnionType.Metal:    stats.m_staminaRegenMultiplier = 1.1f; break;
                case UnionType.Marine:   stats.m_speedModifier = 0.05f; break;
                case UnionType.Fortress: stats.m_addArmor = 5f; break;
                case UnionType.Runner:   stats.m_speedModifier = 0.1f; stats.m_runStaminaDrainModifier = -0.1f; break;
                case UnionType.Boss:     stats.m_healthRegenMultiplier = 1.1f; break;
                case UnionType.Thief:    stats.m_noiseModifier = -0.25f; stats.m_stealthModifier = 0.25f; break;
            }
        }
    }
}
