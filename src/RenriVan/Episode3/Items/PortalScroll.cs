/*
 * Defines a consumable scroll that traders sell and that portal use can be made to require.
 * Register hooks a handler that clones a base item into the scroll once vanilla prefabs are
 * available. SharedName later resolves and caches the scroll's display name from ObjectDB, and
 * Count, Has and Consume find inventory items by that name. One Harmony postfix adds the scroll to
 * each trader's stock list. A prefix and postfix around TeleportWorld.Teleport block the local
 * player when they have no scroll, and take one only once the teleport has begun, passing that
 * decision through a static flag.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace RenriVan.Episode3.Items
{
    /// <summary>
    /// Aurora Portal Scroll: consumable travel item. When required by config, one scroll is
    /// consumed per portal use. Sold by traders only; there is no crafting recipe.
    /// </summary>
    public static class PortalScroll
    {
        /// <summary>
        /// The trader patch and SharedName both look this id up in ObjectDB, so it must match the
        /// id given to the clone.
        /// </summary>
        public const string PrefabName = "AuroraPortalScroll";
    private static string _sharedName; // cached ItemDrop.m_name; empty until the clone is registered

        private static bool _registered;

        public const int TraderPrice = 250;

        /// <summary>Register the base clone item (merchant only — no crafting recipe).</summary>
        public static void Register()
        {
            // Registration waits for this event because the base item must exist among the vanilla
            // prefabs; DoRegister detaches itself after its first run.
            PrefabManager.OnVanillaPrefabsAvailable += DoRegister;
        }

        private static void DoRegister()
        {
            if (_registered) return;
            // The finally unsubscribes the handler whether registration succeeded, returned early
            // or threw, so later firings of the event never repeat it.
            try
            {
                try
                {
                    // The clone takes its other item properties from the base; only the name and
                    // description are replaced below.
                    var ci = new CustomItem(PrefabName, "GreydwarfEye");
                    if (ci.ItemPrefab == null || ci.ItemDrop == null)
                    {
                        Episode3Core.Log?.LogError("[PortalScroll] clone produced no prefab/ItemDrop — base 'GreydwarfEye' missing.");
                        // Returning here leaves _registered false, but the finally still detaches
                        // the handler.
                        return;
                    }
                    var shared = ci.ItemDrop.m_itemData.m_shared;
                    shared.m_name = "Portal Scroll";
                    shared.m_description = "A rune-scribed vellum that channels a portal's pull. One is consumed each time you step through. No scroll, no passage.\n<color=#FFD86A>Sold by wandering merchants for 250 coins.</color>";
                    ItemManager.Instance.AddItem(ci);
                    _registered = true;
                    Episode3Core.Log?.LogInfo("[PortalScroll] custom item registered (merchant-only, no recipe).");
                }
                catch (Exception e) { Episode3Core.Log?.LogError($"[PortalScroll] registration failed: {e}"); }
            }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= DoRegister; }
        }

        /// <summary>Shared display name for inventory detection; lazily resolved from the prefab.</summary>
        internal static string SharedName()
        {
            // Only a non-empty name is served from cache; null or empty leads to a fresh ObjectDB
            // lookup, which yields null before ObjectDB exists or before it holds the clone.
            if (!string.IsNullOrEmpty(_sharedName)) return _sharedName;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(PrefabName) : null;
            var shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (shared != null) _sharedName = shared.m_name;
            return _sharedName;
        }

        /// <summary>How many Portal Scrolls the player is carrying (stack-summed).</summary>
        public static int Count(Player p)
        {
            var inv = p != null ? p.GetInventory() : null;
            var name = SharedName();
            // With no resolvable scroll name the count is 0, so Has reports false.
            if (inv == null || string.IsNullOrEmpty(name)) return 0;
            int n = 0;
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                // Items match by shared display name and their stacks are summed: stacks of 2 and
                // 5 give 7.
                if (it != null && it.m_shared != null && it.m_shared.m_name == name)
                    n += it.m_stack;
            }
            return n;
        }

        public static bool Has(Player p) => Count(p) > 0;

        /// <summary>Remove up to <paramref name="amount"/> scrolls from inventory; true if fully consumed.</summary>
        public static bool Consume(Player p, int amount = 1)
        {
            var inv = p != null ? p.GetInventory() : null;
            var name = SharedName();
            // A non-positive amount, a missing inventory or an unresolved name removes nothing and
            // returns false.
            if (inv == null || string.IsNullOrEmpty(name) || amount <= 0) return false;

            // Matching stacks are copied into a separate list first, so RemoveItem does not change
            // the collection being iterated.
            var items = new System.Collections.Generic.List<ItemDrop.ItemData>();
            foreach (var it in inv.GetAllItems())
                if (it != null && it.m_shared != null && it.m_shared.m_name == name)
                    items.Add(it);

            int remaining = amount;
            foreach (var it in items)
            {
                if (remaining <= 0) break;
                // Each stack gives up at most what it holds: taking 3 from stacks of 2 and 5
                // removes 2, then 1, and returns true; with only 2 carried, both go and the result
                // is false, so removal can be partial.
                var take = Mathf.Min(remaining, it.m_stack);
                inv.RemoveItem(it, take);
                remaining -= take;
            }
            return remaining <= 0;
        }
    }

    /// <summary>
    /// Adds one scroll offer at TraderPrice to the list GetAvailableItems returns; exceptions are
    /// swallowed so the trader still gets its list.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    public static class PortalScroll_TraderStock
    {
        private static void Postfix(System.Collections.Generic.List<Trader.TradeItem> __result)
        {
            try
            {
                if (__result == null) return;
                var prefab = ObjectDB.instance?.GetItemPrefab(PortalScroll.PrefabName);
                var drop = prefab?.GetComponent<ItemDrop>();
                if (drop == null) return;
                // The comparison is by ItemDrop reference, so a list that already holds the scroll
                // gets no second entry.
                foreach (var t in __result)
                    if (t != null && t.m_prefab == drop) return; // already in this trader's stock
                __result.Add(new Trader.TradeItem
                {
                    m_prefab = drop,
                    m_stack = 1,
                    m_price = PortalScroll.TraderPrice,
                    m_requiredGlobalKey = "",
                });
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    public static class PortalScroll_TeleportGate
    {
        // Set when the gate let a scroll holder through; the scroll is taken only if the teleport starts.
        private static bool _pending;

        private static bool Prefix(Player __0)
        {
            try
            {
                // The flag is cleared first so a value left from an earlier call cannot charge
                // this one.
                _pending = false;
                var player = __0;
                if (player == null || player != Player.m_localPlayer) return true;
                if (Episode3Config.PortalScrollRequired == null || !Episode3Config.PortalScrollRequired.Value) return true;
                // A player who cannot teleport or is already teleporting passes through to the
                // original call with no charge and no message.
                if (!player.IsTeleportable() || player.IsTeleporting()) return true;

                // Until the scroll item resolves, the gate stays open instead of blocking every
                // player.
                if (string.IsNullOrEmpty(PortalScroll.SharedName())) return true;

                if (!PortalScroll.Has(player))
                {
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                        "<color=#FF6666>You need a Portal Scroll to use a portal.</color>", 0, null, false);
                    // Returning false skips the original Teleport; the postfix still runs but
                    // finds the flag clear.
                    return false;
                }

                // One scroll is consumed per teleport that actually starts on the local client.
                _pending = true;
                return true;
            }
            catch (Exception e)
            {
                Episode3Core.Log?.LogWarning("[PortalScroll] gate error: " + e.Message);
                // On error the teleport goes ahead and nothing is charged, because the flag is set
                // only just before the successful return.
                return true;
            }
        }

        private static void Postfix(Player __0)
        {
            try
            {
                if (!_pending) return;
                _pending = false;
                var player = __0;
                // A scroll is taken only if the original call actually put the player into a
                // teleport; one that did not start costs nothing.
                if (player == null || !player.IsTeleporting()) return;
                PortalScroll.Consume(player);
                // The count shown is read after the removal, so it is the number left.
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    $"<color=#FFD86A>Portal Scroll consumed</color> · {PortalScroll.Count(player)} left", 0, null, false);
            }
            catch (Exception e)
            {
                Episode3Core.Log?.LogWarning("[PortalScroll] gate error: " + e.Message);
            }
        }
    }

}
