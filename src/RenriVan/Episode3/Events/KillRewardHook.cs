/*
 * Grants kill rewards from a Harmony prefix on Character.Damage, before the hit is applied, by
 * treating a hit as lethal when its total damage is at least the target's remaining health. Only
 * hits by the local player on a living target qualify, and the target must be neither a Player nor
 * of the Players faction. Each target instance ID is paid once. A paid kill may earn surge coins
 * through CapitalApi while CapitalSurge is active, plus coin items from the CoinPerKill skill
 * bonus. Union Runners killing inside RotatingBiomeFocus.Current also get RunnerBounty's extra
 * drops and rolls. Every exception is swallowed, so a reward failure never stops the damage
 * itself.
 */
using System.Collections.Generic;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.SkillTree;
using RenriVan.Episode3.Unions;
using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3.Events
{
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class KillRewardHook
    {
        // Characters already paid for: later hits that also look lethal, before the first one's
        // damage shows in health or after resistance kept it alive, pay nothing more.
        private static readonly HashSet<int> Paid = new HashSet<int>();

        // Prefix gives the dying character (still alive here) + the killing HitData.
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || __instance == null || hit == null) return;
                if (__instance is Player) return;                                    // PvP out of scope
                if (__instance.GetFaction() == Character.Faction.Players) return;   // friendly faction guard
                if (hit.GetAttacker() != player) return;                            // local player's own blow
                if (__instance.IsDead()) return;                                    // already dead / being removed
                float dmg = hit.GetTotalDamage();
                // For example, with 30 health a 30-damage hit leaves 0, which is not above 0 and
                // counts as a kill. A 25-damage hit leaves 5 and returns here.
                if (dmg <= 0f || __instance.GetHealth() - dmg > 0f) return;         // this hit doesn't kill
                // HashSet.Add returns false when the ID is already present, so a second
                // lethal-looking hit on the same character exits here.
                if (!Paid.Add(__instance.GetInstanceID())) return;                  // this kill is paid already

                // Level is clamped to at least 1, so the level-based formulas below never fall
                // under their base values.
                int level = Mathf.Max(1, __instance.GetLevel());
                Vector3 pos = __instance.transform.position;

                // ---- Capital-surge kill bonus: flat coins per kill while the surge is active.
                if (CapitalSurge.Active)
                {
                    // For example, level 1 gives 10 coins and level 3 gives 10 + 6·2 = 22.
                    long surgeAmt = 10L + 6L * (level - 1);
                    CapitalApi.AwardMisc(player.GetPlayerName(), surgeAmt);
                }

                // ---- Coins-per-Kill node: add the profile's total flat bonus from SkillEffects ----
                int extra = SkillEffects.FlatBonus(CapitalApi.LocalProfile, SkillEffects.EffectKind.CoinPerKill);
                // Unlike the surge bonus, this bonus goes into the inventory as Coins items, and
                // only when the Coins prefab is found.
                if (extra > 0)
                {
                    var inv = player.GetInventory();
                    var coinPrefab = ObjectDB.instance?.GetItemPrefab("Coins");
                    if (inv != null && coinPrefab != null) inv.AddItem(coinPrefab.name, extra, 1, 0, 0L, "", false);
                }

                // Runner bounty only fires for Union Runner
                if (UnionMembership.GetUnion(player) != UnionType.Runner)
                {
                    // Non-Runners stop here, after the surge and skill bonuses have already been
                    // paid.
                    return;
                }

                // The biome is taken at the victim's position, not the player's.
                Heightmap.Biome biome = Heightmap.FindBiome(pos);
                bool isFocus = (biome == RotatingBiomeFocus.Current);
                if (!isFocus) return;

                RunnerBounty(player, biome, level, __instance);
            }
            catch { }
        }

        // Runner payout on the focused biome: drops the victim's drop list directly, then rolls
        // a coin jackpot and a curated gear find.
        private static void RunnerBounty(Player p, Heightmap.Biome biome, int level, Character victim)
        {
            try
            {
                // The drop list comes from the victim's own CharacterDrop; a failure here is
                // swallowed so the jackpot and gear rolls still happen.
                var cd = victim != null ? victim.GetComponent<CharacterDrop>() : null;
                if (cd != null)
                {
                    var list = cd.GenerateDropList();
                    if (list != null && list.Count > 0) CharacterDrop.DropItems(list, victim.GetCenterPoint(), 0.5f);
                }
            }
            catch { }

            // Without an inventory, neither the jackpot nor the gear find is rolled.
            var inv = p.GetInventory();
            if (inv == null) return;

            // The two rolls are independent (2.5% and 2%), so one kill can win both.
            const float JACKPOT_CHANCE = 0.025f;
            const float GEAR_CHANCE    = 0.02f;

            if (UnityEngine.Random.value < JACKPOT_CHANCE)
            {
                // Range(150, 1001) gives 150 to 1000 inclusive. At level 2 that becomes 200 to
                // 1050.
                int amt = UnityEngine.Random.Range(150, 1001) + (level * 25);
                AddByName(inv, "Coins", amt);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    $"<color=#FFD24D>★ RUNNER'S JACKPOT ★</color> +{amt} coins from the {Pretty(biome)} hunt!");
            }

            if (UnityEngine.Random.value < GEAR_CHANCE)
            {
                // Simple curated table per biome so the item matches what the biome lets you farm.
                string pool = RandomBiomeGear(biome);
                // The message is shown only when the picked prefab exists and was actually added.
                if (!string.IsNullOrEmpty(pool) && AddByName(inv, pool, 1))
                {
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                        $"<color=#9FE6FF>★ Runner's find:</color> {Localize(pool)}!");
                }
            }
        }

        /// <summary>
        /// Returns false when the prefab is not in ObjectDB or the amount is not positive; callers
        /// use this to decide whether to announce the item.
        /// </summary>
        private static bool AddByName(Inventory inv, string prefabName, int amount)
        {
            var prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
            if (prefab == null || amount <= 0) return false;
            inv.AddItem(prefab.name, amount, 1, 0, 0L, "", false);
            return true;
        }

        /// <summary>
        /// Meadows shares the bronze pool and Mistlands shares the Ashlands pool; any other biome
        /// falls back to bronze.
        /// </summary>
        private static string RandomBiomeGear(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Meadows: case Heightmap.Biome.BlackForest:
                    return PickFrom(BFtoPL_Bronze);
                case Heightmap.Biome.Swamp:
                    return PickFrom(SwampIron);
                case Heightmap.Biome.Mountain:
                    return PickFrom(MountainSilver);
                case Heightmap.Biome.Plains:
                    return PickFrom(PlainsBlackmetal);
                case Heightmap.Biome.Mistlands:
                case Heightmap.Biome.AshLands:
                    return PickFrom(Ashlands);
                default:
                    return PickFrom(BFtoPL_Bronze);
            }
        }

        private static string PickFrom(string[] pool)
        {
            // An empty pool yields null, which the caller treats as no find.
            return pool.Length == 0 ? null : pool[UnityEngine.Random.Range(0, pool.Length)];
        }

        // Prefab -> localized display name; falls back to the raw prefab id.
        private static string Localize(string prefab)
        {
            // The null-conditional chain yields null if any step is missing, and the raw prefab id
            // is then used.
            string token = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            try { return string.IsNullOrEmpty(token) ? prefab : Localization.instance.Localize(token); }
            catch { return prefab; }
        }

        /// <summary>
        /// Used only in the jackpot message; the listed biomes get spaced names and any other biome
        /// prints its enum name.
        /// </summary>
        private static string Pretty(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Meadows: return "Meadows";
                case Heightmap.Biome.BlackForest: return "Black Forest";
                case Heightmap.Biome.Swamp: return "Swamp";
                case Heightmap.Biome.Mountain: return "Mountain";
                case Heightmap.Biome.Plains: return "Plains";
                case Heightmap.Biome.Mistlands: return "Mistlands";
                case Heightmap.Biome.AshLands: return "Ashlands";
                default: return b.ToString();
            }
        }

        // Curated per-biome pools for the gear drop.
        private static readonly string[] BFtoPL_Bronze  = { "SwordBronze", "MaceBronze", "AtgeirBronze", "SpearBronze", "AxeBronze", "ShieldBronzeBuckler", "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "BowFineWood" };
        private static readonly string[] SwampIron      = { "SwordIron", "MaceIron", "AtgeirIron", "Battleaxe", "AxeIron", "ShieldIronTower", "ShieldIronBuckler", "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "BowHuntsman" };
        private static readonly string[] MountainSilver= { "SwordSilver", "MaceSilver", "SpearWolfFang", "FistFenrirClaw", "BattleaxeCrystal", "ShieldSilver", "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "BowDraugrFang" };
        private static readonly string[] PlainsBlackmetal={ "SwordBlackmetal", "MaceNeedle", "AtgeirBlackmetal", "KnifeBlackMetal", "ShieldBlackmetal", "ShieldBlackmetalTower", "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves" };
        private static readonly string[] Ashlands       = { "THSwordKrom", "SwordMistwalker", "AtgeirHimminAfl", "SledgeDemolisher", "SpearCarapace", "KnifeSkollAndHati", "ShieldCarapace", "ShieldCarapaceBuckler", "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CrossbowArbalest", "BowSpineSnap" };
    }
}
