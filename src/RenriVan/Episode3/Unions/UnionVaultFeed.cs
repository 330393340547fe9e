using HarmonyLib;
using UnityEngine;
using RenriVan.Episode3.War;

namespace RenriVan.Episode3.Unions
{
    /// <summary>Monster-death prefix on <c>CharacterDrop.OnDeath</c>: when
    /// vault feeding is enabled and a non-boss creature dies inside a
    /// union's territory, with a configurable chance its drop list is
    /// deposited into that union's vault and vanilla drop spawning is
    /// suppressed. Otherwise vanilla drops behave unchanged.</summary>
    [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    public static class UnionVaultFeed
    {
        /// <summary>
        /// Return value follows Harmony prefix rules: true runs the vanilla OnDeath and its drops,
        /// false skips it.
        /// </summary>
        private static bool Prefix(CharacterDrop __instance)
        {
            try
            {
                if (Episode3Config.VaultFeedEnabled == null ||
                    !Episode3Config.VaultFeedEnabled.Value) return true;

                if (__instance == null) return true;

                var nv = __instance.GetComponent<ZNetView>();
                // Only the network owner of the creature deposits. Otherwise every peer seeing the
                // death would deposit the same loot again.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;

                var ch = __instance.GetComponent<Character>();
                if (ch == null) return true;
                if (ch.IsBoss()) return true; // skip bosses
                // Creatures in the player faction are excluded so they never feed vaults.
                if (ch.GetFaction() == Character.Faction.Players) return true;

                // Where did it die?
                UnionType death = WarManager.TerritoryUnionAt(ch.transform.position);
                if (death == UnionType.None) return true;

                // Chance gate
                if (Random.value > Mathf.Clamp01(Episode3Config.VaultFeedChance.Value))
                    return true;

                var mgr = Episode3Manager.Instance;
                var vault = mgr?.GetVault(death);
                if (vault == null) return true;

                // Drop-list prefabs only (creature's declared loot)
                var list = __instance.GenerateDropList();
                // An empty drop list still returns false, so vanilla OnDeath is skipped even
                // though nothing was deposited.
                if (list == null || list.Count == 0) return false;

                int stored = 0;
                long total = 0;
                foreach (var kv in list)
                {
                    if (kv.Key == null) continue;
                    // Entries with no prefab or a non-positive count are skipped and not counted
                    // in the logged total.
                    if (kv.Value <= 0) continue;

                    var name = kv.Key.name;
                    vault.Deposit(name, kv.Value);
                    stored++;
                    total += kv.Value;
                }

                if (stored > 0)
                {
                    mgr.MarkDirty();
                    var def = UnionRegistry.Get(death);
                    Episode3Core.Log.LogInfo(
                        $"[UnionVaultFeed] {total} items from a slain {ch.name} → {def?.Name ?? death.ToString()} vault.");
                }

                // Deposited — suppress vanilla drop spawning
                return false;
            }
            catch (System.Exception e)
            {
                Episode3Core.Log.LogWarning("[UnionVaultFeed] " + e.Message);
                // Any exception lets vanilla drops spawn as normal. Deposits made before the
                // exception stay in the vault.
                return true; // fail open: let vanilla drops spawn as normal
            }
        }
    }
}
