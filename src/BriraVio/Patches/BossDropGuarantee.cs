/*
 * Adds a fixed set of extra item drops when a boss dies, on top of its normal loot. A Harmony
 * postfix on CharacterDrop.OnDeath reads the dying object's prefab name and looks it up in a
 * case-insensitive table that maps boss names to (item, amount) pairs. It then hands each pair to
 * SpawnItem at a point just above the body. SpawnItem finds the item prefab, splits the amount
 * into stacks no larger than the item's max stack size, and instantiates one world object per
 * stack. A static set of instance ids keeps one boss object from being rewarded twice.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BriraVio.Patches
{
    /// <summary>
    /// Force-spawn a deterministic bundle on every major boss kill, in addition
    /// to Valheim's regular loot-table drops.
    ///
    /// Hooks CharacterDrop.OnDeath on bosses, then instantiates the expected
    /// item prefabs and stores the stack size in each item's ZDO. Spawned items
    /// still obey normal magnet/world-save gameplay. Only the owner of the
    /// boss's ZNetView spawns the items.
    /// </summary>
    [HarmonyPatch]
    public static class BossDropGuarantee
    {
        /// <summary>
        /// Pairs a boss prefab name with the items and counts granted on its death; the patch reads
        /// only Drops.
        /// </summary>
        private class BossDropSpec
        {
            public string PrefabName;
            /// <summary>
            /// Each tuple is one item prefab and a total count; an empty name or a count of zero or
            /// less is skipped when spawning.
            /// </summary>
            public (string Prefab, int Amount)[] Drops;
        }

        // Map boss prefab name (case-insensitive) -> drops.
        private static readonly Dictionary<string, BossDropSpec> BossDrops =
            new Dictionary<string, BossDropSpec>(StringComparer.OrdinalIgnoreCase)
            {
                { "Eikthyr",      new BossDropSpec { PrefabName="Eikthyr",      Drops = new[] { ("HardAntler", 3), ("TrophyEikthyr", 1) } } },
                { "gd_king",      new BossDropSpec { PrefabName="gd_king",      Drops = new[] { ("CryptKey", 1), ("TrophyTheElder", 1) } } },
                { "Bonemass",     new BossDropSpec { PrefabName="Bonemass",     Drops = new[] { ("Wishbone", 1), ("TrophyBonemass", 1) } } },
                { "Dragon",       new BossDropSpec { PrefabName="Dragon",       Drops = new[] { ("DragonTear", 10), ("TrophyDragonQueen", 1) } } },
                { "GoblinKing",   new BossDropSpec { PrefabName="GoblinKing",   Drops = new[] { ("YagluthDrop", 3), ("TrophyGoblinKing", 1) } } },
                { "SeekerQueen",  new BossDropSpec { PrefabName="SeekerQueen",  Drops = new[] { ("QueenDrop", 3), ("TrophySeekerQueen", 1) } } },
                { "Fader",        new BossDropSpec { PrefabName="Fader",        Drops = new[] { ("TrophyFader", 1) } } },
            };

        // Set of already-dropped boss instance ids (avoid double-drop for the same boss).
        private static readonly HashSet<int> _droppedFor = new HashSet<int>();

        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        [HarmonyPostfix]
        public static void CharacterDrop_OnDeath_GuaranteeBossLoot(CharacterDrop __instance)
        {
            if (__instance == null) return;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // Only the peer that owns the boss's network view goes on, so several clients watching
            // the same boss die spawn the bundle once rather than once each.
            if (!nv.IsOwner()) return; // only the owner handles spawn

            string prefab = __instance.gameObject.name;
            // strip "(Clone)" suffix
            int cloneIdx = prefab.IndexOf("(Clone)");
            // Unity names spawned copies like "Eikthyr(Clone)"; cutting at the suffix gives
            // "Eikthyr" for the lookup. The > 0 test leaves a name that starts with the suffix
            // unchanged.
            if (cloneIdx > 0) prefab = prefab.Substring(0, cloneIdx).Trim();

            // Non-boss characters return here, which keeps the hook cheap on every ordinary death.
            if (!BossDrops.TryGetValue(prefab, out var spec)) return;

            int key = __instance.GetInstanceID();
            // HashSet.Add returns false when the id is already present, so a repeated OnDeath for
            // the same object returns before spawning anything.
            if (!_droppedFor.Add(key)) return; // already granted

            Vector3 pos = __instance.transform.position + Vector3.up * 0.75f; // spawn slightly above ground
            // All stacks share this base point; SpawnItem adds a small random offset per stack.
            foreach (var (prefabName, amount) in spec.Drops)
            {
                if (string.IsNullOrEmpty(prefabName) || amount <= 0) continue;
                SpawnItem(prefabName, amount, pos);
            }

            // Logged even when some prefabs were missing, since SpawnItem warns about those
            // itself. Once the set holds more than 64 ids it is emptied, which caps its size.
            Plugin.Log.LogInfo($"[BossDropGuarantee] Forced drops for {prefab}");

            // Trim set periodically
            if (_droppedFor.Count > 64) _droppedFor.Clear();
        }

        /// <summary>
        /// Every exception from lookup or instantiation is caught and logged, so one failing item
        /// does not stop the caller's loop from spawning the rest.
        /// </summary>
        private static void SpawnItem(string prefabName, int amount, Vector3 pos)
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return;

                // Checks the network scene's prefab list first and ObjectDB's item list second; a
                // miss in both logs a warning and spawns nothing.
                GameObject p = scene.GetPrefab(prefabName);
                if (p == null)
                {
                    p = ObjectDB.instance?.GetItemPrefab(prefabName);
                }
                if (p == null)
                {
                    Plugin.Log.LogWarning($"[BossDropGuarantee] Prefab '{prefabName}' not found");
                    return;
                }

                // A prefab with no ItemDrop or item data counts as max stack 1, so its amount is
                // spawned as single items.
                int maxStack = p.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_maxStackSize ?? 1;
                int remaining = amount;
                while (remaining > 0)
                {
                    // With amount 10 and a max stack of 4, the loop yields stacks of 4, 4 and 2.
                    int stack = Mathf.Min(remaining, maxStack);
                    remaining -= stack;
                    // Random offsets of up to 0.4 sideways and 0.3 upward, plus a random yaw, keep
                    // the stacks from spawning inside one another.
                    Vector3 jitter = new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(0f, 0.3f), UnityEngine.Random.Range(-0.4f, 0.4f));
                    GameObject go = UnityEngine.Object.Instantiate(p, pos + jitter, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    ItemDrop id = go.GetComponent<ItemDrop>();
                    if (id?.m_itemData != null)
                    {
                        id.m_itemData.m_stack = stack;
                        // Push the stack value to ZDO for persistence
                        ZNetView z = go.GetComponent<ZNetView>();
                        if (z != null && z.IsValid())
                        {
                            // Written only when the new object's network view is valid; otherwise
                            // only the in-memory stack count is set.
                            z.GetZDO().Set("stack", stack);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[BossDropGuarantee] SpawnItem({prefabName}, {amount}) failed: {ex.Message}");
            }
        }
    }
}
