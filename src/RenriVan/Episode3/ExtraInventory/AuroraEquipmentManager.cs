/*
 * Keeps two extra one-row inventories beside the local player's main inventory: a 3-slot store for
 * consumables and a 6-slot store for equipped helmet, chest, legs, shoulder and utility items.
 * Update binds them to the current local player by creating fresh inventories, filling them from
 * the player's custom data and re-equipping the gear. It then runs Validate every half second and
 * AutoEat every second, but AutoEat only if there was input or movement within the last 300
 * seconds. Validate moves items between the stores and the main inventory so each store holds only
 * its own kind. The companion panel is refreshed while the inventory GUI is open and for half a
 * second after it closes, and its position is then saved.
 */
using System; using System.Collections.Generic; using System.Reflection; using BepInEx; using BepInEx.Configuration; using HarmonyLib; using UnityEngine; using UnityEngine.UI; using TMPro;
using Jotunn.Managers; using Jotunn.Configs;

namespace RenriVan.Episode3.ExtraInventory
{
    public class AuroraEquipmentManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this component, so a
        /// newer instance is not wiped out.
        /// </summary>
        public static AuroraEquipmentManager Instance { get; private set; }
        /// <summary>
        /// Food store; stays null until Bind runs and is reset to null whenever there is no local
        /// player.
        /// </summary>
        public Inventory Inv { get; private set; }

        /// <summary>
        /// Keys into the player's m_customData under which Save stores each inventory as a base64
        /// ZPackage string and Load reads it back.
        /// </summary>
        public const string FoodKey = "aurora.xinv";
        public const string GearKey = "aurora.gear";
        public const int FoodSlots = 3;
        public const int GearSlots = 6;

        private Inventory _gear;
        public Inventory Gear => _gear;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public static bool IsConsumable(ItemDrop.ItemData it)
        {
            return it?.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        }
        public static bool IsRelocatable(ItemDrop.ItemData it)
        {
            if (it?.m_shared == null) return false;
            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// _closeTrack counts down from 0.5 seconds after the inventory GUI closes, so the panel
        /// keeps updating briefly.
        /// </summary>
        private float _autoEatTimer, _validateTimer, _closeTrack;
        private Player _boundPlayer;

        /// <summary>
        /// Seconds without input or movement after which auto-eating stops.
        /// </summary>
        private const float AfkAutoEatCutoff = 300f;
        private float _lastInputTime;
        private Vector3 _lastAfkPos;

        private void Update()
        {
            // A missing config entry counts as enabled.
            if (Episode3Config.ExtraInvEnabled != null && !Episode3Config.ExtraInvEnabled.Value) return;
            Player p = Player.m_localPlayer;
            // Dropping the references makes the next player that appears go through Bind with new
            // inventories.
            if (p == null) { _boundPlayer = null; Inv = null; _gear = null; return; }

            if (_boundPlayer != p || Inv == null) Bind(p);

            float dt = Time.deltaTime;
            _validateTimer += dt;
            if (_validateTimer >= 0.5f) { _validateTimer = 0f; Validate(p); }
            Vector3 curPos = p.transform.position;
            // 0.25 is a squared distance, so moving more than 0.5 units counts as activity, as
            // does any key or mouse motion.
            if ((curPos - _lastAfkPos).sqrMagnitude > 0.25f || Input.anyKey
                || Input.GetAxisRaw("Mouse X") != 0f || Input.GetAxisRaw("Mouse Y") != 0f)
            { _lastAfkPos = curPos; _lastInputTime = Time.time; }

            _autoEatTimer += dt;
            if (_autoEatTimer >= 1f)
            {
                _autoEatTimer = 0f;
                // For example, if the last input was at t=100, then at t=401 the gap is 301, which
                // is not under 300, so nothing is eaten.
                if (Time.time - _lastInputTime < AfkAutoEatCutoff)
                    AutoEat(p);
            }

            InventoryGui gui = InventoryGui.instance;
            bool open = gui != null && InventoryGui.IsVisible();
            if (open)
            {
                _closeTrack = 0.5f;
                AuroraEquipmentPanel.EnsureAndRefresh(gui);
            }
            else if (gui != null && _closeTrack > 0f)
            {
                _closeTrack -= dt;
                AuroraEquipmentPanel.EnsureAndRefresh(gui);
                // The position is saved once, on the frame the countdown reaches zero.
                if (_closeTrack <= 0f) AuroraEquipmentPanel.SavePosition();
            }
        }
        /// <summary>
        /// Pins the panel after all Update calls have run, during the same open-or-closing window
        /// that Update uses.
        /// </summary>
        private void LateUpdate()
        {
            if (Episode3Config.ExtraInvEnabled != null && !Episode3Config.ExtraInvEnabled.Value) return;
            InventoryGui gui = InventoryGui.instance;
            if (gui != null && (InventoryGui.IsVisible() || _closeTrack > 0f))
                AuroraEquipmentPanel.LatePin(gui);
        }

        private void Bind(Player p)
        {
            _boundPlayer = p;
            // Fresh inventories discard any earlier contents; Load then refills them, and
            // ReEquipGear must follow Load so there are items to equip.
            Inv = new Inventory("AuroraFood", null, FoodSlots, 1);
            _gear = new Inventory("AuroraGear", null, GearSlots, 1);
            Load(p);
            ReEquipGear(p);
        }

        /// <summary>
        /// If the gear store has no room, the item goes back into the main inventory, possibly in a
        /// different slot.
        /// </summary>
        public void RelocateToGear(Player p, ItemDrop.ItemData item)
        {
            if (_gear == null || item == null || !IsRelocatable(item)) return;
            Inventory main = p.GetInventory();
            if (main == null || !main.ContainsItem(item)) return;
            main.RemoveItem(item);
            if (!_gear.AddItem(item)) main.AddItem(item);
        }

        /// <summary>
        /// The reverse move; if the main inventory refuses the item, it returns to the gear store.
        /// </summary>
        public void RestoreToMain(Player p, ItemDrop.ItemData item)
        {
            if (_gear == null || item == null || !_gear.ContainsItem(item)) return;
            _gear.RemoveItem(item);
            Inventory main = p.GetInventory();
            if (main == null || !main.AddItem(item)) _gear.AddItem(item);
        }

        private void ReEquipGear(Player p)
        {
            if (_gear == null) return;
            Inventory main = p.GetInventory();
            var items = new List<ItemDrop.ItemData>(_gear.GetAllItems());
            foreach (var item in items)
            {
                if (item == null) continue;
                // The flag is cleared first so EquipItem treats the item as unequipped. Any
                // exception is ignored, and the flag is then read to see whether equipping worked.
                try { item.m_equipped = false; p.EquipItem(item, false); } catch { }
                if (!item.m_equipped && main != null)
                {
                    // If the item could not be equipped from the gear store, it is moved to the
                    // main inventory and equipped there. If main is full, it goes back into gear.
                    _gear.RemoveItem(item);
                    if (main.AddItem(item))
                    {
                        try { p.EquipItem(item, false); } catch { }
                    }
                    else _gear.AddItem(item);
                }
            }
        }

        /// <summary>
        /// A missing or empty key leaves that inventory empty. Exceptions are logged as warnings,
        /// not thrown.
        /// </summary>
        public void Load(Player p) {
            try {
                if (p?.m_customData == null) return;
                if (Inv != null && p.m_customData.TryGetValue(FoodKey, out string fs) && !string.IsNullOrEmpty(fs)) Inv.Load(new ZPackage(fs));
                if (_gear != null && p.m_customData.TryGetValue(GearKey, out string gs) && !string.IsNullOrEmpty(gs)) _gear.Load(new ZPackage(gs));
            } catch (Exception e) { Episode3Core.Log?.LogWarning($"[ExtraInv] load failed: {e.Message}"); }
        }
        public void Save(Player p) {
            try {
                if (p?.m_customData == null) return;
                if (Inv != null) { ZPackage z = new ZPackage(); Inv.Save(z); p.m_customData[FoodKey] = z.GetBase64(); }
                if (_gear != null) { ZPackage z = new ZPackage(); _gear.Save(z); p.m_customData[GearKey] = z.GetBase64(); }
            } catch (Exception e) { Episode3Core.Log?.LogWarning($"[ExtraInv] save failed: {e.Message}"); }
        }

        /// <summary>
        /// Runs four passes in order: eject non-consumables from the food store, top up food stacks
        /// from the main inventory, return unequipped gear to main, and move newly equipped
        /// relocatable items into gear. Each pass loops over a copied list because it changes the
        /// inventory.
        /// </summary>
        private void Validate(Player p)
        {
            Inventory main = p.GetInventory();
            if (main == null) return;

            if (Inv != null)
                foreach (var item in new List<ItemDrop.ItemData>(Inv.GetAllItems()))
                {
                    if (item == null || IsConsumable(item)) continue;
                    Inv.RemoveItem(item);
                    if (!main.AddItem(item)) Inv.AddItem(item);
                }

            if (Inv != null)
                foreach (var item in new List<ItemDrop.ItemData>(Inv.GetAllItems()))
                {
                    if (item?.m_shared == null || !IsConsumable(item)) continue;
                    // Example: max stack 20 with 7 held gives space 13. Main stacks of 5 and then
                    // 10 give moves of 5 (space 8, the emptied stack is removed) and then 8 (2
                    // stay in main).
                    int space = item.m_shared.m_maxStackSize - item.m_stack;
                    if (space <= 0) continue;
                    foreach (var o in new List<ItemDrop.ItemData>(main.GetAllItems()))
                    {
                        if (space <= 0) break;
                        if (o?.m_shared == null || o.m_shared.m_name != item.m_shared.m_name) continue;
                        // Only stacks with the same name, quality and world level are merged.
                        if (o.m_quality != item.m_quality || o.m_worldLevel != item.m_worldLevel) continue;
                        int move = Mathf.Min(space, o.m_stack);
                        item.m_stack += move; o.m_stack -= move; space -= move;
                        if (o.m_stack <= 0) main.RemoveItem(o);
                    }
                }

            if (_gear != null)
                foreach (var item in new List<ItemDrop.ItemData>(_gear.GetAllItems()))
                {
                    if (item == null) continue;
                    if (IsEquipped(p, item)) continue;
                    _gear.RemoveItem(item);
                    if (!main.AddItem(item)) _gear.AddItem(item);
                }

            foreach (var it in new List<ItemDrop.ItemData>(main.GetAllItems()))
            {
                if (it == null || !it.m_equipped || !IsRelocatable(it)) continue;
                // If relocation fails because the gear store is full, the item stays in main and
                // is unequipped there. Any exception skips that item.
                try { RelocateToGear(p, it); if (main.ContainsItem(it)) p.UnequipItem(it, true); } catch { }
            }
        }

        /// <summary>
        /// Reads only the item's own equipped flag.
        /// </summary>
        private static bool IsEquipped(Player p, ItemDrop.ItemData it) => it != null && it.m_equipped;

        private void AutoEat(Player p)
        {
            if (Inv == null) return;
            if (Episode3Config.ExtraInvAutoEat != null && !Episode3Config.ExtraInvAutoEat.Value) return;
            int guard = 0;
            foreach (var food in new List<ItemDrop.ItemData>(Inv.GetAllItems()))
            {
                // Stops after nine entries have been looked at in one call.
                if (guard++ > 8) break;
                if (food == null || !IsConsumable(food) || food.m_shared.m_food <= 0) continue;
                if (!p.CanEat(food, false)) continue;
                // Each successful meal uses one unit of the stack, and an emptied stack is removed
                // from the food store.
                if (p.EatFood(food))
                {
                    food.m_stack--;
                    if (food.m_stack <= 0) Inv.RemoveItem(food);
                }
            }
        }
    }
}
