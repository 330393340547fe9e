using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using RenriVan.Episode3.Unions;

namespace RenriVan.Episode3.Capital
{
    // ============================================================================
    // Haul tracking — what the local player picks up.
    // ----------------------------------------------------------------------------
    // Two credit sites funnel into Player_Pickup_HaulPatch.CreditHaul:
    //
    //   1. Player.Pickup          — credited in the postfix; the item is then
    //                                stamped so #2 doesn't re-credit it.
    //   2. ItemDrop.Pickup        — credits items that carry no stamp yet and
    //                                reached the pack, at most once per frame for
    //                                the same item name.
    //
    // Items spawned while BuildRecover.Active is set (piece refunds, dismantles,
    // player drops, smelter output, container spills) are stamped on spawn and
    // are never credited.
    //
    // Item identity comes from the SHARED NAME; score and crystals use the
    // prefab name. Coins are skipped (gameplay currency, not a resource).
    // ============================================================================

    /// <summary>
    /// Player.Pickup — remembers the item before the pickup runs (the world
    /// object may be gone afterwards) and credits it in the postfix.
    /// </summary>
    [HarmonyPatch]
    internal static class Player_Pickup_HaulPatch
    {
        /// <summary>
        /// Static state passed from Prefix to Postfix; it is cleared on both sides so a skipped
        /// pickup cannot credit a stale item.
        /// </summary>
        private static string _pendingName;
        private static string _pendingPrefab;
        private static int _pendingStack;
        private static ItemDrop.ItemData _pendingData;
        private const string CreditedKey = "aurora_credited";

        /// <summary>
        /// Picks the Player.Pickup overload taking a GameObject first with the most parameters, so
        /// the patch follows the fullest signature.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            System.Reflection.MethodInfo best = null;
            foreach (var m in typeof(Player).GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                if (m.Name != "Pickup") continue;
                var ps = m.GetParameters();
                if (ps.Length >= 1 && ps[0].ParameterType == typeof(GameObject))
                {
                    if (best == null || ps.Length > best.GetParameters().Length) best = m;
                }
            }
            if (best == null)
                Episode3Core.Log?.LogError("[Pickup-patch] No Player.Pickup(GameObject, …) found!");
            else
                Episode3Core.Log?.LogInfo($"[Pickup-patch] Patching {best.DeclaringType.Name}.{best.Name}({best.GetParameters().Length} args)");
            // A null target leaves the patch without a method to attach to, and the error above is
            // logged.
            return best;
        }

        private static void Prefix(Player __instance, GameObject go)
        {
            _pendingName = null;
            _pendingPrefab = null;
            _pendingData = null;
            // The pending fields are cleared first, so any early return leaves nothing to credit
            // in the postfix.
            if (__instance == null || __instance != Player.m_localPlayer || go == null) return;

            ItemDrop drop = go.GetComponent<ItemDrop>();
            ItemDrop.ItemData data = drop != null ? drop.m_itemData : null;
            if (data == null || data.m_shared == null) return;
            // Stamped items (refunds, drops, already credited) are never remembered, so they are
            // never credited.
            if (IsAlreadyCredited(data)) return;

            _pendingName = data.m_shared.m_name;
            // Stack is read before the pickup, since the world item may be destroyed by then; a
            // zero stack counts as one.
            _pendingStack = Mathf.Max(1, data.m_stack);
            _pendingPrefab = Utils.GetPrefabName(go);
            _pendingData = data;
        }

        private static void Postfix(bool __result)
        {
            if (__result && !string.IsNullOrEmpty(_pendingName))
            {
                CreditHaul(Player.m_localPlayer, _pendingName, _pendingPrefab, _pendingStack);
                // The stamp stays on the item data, so any later pickup of the same item is
                // skipped.
                MarkCredited(_pendingData);
                // Tells the ItemDrop patch that this name was just credited this frame, so it does
                // not credit it again.
                ItemDrop_Pickup_HaulPatch.MarkFrame(_pendingName);
            }
            _pendingName = null;
            _pendingPrefab = null;
            _pendingData = null;
        }

        internal static bool IsAlreadyCredited(ItemDrop.ItemData d)
            => d?.m_customData != null && d.m_customData.ContainsKey(CreditedKey);

        internal static void MarkCredited(ItemDrop.ItemData d)
        {
            if (d == null) return;
            if (d.m_customData == null) d.m_customData = new Dictionary<string, string>();
            d.m_customData[CreditedKey] = "1";
        }

        /// <summary>
        /// Any failure in the territory lookup counts as not on own land.
        /// </summary>
        private static bool IsOnOwnUnionLand(Player p)
        {
            try
            {
                UnionType union = UnionMembership.GetUnion(p);
                if (union == UnionType.None) return false;
                return War.WarManager.TerritoryUnionAt(p.transform.position) == union;
            }
            catch { return false; }
        }

        internal static void CreditHaul(Player p, string sharedName, string prefab, int stack)
        {
            if (p == null || string.IsNullOrEmpty(sharedName) || stack <= 0) return;
            // Coins are excluded by prefab or shared name; they score through the coin high-water
            // mark instead.
            if (prefab == "Coins" || sharedName == "$item_coins") return;

            // The ledger is recorded by shared name even when the prefab is unknown; scoring below
            // needs the prefab.
            CapitalApi.RecordLocalHaul(sharedName, stack);
            Vector3 popupPos = p.transform.position + Vector3.up * 2.2f
                + new Vector3(UnityEngine.Random.Range(-0.25f, 0.25f), 0f, UnityEngine.Random.Range(-0.25f, 0.25f));
            if (string.IsNullOrEmpty(prefab)) return;

            // Score: a quarter of the market base price per unit, ×10 on own union land
            // or, for Runners, ×10 in the biome currently in focus.
            int unitScore = Mathf.Max(1, Market.DrataniaIndex.BasePrice(prefab) / 4);
            long score = (long)unitScore * stack;
            bool ownLand = IsOnOwnUnionLand(p);
            // Own land and the Runner hunt bonus never stack; the hunt is checked only off own
            // land.
            if (ownLand) score *= 10;
            bool huntBonus = false;
            if (!ownLand && UnionMembership.GetUnion(p) == UnionType.Runner)
            {
                try
                {
                    Heightmap.Biome biome = WorldGenerator.instance != null
                        ? WorldGenerator.instance.GetBiome(p.transform.position)
                        : Heightmap.Biome.None;
                    if (biome != Heightmap.Biome.None && biome == RotatingBiomeFocus.Current)
                    {
                        score *= 10;
                        huntBonus = true;
                    }
                }
                catch { }
            }

            CapitalProfile profile = CapitalApi.GetProfile(p.GetPlayerName());
            // Level is read before and after the award to detect a tier-up caused by this pickup.
            int levelBefore = profile != null ? SkillTree.SkillTreeApi.Level(profile) : 0;
            CapitalApi.AwardMisc(p.GetPlayerName(), score);
            int levelAfter = profile != null ? SkillTree.SkillTreeApi.Level(profile) : 0;

            UnionDef def = UnionRegistry.Get(UnionMembership.GetUnion(p));
            Color unionColor = def != null ? def.Color : new Color(1f, 0.86f, 0.42f);
            Color textColor = ownLand || huntBonus ? Color.Lerp(unionColor, new Color(1f, 0.62f, 0.2f), 0.5f) : unionColor;
            string bonusTag = ownLand ? "  <size=14>×10</size>" : huntBonus ? "  <size=14>×10 Hunt</size>" : "";
            WorldFadeText.Show(popupPos, $"+{score:N0} Capital Score{bonusTag}", textColor);

            if (levelAfter > levelBefore)
            {
                // Fires once per pickup even if several levels were crossed; it uses only the
                // final level.
                TierUpEffect.Trigger(p, levelAfter, unionColor);
                TierReward.Grant(p, levelAfter);
                try
                {
                    bool postTier = (Episode3Config.DiscordEnabled?.Value ?? false)
                        && (Episode3Config.DiscordTiers?.Value ?? false);
                    if (postTier)
                        Integrations.DiscordWebhook.Enqueue(Integrations.DiscordMessages.Tier(p.GetPlayerName(), levelAfter));
                }
                catch { }
            }

            SkillTree.SkillEffects.ApplyGatherBonus(p, prefab, stack);
            // Network and objective calls each sit in their own try so one failure does not stop
            // the rest.
            try
            {
                // Without a grid, region (0,0) is sent.
                Vector2i region = BriraVio.Utils.VoronoiGrid.Instance?.GetRegion(p.transform.position) ?? default(Vector2i);
                BriraVio.Network.LandlordRPC.Instance?.SendHaulAdd(region.x, region.y, prefab, stack);
            }
            catch { }
            try { BriraVio.Core.ClaimObjectiveTracker.OnPickup(p.transform.position, prefab, stack); } catch { }
            try { CrystalActivity.OnPickup(p, prefab, stack); } catch { }
        }
    }

    /// <summary>
    /// ItemDrop.Pickup — the world item's own pickup path. Skips stamped items
    /// and a same-frame repeat of the item Player.Pickup just credited.
    /// </summary>
    [HarmonyPatch]
    internal static class ItemDrop_Pickup_HaulPatch
    {
        private static int _lastCreditFrame = -1;
        private static string _lastCreditName;

        private static System.Reflection.MethodBase TargetMethod()
        {
            foreach (var m in typeof(ItemDrop).GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                if (m.Name != "Pickup") continue;
                var ps = m.GetParameters();
                if (ps.Length >= 1 && ps[0].ParameterType == typeof(Humanoid)) return m;
            }
            return null;
        }

        internal static void MarkFrame(string sharedName)
        {
            _lastCreditFrame = Time.frameCount;
            _lastCreditName = sharedName;
        }

        // The pack's count of the item before the pickup; the postfix credits only when it rose.
        private static void Prefix(ItemDrop __instance, Humanoid character, out int __state)
        {
            string name = __instance?.m_itemData?.m_shared?.m_name;
            __state = name != null && character?.GetInventory() != null ? character.GetInventory().CountItems(name) : int.MaxValue;
        }

        private static void Postfix(ItemDrop __instance, Humanoid character, int __state)
        {
            if (__instance?.m_itemData?.m_shared == null) return;
            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer) return;

            ItemDrop.ItemData data = __instance.m_itemData;
            if (Player_Pickup_HaulPatch.IsAlreadyCredited(data)) return;
            // A pickup that failed (a full pack) leaves the count as it was and credits nothing.
            if (player.GetInventory().CountItems(data.m_shared.m_name) <= __state) return;

            string name = data.m_shared.m_name;
            int stack = Mathf.Max(1, data.m_stack);
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            // The same-frame check goes by name only, so two different items with the same name
            // picked up in one frame credit once.
            if (_lastCreditFrame == Time.frameCount && _lastCreditName == name) return;
            _lastCreditFrame = Time.frameCount;
            _lastCreditName = name;

            Player_Pickup_HaulPatch.CreditHaul(player, name, prefab, stack);
            Player_Pickup_HaulPatch.MarkCredited(data);
        }
    }

    /// <summary>Resources refunded when a piece is destroyed are flagged, not credited.</summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
    internal static class Aurora_DropResourcesFlag
    {
        /// <summary>
        /// The Finalizer clears the flag even when the patched method throws, so it cannot stay
        /// set.
        /// </summary>
        private static void Prefix() { BuildRecover.Active = true; }
        private static void Finalizer() { BuildRecover.Active = false; }
    }

    /// <summary>Resources refunded when the player dismantles a piece are flagged, not credited.</summary>
    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class Aurora_RemovePieceFlag
    {
        private static void Prefix() { BuildRecover.Active = true; }
        private static void Finalizer() { BuildRecover.Active = false; }
    }

    /// <summary>
    /// Stamps every item spawned through ItemDrop.DropItem while a flag is
    /// active, so picking it up later is never credited.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
    internal static class Aurora_FlagRecoveredDrop
    {
        private static void Postfix(ItemDrop __result)
        {
            // Stamps without crediting; the stamp is what blocks both pickup patches later.
            if (BuildRecover.Active && __result != null) Player_Pickup_HaulPatch.MarkCredited(__result.m_itemData);
        }
    }

    /// <summary>Same stamp for items that come up through ItemDrop.Awake while a flag is active.</summary>
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class Aurora_FlagRecoveredAwake
    {
        private static void Postfix(ItemDrop __instance)
        {
            if (BuildRecover.Active && __instance != null && __instance.m_itemData != null) Player_Pickup_HaulPatch.MarkCredited(__instance.m_itemData);
        }
    }

    /// <summary>
    /// Items a character drops from its inventory are flagged, so picking
    /// them back up isn't credited.
    /// </summary>
    [HarmonyPatch]
    internal static class Aurora_PlayerDropFlag
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            // Takes the first DropItem overload found on Humanoid.
            foreach (var m in typeof(Humanoid).GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                if (m.Name == "DropItem") return m;
            return null;
        }
        private static void Prefix() { BuildRecover.Active = true; }
        private static void Finalizer() { BuildRecover.Active = false; }
    }

    /// <summary>Smelter output is processed goods, not gathered haul: flagged.</summary>
    [HarmonyPatch(typeof(Smelter), "Spawn")]
    internal static class Aurora_SmelterOutputFlag
    {
        private static void Prefix() { BuildRecover.Active = true; }
        private static void Finalizer() { BuildRecover.Active = false; }
    }

    /// <summary>Contents spilled from a destroyed container are flagged.</summary>
    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class Aurora_ContainerSpillFlag
    {
        private static void Prefix() { BuildRecover.Active = true; }
        private static void Finalizer() { BuildRecover.Active = false; }
    }

    /// <summary>A non-player creature killed by the local player feeds claim objectives and crystals.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Character_Damage_KillPatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (__instance == null || __instance is Player) return;
                // Runs after every hit and counts only hits that leave health at or below zero;
                // further hits on a dead character would pass too.
                if (__instance.GetHealth() > 0f) return;
                Player killer = hit?.GetAttacker() as Player;
                if (killer == null || killer != Player.m_localPlayer) return;
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                BriraVio.Core.ClaimObjectiveTracker.OnKill(__instance.transform.position, prefab);
                CrystalActivity.OnKill(killer, __instance);
            }
            catch { }
        }
    }

    /// <summary>Feeds the survive-time claim objective every frame for the local player.</summary>
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_SurviveTick
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            BriraVio.Core.ClaimObjectiveTracker.OnSurviveTick(__instance.transform.position, Time.deltaTime);
        }
    }

    /// <summary>Resets the survive-time claim objective when the local player dies.</summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_SurviveReset
    {
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            BriraVio.Core.ClaimObjectiveTracker.OnPlayerDeath();
        }
    }
}

namespace RenriVan.Episode3.Capital
{
    /// <summary>
    /// Little "+300 Capital Score" style pop‑up near the top of the screen —
    /// a scrolling stack of gain notices that drifts up and fades out.
    /// </summary>
    public class CapitalPopup : MonoBehaviour
    {
        private static CapitalPopup _inst;

        private class Entry { public string Text; public float Life = 1f; }
        private static readonly List<Entry> _entries = new List<Entry>();

        private GUIStyle _style;

        public static void Show(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            EnsureInstance();
            _entries.Insert(0, new Entry { Text = text });
            // Newest goes to the top; at most six notices are kept and the oldest is dropped.
            if (_entries.Count > 6) _entries.RemoveAt(_entries.Count - 1);
        }

        private static void EnsureInstance()
        {
            if (_inst != null) return;
            GameObject go = new GameObject("AuroraCapitalPopup");
            _inst = go.AddComponent<CapitalPopup>();
            UnityEngine.Object.DontDestroyOnLoad(go);
        }

        private void Update()
        {
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                // Life drops from 1 to 0 over 2.2 seconds.
                _entries[i].Life -= Time.deltaTime / 2.2f;
                if (_entries[i].Life <= 0f) _entries.RemoveAt(i);
            }
        }

        private void OnGUI()
        {
            if (_entries.Count == 0) return;

            // Sizes scale with screen height against a 1080-pixel reference.
            float s = Screen.height / 1080f;
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    richText = true
                };
            _style.fontSize = Mathf.RoundToInt(26f * s);
            _style.normal.textColor = new Color(1f, 0.86f, 0.42f);

            float y = 130f * s;
            for (int i = 0; i < _entries.Count; i++)
            {
                float life = _entries[i].Life;                 // 1 → 0
                // Fades in over the first 15% of life and fades out over the last half: life 0.25
                // gives alpha 0.5.
                float alpha = life > 0.85f ? (1f - life) / 0.15f : Mathf.Clamp01(life / 0.5f);
                float rise = (1f - life) * 28f * s;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.Label(new Rect(0f, y - rise, Screen.width, 36f * s), _entries[i].Text, _style);
                y += 32f * s;
            }
            // Restores GUI.color so later GUI drawing is not tinted.
            GUI.color = Color.white;
        }
    }
}
