/*
 * Turns skill-node Description text into numbers and applies them to the local player through
 * Harmony patches. SkillEffects walks the node IDs in a CapitalProfile's UnlockedSkills, fetches
 * each node from SkillTreeRegistry and matches phrases in its lowercased Description. It sums
 * percentages as fractions (Bonus) or whole amounts (FlatBonus), and pays gather-yield nodes out
 * as union-vault deposits. SkillEffectsPatch holds the hooks: most check that the player involved
 * is the local one, query the sums from CapitalApi.LocalProfile on every call, and scale or offset
 * the game's value. Extra inventory rows work by rewriting Inventory's private m_height on load
 * and every frame.
 */
using System;
using System.Text.RegularExpressions;
using RenriVan.Episode3.Capital;
using RenriVan.Episode3.Unions;
using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3.SkillTree
{
    /// <summary>
    /// Single source of truth for mapping a skill node to its numeric effect,
    /// parsed from the node's Description. Each Harmony patch calls
    /// <see cref="Bonus"/> / <see cref="FlatBonus"/> on the relevant hook.
    /// </summary>
    public static class SkillEffects
    {
        /// <summary>
        /// CarryWeight, InventoryRows and CoinPerKill are read only by KindFlat and always give 0
        /// from Bonus; every other kind is read only by KindPercent and gives 0 from FlatBonus.
        /// </summary>
        public enum EffectKind
        {
            MoveSpeed,        // +%
            SwimSpeed,        // +%
            SprintCost,       // -%
            StaminaRegen,     // +%
            BowDmg,           // +% (ItemData bow damage)
            TreeDmg,          // +% (TreeBase.Damage)
            BossDmg,          // +% (Character.Damage vs boss)
            CarryWeight,      // +flat kg
            FallDmg,          // -%
            Durability,       // +%
            SneakNoise,       // -% (Character.GetNoiseRange)
            BossStagger,      // +% (HitData.m_staggerMultiplier vs boss)
            SellBonus,        // +%
            BossSummonCost,   // -%
            InventoryRows,    // +rows (see InvWindowResize)
            CoinPerKill,      // +flat coin
        }

        /// <summary>
        /// Matches a literal plus sign, digits and a percent sign, e.g. "+15%", with the digits in
        /// group 1; only the first match in a description is used.
        /// </summary>
        private static readonly Regex PctRx = new Regex(@"\+(\d+)%", RegexOptions.Compiled);
        /// <summary>
        /// Starts far in the past so the first yield effect plays; PlayYieldVfx then throttles to
        /// one effect every 1.5 s.
        /// </summary>
        private static float _lastVfxTime = -99f;

        /// <summary>Reads a gather-yield node: its "+N%" and the resource prefab
        /// named in the Description.</summary>
        public static bool TryGetYield(SkillNode n, out string prefab, out float fraction)
        {
            prefab = null;
            fraction = 0f;
            if (n == null || string.IsNullOrEmpty(n.Description)) return false;
            var m = PctRx.Match(n.Description);
            if (!m.Success) return false;
            // A number too large for int, or a zero percentage, rejects the node.
            if (!int.TryParse(m.Groups[1].Value, out var pct) || pct <= 0) return false;
            string d = n.Description.ToLowerInvariant();
            // Each test is a substring test and the first hit wins, so "fine wood" and "core wood"
            // are checked before plain "wood"; a description naming two resources maps to
            // whichever comes first in this chain.
            if (d.Contains("fine wood")) prefab = "FineWood";
            else if (d.Contains("core wood")) prefab = "RoundLog";
            else if (d.Contains("wood")) prefab = "Wood";
            else if (d.Contains("resin")) prefab = "Resin";
            else if (d.Contains("copper")) prefab = "CopperOre";
            else if (d.Contains("tin")) prefab = "TinOre";
            else if (d.Contains("silver")) prefab = "SilverOre";
            else if (d.Contains("iron")) prefab = "Iron";
            else if (d.Contains("coal")) prefab = "Coal";
            else if (d.Contains("grausten")) prefab = "Grausten";
            else if (d.Contains("stone")) prefab = "Stone";
            else if (d.Contains("chitin")) prefab = "Chitin";
            else if (d.Contains("fish")) prefab = "FishRaw";
            else if (d.Contains("serpent")) prefab = "SerpentMeat";
            else if (d.Contains("pelt") || d.Contains("hides")) prefab = "DeerHide";
            else if (d.Contains("berries") || d.Contains("mushroom")) prefab = "Raspberry";
            else return false;
            // Example: "+20% copper" yields prefab CopperOre and fraction 0.2.
            fraction = pct / 100f;
            return true;
        }

        /// <summary>Sums the yield fraction of every unlocked node for the prefab.</summary>
        public static float YieldFractionFor(CapitalProfile prof, string prefab)
        {
            if (prof?.UnlockedSkills == null || string.IsNullOrEmpty(prefab)) return 0f;
            float sum = 0f;
            // Nodes for the same prefab add up: two unlocked +10% wood nodes return 0.2.
            foreach (var id in prof.UnlockedSkills)
            {
                var n = SkillTreeRegistry.Get(id);
                if (n != null && TryGetYield(n, out var p, out var f) && p == prefab) sum += f;
            }
            return sum;
        }

        /// <summary>Deposits the bonus share of a gathered stack into the union
        /// vault (fractional part rolled). Returns the amount deposited.</summary>
        public static int ApplyGatherBonus(Player player, string prefab, int stack)
        {
            if (player == null || string.IsNullOrEmpty(prefab) || stack <= 0) return 0;
            var union = UnionMembership.GetUnion(player);
            if (union == UnionType.None) return 0;
            var prof = CapitalApi.LocalProfile;
            float frac = YieldFractionFor(prof, prefab);
            if (frac <= 0f) return 0;
            // The bonus is the whole part of stack × fraction, plus one more item with probability
            // equal to the remainder: a stack of 7 at 0.25 gives 1.75, so 1 item always and a
            // second one 75% of the time.
            float exact = stack * frac;
            int bonus = Mathf.FloorToInt(exact);
            if (UnityEngine.Random.value < exact - bonus) bonus++;
            if (bonus <= 0) return 0;
            // If no Episode3Manager instance exists, the deposit is skipped but the effect and the
            // message still show.
            Episode3Manager.Instance?.DepositToVault(player.GetPlayerName(), prefab, bonus);
            PlayYieldVfx(player.transform.position + Vector3.up);
            var def = UnionRegistry.Get(union);
            // Falls back to a fixed colour when the union has no registry entry.
            string color = def != null ? def.ColorHex : "#9FE0A0";
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                $"<color={color}>+{bonus} {prefab}</color> to the union vault");
            return bonus;
        }

        private static void PlayYieldVfx(Vector3 pos)
        {
            // The timer is reset before the prefab lookup, so a failed lookup also blocks effects
            // for the next 1.5 s.
            if (Time.time - _lastVfxTime < 1.5f) return;
            _lastVfxTime = Time.time;
            try
            {
                var prefab = ZNetScene.instance?.GetPrefab("fx_GP_Player");
                if (prefab == null) return;
                // Spawn under an inactive holder so the network components can be
                // stripped before the effect wakes up.
                var holder = new GameObject("_yieldfx");
                holder.SetActive(false);
                var fx = UnityEngine.Object.Instantiate(prefab, holder.transform);
                fx.transform.position = pos;
                // DestroyImmediate, rather than Destroy, removes these components at once, before
                // the SetActive(true) below would wake them.
                foreach (var nv in fx.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(nv);
                foreach (var st in fx.GetComponentsInChildren<ZSyncTransform>(true)) UnityEngine.Object.DestroyImmediate(st);
                foreach (var sa in fx.GetComponentsInChildren<ZSyncAnimation>(true)) UnityEngine.Object.DestroyImmediate(sa);
                // Detaching first lets the holder be deleted at once while the effect lives on and
                // removes itself after 5 s.
                fx.transform.SetParent(null);
                UnityEngine.Object.DestroyImmediate(holder);
                fx.SetActive(true);
                UnityEngine.Object.Destroy(fx, 5f);
            }
            catch { }
        }

        /// <summary>Walks every unlocked node the profile has and sums the
        /// matching percentage effect.</summary>
        public static float Bonus(CapitalProfile prof, EffectKind kind)
        {
            // Percentages from all unlocked nodes add linearly and come back as a fraction: +10%
            // and +15% move speed nodes give 0.25. Unknown IDs are skipped, and a null profile or
            // list gives 0.
            if (prof?.UnlockedSkills == null) return 0f;
            float sum = 0f;
            foreach (var id in prof.UnlockedSkills)
            {
                var n = SkillTreeRegistry.Get(id);
                if (n == null) continue;
                sum += KindPercent(n.Description, kind) / 100f;
            }
            return sum;
        }

        /// <summary>
        /// The flat counterpart of Bonus sums whole-number amounts, such as carry kilograms,
        /// inventory rows or coins per kill, over all unlocked nodes.
        /// </summary>
        public static int FlatBonus(CapitalProfile prof, EffectKind kind)
        {
            if (prof?.UnlockedSkills == null) return 0;
            int sum = 0;
            foreach (var id in prof.UnlockedSkills)
            {
                var n = SkillTreeRegistry.Get(id);
                if (n == null) continue;
                sum += KindFlat(n.Description, kind);
            }
            return sum;
        }

        private static int KindPercent(string desc, EffectKind kind)
        {
            if (string.IsNullOrEmpty(desc)) return 0;
            // Phrases are matched in lowercase, so the Description's capitalisation does not
            // matter.
            string d = desc.ToLowerInvariant();
            bool isMatch = false;
            switch (kind)
            {
                case EffectKind.MoveSpeed: isMatch = d.Contains("movement speed") || d.Contains("move speed"); break;
                case EffectKind.SwimSpeed: isMatch = d.Contains("swim speed"); break;
                // Any description that mentions both sprint and stamina counts, as well as the
                // exact phrase.
                case EffectKind.SprintCost: isMatch = d.Contains("sprinting costs") || (d.Contains("sprint") && d.Contains("stamina")); break;
                case EffectKind.StaminaRegen: isMatch = d.Contains("stamina regen"); break;
                case EffectKind.BowDmg: isMatch = d.Contains("bow damage"); break;
                case EffectKind.TreeDmg: isMatch = d.Contains("damage to trees") || d.Contains("tree damage"); break;
                case EffectKind.BossDmg: isMatch = d.Contains("damage to bosses") || d.Contains("damage dealt to bosses"); break;
                case EffectKind.FallDmg: isMatch = d.Contains("fall damage"); break;
                // Any description containing "durability" matches, whatever else it says.
                case EffectKind.Durability: isMatch = d.Contains("durability"); break;
                case EffectKind.SneakNoise: isMatch = d.Contains("sneaking noise") || d.Contains("sneak noise"); break;
                case EffectKind.BossStagger: isMatch = d.Contains("stagger bosses"); break;
                case EffectKind.SellBonus: isMatch = d.Contains("sell to traders"); break;
                case EffectKind.BossSummonCost: isMatch = d.Contains("summon materials cost"); break;
            }
            // The value is the first number followed by % anywhere in the text, with no plus sign
            // required: "sneaking noise -20%" gives 20. Patches that reduce a value subtract this
            // amount themselves.
            return isMatch ? ExtractPct(d) : 0;
        }

        private static int KindFlat(string desc, EffectKind kind)
        {
            if (string.IsNullOrEmpty(desc)) return 0;
            if (kind == EffectKind.CarryWeight)
            {
                // Case-insensitive: "Carry +25 kg" returns 25. No match, or a number too large for
                // int, gives 0.
                var m = Regex.Match(desc, @"carry \+(\d+)", RegexOptions.IgnoreCase);
                return m.Success && int.TryParse(m.Groups[1].Value, out var w) ? w : 0;
            }
            if (kind == EffectKind.InventoryRows)
            {
                // Example: "+2 inventory rows" matches on its "+2 inventory row" prefix and
                // returns 2.
                var m = Regex.Match(desc, @"\+(\d+) inventory row", RegexOptions.IgnoreCase);
                return m.Success && int.TryParse(m.Groups[1].Value, out var r) ? r : 0;
            }
            if (kind == EffectKind.CoinPerKill)
            {
                var m = Regex.Match(desc, @"kills drop \+(\d+) coin", RegexOptions.IgnoreCase);
                return m.Success && int.TryParse(m.Groups[1].Value, out var c) ? c : 0;
            }
            return 0;
        }

        private static int ExtractPct(string desc)
        {
            var m = Regex.Match(desc, @"(\d+)%");
            return m.Success && int.TryParse(m.Groups[1].Value, out var p) ? p : 0;
        }
    }

    /// <summary>All skill effect patches. Clamp01 on reductions keeps
    /// results sane even if a Description goes past 100%.</summary>
    public static class SkillEffectsPatch
    {
        /// <summary>
        /// Reading the profile on each call means every effect follows whatever profile and unlocks
        /// LocalProfile returns at that moment.
        /// </summary>
        private static CapitalProfile L() => CapitalApi.LocalProfile;

        public const int BaseInvHeight = 4;   // vanilla Inventory m_height
        /// <summary>
        /// Caps the rows a profile can add; Player.Load opens the inventory to 4 + 6 = 10 rows
        /// before saved items are read.
        /// </summary>
        public const int MaxBonusRows = 6;

        /// <summary>
        /// Also false when a non-Player was cast to null, which is how the Character and Humanoid
        /// patches leave creatures out.
        /// </summary>
        private static bool IsLocal(Player p) =>
            p != null && p == Player.m_localPlayer;

        /// <summary>
        /// Lazily resolved reflection handle for Inventory's private m_height. While it is null the
        /// lookup is retried on each call, and the inventory patches return early.
        /// </summary>
        private static System.Reflection.FieldInfo _hField;
        private static System.Reflection.FieldInfo InvHeightField()
        {
            if (_hField == null) _hField = AccessTools.Field(typeof(Inventory), "m_height");
            return _hField;
        }

        // ---- Move speed: scale the jog/run accessors -------

        /// <summary>Scale Player.GetJogSpeedFactor by (1 + sum of +%) for the
        /// local player.</summary>
        [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
        public static class Patch_Jog
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (!IsLocal(__instance)) return;
                // Example: +10% and +5% move speed nodes multiply the jog factor by 1.15.
                __result *= 1f + SkillEffects.Bonus(L(), SkillEffects.EffectKind.MoveSpeed);
            }
        }

        /// <summary>Mirror jog for running so the speed skill is consistent
        /// whether sprint or walk is used.</summary>
        [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
        public static class Patch_Run
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (!IsLocal(__instance)) return;
                __result *= 1f + SkillEffects.Bonus(L(), SkillEffects.EffectKind.MoveSpeed);
            }
        }

        // ---- Carry weight: flat kg added to the capacity --------------------------------------

        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        public static class Patch_Carry
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (!IsLocal(__instance)) return;
                // Flat kilograms are added after the game's own calculation: a node with carry +50
                // raises 300 to 350.
                __result += SkillEffects.FlatBonus(L(), SkillEffects.EffectKind.CarryWeight);
            }
        }

        // ---- Noise (sneaking) -----------------------------------------------------------------

        [HarmonyPatch(typeof(Character), "GetNoiseRange")]
        public static class Patch_Noise
        {
            private static void Postfix(Character __instance, ref float __result)
            {
                if (!IsLocal(__instance as Player)) return;
                // A reduction: 30% quieter sneaking scales the range by 0.7, and sums of 100% or
                // more clamp to 0, so the range cannot go negative.
                __result *= Mathf.Clamp01(1f - SkillEffects.Bonus(L(), SkillEffects.EffectKind.SneakNoise));
            }
        }

        // ---- Swimming and stamina --------------------------------------------------------------

        [HarmonyPatch(typeof(Character), "GetSwimSpeed")]
        public static class Patch_Swim
        {
            private static void Postfix(Character __instance, ref float __result)
            {
                if (!IsLocal(__instance as Player)) return;
                __result *= 1f + SkillEffects.Bonus(L(), SkillEffects.EffectKind.SwimSpeed);
            }
        }

        [HarmonyPatch(typeof(Player), "GetRunStaminaDrain")]
        public static class Patch_SprintCost
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (!IsLocal(__instance)) return;
                // Follows the same reduction pattern as noise: the summed percentage is subtracted
                // from 1 and clamped to 0..1.
                __result *= Mathf.Clamp01(1f - SkillEffects.Bonus(L(), SkillEffects.EffectKind.SprintCost));
            }
        }

        [HarmonyPatch(typeof(Player), "GetStaminaRegen")]
        public static class Patch_StaminaRegen
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (!IsLocal(__instance)) return;
                __result *= 1f + SkillEffects.Bonus(L(), SkillEffects.EffectKind.StaminaRegen);
            }
        }

        // ---- Gear durability: the local player's items wear that much slower -------------------

        [HarmonyPatch(typeof(Humanoid), "DrainItemDurability")]
        public static class Patch_Durability
        {
            private static void Prefix(Humanoid __instance, ref float amount)
            {
                if (!IsLocal(__instance as Player)) return;
                // Example: "loses durability 25% slower" gives 0.75 of the wear.
                amount *= Mathf.Clamp01(1f - SkillEffects.Bonus(L(), SkillEffects.EffectKind.Durability));
            }
        }

        // ---- Trader sell price: the store window is the local player's own ----------------------

        [HarmonyPatch(typeof(StoreGui), "GetSellPrice")]
        public static class Patch_Sell
        {
            private static void Postfix(ref int __result)
            {
                if (!IsLocal(Player.m_localPlayer)) return;
                // Rounded to whole coins: a 15-coin item with +10% becomes 16.5, which RoundToInt
                // turns into 16 because ties round to even.
                __result = Mathf.RoundToInt(__result * (1f + SkillEffects.Bonus(L(), SkillEffects.EffectKind.SellBonus)));
            }
        }

        // ---- Boss summon cost: fewer offerings for the local player, put back after the use ----

        [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.UseItem))]
        public static class Patch_SummonCost
        {
            private static void Prefix(OfferingBowl __instance, Humanoid user, out int __state)
            {
                // The original count is saved before the local check so the postfix restores it
                // for every user, local or not.
                __state = __instance.m_bossItems;
                if (!IsLocal(user as Player)) return;
                // Example: 10% off 10 offerings gives 9; the count is rounded to whole items.
                __instance.m_bossItems = Mathf.RoundToInt(__state * Mathf.Clamp01(1f - SkillEffects.Bonus(L(), SkillEffects.EffectKind.BossSummonCost)));
            }

            /// <summary>
            /// Restoring after UseItem limits the reduced requirement to this one call, so the bowl
            /// keeps its configured count afterwards.
            /// </summary>
            private static void Postfix(OfferingBowl __instance, int __state)
            {
                __instance.m_bossItems = __state;
            }
        }

        // ---- Fall damage ----------------------------------------------------------------------

        [HarmonyPatch(typeof(Player), "OnDamaged")]
        public static class Patch_Fall
        {
            private static void Prefix(Player __instance, HitData hit)
            {
                // Scales only the untyped m_damage component of the HitData passed to OnDamaged,
                // before that method runs; a zero bonus skips the write.
                if (!IsLocal(__instance) || hit == null) return;
                float p = SkillEffects.Bonus(L(), SkillEffects.EffectKind.FallDmg);
                if (p <= 0f) return;
                float mult = Mathf.Clamp01(1f - p);
                hit.m_damage.m_damage *= mult;
            }
        }

        // ---- Bow damage ------------------------------------------------------------------------

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) })]
        public static class Patch_BowDmg
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                try
                {
                    if (__instance?.m_shared == null) return;
                    if (__instance.m_shared.m_skillType != Skills.SkillType.Bows) return;
                    // Contains searches the whole local item list by reference on every GetDamage
                    // call.
                    if (Player.m_localPlayer?.GetInventory()?.GetAllItems()?.Contains(__instance) != true) return;
                    float p = SkillEffects.Bonus(L(), SkillEffects.EffectKind.BowDmg);
                    // Applies only to bow-skill weapons in the local player's inventory.
                    if (p > 0f) __result.Modify(1f + p);
                }
                catch { }
            }
        }

        // ---- Damage to bosses: applied via Character.Damage ----

        [HarmonyPatch(typeof(Character), "Damage")]
        public static class Patch_BossDmg
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    // Runs where the hit starts, before it is sent to the boss's owner, and only
                    // hits whose attacker is the local player are scaled.
                    if (hit == null || __instance == null || !__instance.IsBoss()) return;
                    var attacker = hit.GetAttacker() as Player;
                    if (!IsLocal(attacker)) return;
                    float p = SkillEffects.Bonus(L(), SkillEffects.EffectKind.BossDmg);
                    // Example: +25% boss damage turns a 40-slash hit into 50 before it reaches the
                    // boss.
                    if (p > 0f) hit.m_damage.Modify(1f + p);
                }
                catch { }
            }
        }

        // ---- Tree damage ------------------------------------------------------------------------

        [HarmonyPatch(typeof(TreeBase), "Damage")]
        public static class Patch_TreeDmg
        {
            /// <summary>
            /// The damage bonus and the Lumber crystal award both run before TreeBase.Damage, on
            /// each hit from a local-player attacker.
            /// </summary>
            private static void Prefix(TreeBase __instance, HitData hit)
            {
                try
                {
                    if (hit == null) return;
                    var attacker = hit.GetAttacker() as Player;
                    if (!IsLocal(attacker)) return;
                    float p = SkillEffects.Bonus(L(), SkillEffects.EffectKind.TreeDmg);
                    if (p > 0f) hit.m_damage.Modify(1f + p);

                    // Lumber crystal: chopping own land grants XP.
                    if (UnionMembership.GetUnion(attacker) == UnionType.Lumber &&
                        CrystalActivity.OnOwnUnionLand(attacker, UnionType.Lumber))
                    {
                        // Each qualifying chop adds 1.5 for the Lumber union, whether or not any
                        // tree damage skill is unlocked.
                        CrystalActivity.Award(UnionType.Lumber,
                            1.5f, attacker,
                            "");
                    }
                }
                catch { }
            }
        }

        // ---- Lumber farming: planting near the local player ---------

        [HarmonyPatch(typeof(Plant), "Awake")]
        public static class Patch_LumberFarming_Plant
        {
            private static void Postfix(Plant __instance)
            {
                try
                {
                    var p = Player.m_localPlayer;
                    if (p == null) return;
                    // A sapling this player is placing has no creator yet; one loaded from the
                    // world or planted by another player already has its creator.
                    if (__instance.GetComponent<Piece>()?.GetCreator() != 0L) return;
                    if (Episode3.Unions.UnionMembership.GetUnion(p) != Episode3.Unions.UnionType.Lumber) return;
                    // The sapling must be within 4 m of the local Lumber player; each qualifying
                    // new sapling awards 3.
                    if (Vector3.Distance(__instance.transform.position, p.transform.position) > 4f) return;
                    Episode3.Capital.CrystalActivity.Award(Episode3.Unions.UnionType.Lumber, 3f, p,
                        "<size=12>(farming)</size>");
                }
                catch { }
            }
        }

        // ---- Fortress mining: own-land rocks count ----------------------------

        [HarmonyPatch(typeof(MineRock5), "Damage")]
        public static class Patch_FortressMining
        {
            /// <summary>
            /// As a postfix, the award follows the rock's own damage handling; each local Fortress
            /// hit on own union land adds 0.8.
            /// </summary>
            private static void Postfix(MineRock5 __instance, HitData hit)
            {
                try
                {
                    if (hit == null) return;
                    var attacker = hit.GetAttacker() as Player;
                    if (!IsLocal(attacker)) return;
                    if (UnionMembership.GetUnion(attacker) != UnionType.Fortress) return;
                    if (!CrystalActivity.OnOwnUnionLand(attacker, UnionType.Fortress)) return;
                    CrystalActivity.Award(UnionType.Fortress, 0.8f, attacker, "");
                }
                catch { }
            }
        }

        // ---- Boss stagger: second layer over BossDmg on the same hook ----

        [HarmonyPatch(typeof(Character), "Damage")]
        public static class Patch_BossStagger
        {
            /// <summary>
            /// Runs as a separate prefix on the same Character.Damage hook as the boss damage
            /// patch. It touches only m_staggerMultiplier, so the two combine in either order.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (hit == null || __instance == null || !__instance.IsBoss()) return;
                    var attacker = hit.GetAttacker() as Player;
                    if (!IsLocal(attacker)) return;
                    float p = SkillEffects.Bonus(L(), SkillEffects.EffectKind.BossStagger);
                    // Multiplies any existing stagger multiplier: 1.0 with +30% becomes 1.3.
                    if (p > 0f) hit.m_staggerMultiplier *= 1f + p;
                }
                catch { }
            }
        }

        // ---- Inventory rows: expands the local inventory window ---------------

        /// <summary>Before load, open the backpack to the full 10 rows so saved
        /// items in bonus rows are kept; the Update patch then trims it back.
        /// Never shrinks.</summary>
        [HarmonyPatch(typeof(Player), "Load")]
        public static class Patch_PlayerLoad_ExpandInv
        {
            /// <summary>
            /// No local-player check is made here, so this applies to any Player being loaded.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                try
                {
                    var inv = __instance?.GetInventory();
                    var f = InvHeightField();
                    if (inv == null || f == null) return;
                    int want = BaseInvHeight + MaxBonusRows;
                    if ((int)f.GetValue(inv) < want) f.SetValue(inv, want);
                }
                catch { }
            }
        }
        /// <summary>
        /// Runs every frame for the local player and sets the height to 4 plus the clamped row
        /// bonus, but never below the lowest occupied row, so items in rows the profile no longer
        /// grants keep their slots.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        public static class Patch_InvRows
        {
            private static void Postfix(Player __instance)
            {
                if (!IsLocal(__instance)) return;
                var inv = __instance.GetInventory();
                var f = InvHeightField();
                if (inv == null || f == null) return;
                int extra = Mathf.Clamp(SkillEffects.FlatBonus(L(), SkillEffects.EffectKind.InventoryRows), 0, MaxBonusRows);
                int want = BaseInvHeight + extra;
                int maxY = 0;
                // Example: with 1 bonus row (height 5) and an item at grid row 7, maxY is 8, so
                // the height stays 8 until that item moves.
                foreach (var it in inv.GetAllItems())
                    if (it != null && it.m_gridPos.y + 1 > maxY) maxY = it.m_gridPos.y + 1;
                if (maxY > want) want = maxY;
                // Writes only when the value changes, which avoids a reflection set on every
                // frame.
                if ((int)f.GetValue(inv) != want) f.SetValue(inv, want);
            }
        }
    }
}
