using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3.Unions
{
    /// <summary>
    /// <para><b>Haul tax.</b> Items the local player picks up on ground held by a Trade Union
    /// are taxed at a configurable rate; the taxed share is removed from the inventory and
    /// reported to that union's vault.</para>
    ///
    /// <para>A prefix records what is being picked up <i>before</i> the game inventories the
    /// item; the postfix then taxes whatever the pickup actually added.</para>
    ///
    /// <para><b>Why fractional stacks carry over.</b> The remainder is carried per prefab so
    /// the long-run rate is exact. It is not persisted: a lost fraction is under one item.</para>
    /// </summary>
    [HarmonyPatch]
    internal static class UnionHaulTax
    {
        /// <summary>
        /// Pickup state handed from Prefix to Postfix; static, so it holds one pickup at a time.
        /// </summary>
        private static string _pendingPrefab;
        private static string _pendingShared;
        private static int    _pendingStack;
        private static int    _pendingBefore;
        private static UnionType _pendingOwner;

        /// <summary>
        /// Patches the Pickup overload with a GameObject first and the most parameters, chosen by
        /// reflection across game versions.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            System.Reflection.MethodInfo best = null;
            foreach (var m in typeof(Player).GetMethods(
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                if (m.Name != "Pickup") continue;
                var ps = m.GetParameters();
                if (ps.Length < 1 || ps[0].ParameterType != typeof(GameObject)) continue;
                // Among the Pickup overloads taking a GameObject first, prefer the one with the most parameters.
                if (best == null || ps.Length > best.GetParameters().Length) best = m;
            }
            return best;
        }

        private static bool Enabled => Episode3Config.HaulTaxEnabled == null || Episode3Config.HaulTaxEnabled.Value;
        /// <summary>
        /// The configured rate is a fraction clamped to 0..1; without config half of each pickup is
        /// taxed.
        /// </summary>
        private static float Rate => Episode3Config.HaulTaxPercent != null
            ? Mathf.Clamp01(Episode3Config.HaulTaxPercent.Value) : 0.5f;

        private static void Prefix(Player __instance, GameObject go)
        {
            // Cleared first so a skipped or failed prefix leaves nothing for Postfix to tax.
            _pendingPrefab = null;
            _pendingShared = null;
            _pendingOwner  = UnionType.None;
            try
            {
                if (!Enabled || go == null) return;
                // Our own player only.
                if (__instance == null || __instance != Player.m_localPlayer) return;

                // No tax while a land rush waives it.
                if (RenriVan.Episode3.Events.LandRush.HaulTaxWaived) return;

                // Ownership is taken at the player's position, not at the item's.
                var owner = RenriVan.Episode3.War.WarManager.TerritoryUnionAt(__instance.transform.position);
                if (owner == UnionType.None) return; // no union holds this ground

                var it = go.GetComponent<ItemDrop>();
                var data = it != null ? it.m_itemData : null;
                var shared = data?.m_shared;
                if (shared == null) return;

                var prefab = Utils.GetPrefabName(go);
                if (string.IsNullOrEmpty(prefab)) return;

                // Currency is never taxed.
                if (prefab == "Coins" || shared.m_name == "$item_coins") return;

                // Items already credited elsewhere are not taxed a second time.
                if (RenriVan.Episode3.Capital.Player_Pickup_HaulPatch.IsAlreadyCredited(data)) return;

                _pendingPrefab = prefab;
                _pendingShared = shared.m_name;
                // Zero or negative stacks count as one item.
                _pendingStack  = Mathf.Max(1, data.m_stack);
                // Snapshot before pickup so Postfix can measure what really reached the inventory.
                _pendingBefore = __instance.GetInventory()?.CountItems(_pendingShared) ?? 0;
                _pendingOwner  = owner;
            }
            catch { _pendingPrefab = null; }
        }

        private static void Postfix(Player __instance)
        {
            try
            {
                if (_pendingPrefab == null || _pendingOwner == UnionType.None) return;

                var inv = __instance != null ? __instance.GetInventory() : null;
                if (inv == null) return;

                // Whatever actually landed in the bag — counting is of the INVENTORY, not of sources.
                var gained = inv.CountItems(_pendingShared) - _pendingBefore;
                if (gained <= 0) return;

                var owed = Owed(_pendingPrefab, Mathf.Min(_pendingStack, gained));
                if (owed <= 0) return;

                // Removed is measured rather than assumed, so the vault is credited only for items
                // actually taken.
                var had = inv.CountItems(_pendingShared);
                inv.RemoveItem(_pendingShared, owed);
                var removed = Mathf.Max(0, had - inv.CountItems(_pendingShared));
                if (removed <= 0) return;

                UnionVaultRPC.Instance?.ReportTax(_pendingOwner, _pendingPrefab, removed);

                var def = UnionRegistry.Get(_pendingOwner);
                bool ours = _pendingOwner == UnionMembership.LocalUnion;
                var itemName = Localization.instance != null
                    ? Localization.instance.Localize(_pendingShared) : _pendingPrefab;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, ours
                    ? $"<color=#9FE0A0>Vault tithe:</color> {itemName} x{removed} → {def?.Name}"
                    : $"<color=#FF8A5A>Taxed:</color> {itemName} x{removed} → {def?.Name}");
            }
            catch { }
            finally
            {
                // Always cleared so a later pickup never inherits this pickup's state, even after
                // an exception.
                _pendingPrefab = null;
                _pendingShared = null;
                _pendingOwner  = UnionType.None;
            }
        }

        /// <summary>Whole items owed for <paramref name="stack"/> picked up, carrying the fraction.</summary>
        private static int Owed(string prefab, int stack)
        {
            _carry.TryGetValue(prefab, out var carried);
            // With rate 0.5, picking up one item gives 0.5, owing nothing and carrying 0.5; the
            // next single item makes 1.0, owing one and carrying zero.
            var exact = stack * Rate + carried;
            var whole = Mathf.FloorToInt(exact);
            _carry[prefab] = exact - whole;
            // Clamping to the stack means an accumulated carry can never take more than was picked
            // up.
            return Mathf.Clamp(whole, 0, stack);
        }

        /// <summary>
        /// Keyed by prefab name and lives for the session only.
        /// </summary>
        private static readonly Dictionary<string, float> _carry = new Dictionary<string, float>();
    }
}
