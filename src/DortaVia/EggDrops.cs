/*
 * Rolls an egg drop when a monster dies and credits the player who last hit it. A postfix on
 * damage records the last player attacker for each monster in a shared dictionary. The death
 * postfix removes that record and calls ProcessEggDrop, but only on the client whose local player
 * matches it. ProcessEggDrop picks a tier and chance from the biome, then puts the EggItems prefab
 * into the inventory or spawns it on the ground. After a successful add it also shows a message,
 * reports to EggRPC and may announce a Golden Egg.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DortaVia
{
    [HarmonyPatch]
    public static class EggDrops
    {
        // Track which player last damaged each monster (client-side)
        private static readonly Dictionary<int, long> _lastAttackers = new Dictionary<int, long>();

        // Record attacker on RPC_Damage
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPostfix]
        public static void TrackAttacker(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null) return;
            if (__instance.IsPlayer()) return;

            // Find the player who dealt the damage by looking up the attacker's instance
            if (hit.m_attacker != ZDOID.None)
            {
                // Non-player attackers such as creatures have no Player component and leave the
                // entry untouched, so a kill finished by a creature still credits the last player
                // who hit the monster.
                var go = ZNetScene.instance?.FindInstance(hit.m_attacker);
                var attackPlayer = go?.GetComponent<Player>();
                if (attackPlayer != null)
                {
                    _lastAttackers[__instance.GetInstanceID()] = attackPlayer.GetPlayerID();
                }
            }
        }

        // Check for egg drops on death — only process if LOCAL player was the last attacker
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPostfix]
        public static void OnMonsterDeath(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer()) return;

            int instanceId = __instance.GetInstanceID();
            // Monsters with no recorded player hit never roll. The entry is removed before the
            // local-player check, so every client that recorded it clears it.
            if (!_lastAttackers.TryGetValue(instanceId, out long attackerPlayerId)) return;
            _lastAttackers.Remove(instanceId);

            // Only the player who killed it processes the drop (prevents duplicates)
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;
            if (localPlayer.GetPlayerID() != attackerPlayerId) return;

            ProcessEggDrop(localPlayer, __instance.transform.position);
        }

        public static void ProcessEggDrop(Player player, Vector3 monsterPos)
        {
            // Branches are tested top to bottom and the first matching biome flag wins. With
            // GoldenEggDropRate 5 the chance is 0.05. A biome with none of the listed flags gets
            // Painted at PaintedEggDropRate/200, so 25 gives 0.125.
            var biome = Heightmap.FindBiome(monsterPos);
            int eggTier = -1;
            float dropChance = 0f;

            if ((biome & Heightmap.Biome.AshLands) != 0 ||
                (biome & Heightmap.Biome.DeepNorth) != 0 ||
                (biome & Heightmap.Biome.Mistlands) != 0)
            {
                eggTier = (int)EggTier.Golden;
                dropChance = EggConfig.GoldenEggDropRate.Value / 100f;
            }
            else if ((biome & Heightmap.Biome.Plains) != 0)
            {
                eggTier = (int)EggTier.Golden;
                dropChance = EggConfig.GoldenEggDropRate.Value / 100f;
            }
            else if ((biome & Heightmap.Biome.Mountain) != 0 ||
                     (biome & Heightmap.Biome.Swamp) != 0)
            {
                eggTier = (int)EggTier.Silver;
                dropChance = EggConfig.SilverEggDropRate.Value / 100f;
            }
            else if ((biome & Heightmap.Biome.BlackForest) != 0 ||
                     (biome & Heightmap.Biome.Meadows) != 0)
            {
                eggTier = (int)EggTier.Painted;
                dropChance = EggConfig.PaintedEggDropRate.Value / 100f;
            }
            else
            {
                eggTier = (int)EggTier.Painted;
                dropChance = EggConfig.PaintedEggDropRate.Value / 200f; // half rate in ocean
            }

            // Random.value lies in [0,1]. A roll of 0.03 against 0.05 gives an egg and 0.07 does
            // not, and a rate of 100 or more always gives one.
            if (eggTier < 0 || Random.value > dropChance) return;

            // Add egg to inventory
            var inventory = player.GetInventory();
            var eggPrefab = EggItems.GetEggPrefab(eggTier);
            if (eggPrefab == null)
            {
                Plugin.Log.LogWarning($"EggDrops: Egg prefab null for tier {eggTier}");
                return;
            }

            // A null inventory leaves added null, which takes the ground-spawn path just as a
            // false result does.
            bool? added = inventory?.AddItem(eggPrefab, 1);
            if (added == true)
            {
                string colorName = EggItems.DisplayNames[eggTier];
                // These are the same tier colours the HUD rows use.
                string color = eggTier == (int)EggTier.Painted ? "#88ff88" :
                               eggTier == (int)EggTier.Silver ? "#c0c0ff" : "#ffd700";

                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    $"<color={color}>You found a {colorName}!</color>");

                // Report to server via RPC
                EggRPC.Instance?.ReportEggFound(player.GetPlayerID(), player.GetPlayerName(), eggTier);

                Plugin.Log.LogInfo($"EggDrop: {player.GetPlayerName()} found {colorName} in {biome}");

                // Golden egg server announcement
                if (eggTier == (int)EggTier.Golden && EggConfig.AnnounceGoldenEggs.Value)
                {
                    string msg = $"<color=#ffd700>{player.GetPlayerName()} found a Golden Egg! The gods smile upon them!</color>";
                    // Shown with Player.Message to each Player this client knows of, separately
                    // from the EggRPC report.
                    foreach (var p in Player.GetAllPlayers())
                    {
                        p.Message(MessageHud.MessageType.Center, msg);
                    }
                }
            }
            else
            {
                // Inventory full - spawn on ground
                try
                {
                    // Spawned half a unit above the player. Any exception is swallowed, and in
                    // that case the player gets no egg.
                    var go = UnityEngine.Object.Instantiate(eggPrefab, player.transform.position + Vector3.up * 0.5f, Quaternion.identity);
                    go.SetActive(true);
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                        $"<color=#ffaa00>An egg dropped on the ground! (inventory full)</color>");
                }
                catch { }
            }
        }
    }
}
