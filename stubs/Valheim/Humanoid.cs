// Stand-in for the game (Valheim): a character with an inventory and equipped items (pickup, equip, use, drop, attack).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected Attack m_currentAttack;

    public Inventory GetInventory() => m_inventory;

    public bool IsTeleportable() => m_inventory.GetAllItems().TrueForAll(i => i.m_shared.m_teleportable);

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    /// <summary>
    /// The autoequip and autoPickupDelay flags are ignored here, so a picked-up item is never
    /// equipped by this call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null) return false;
        int stack = drop.m_itemData.m_stack;
        if (!m_inventory.AddItem(drop.m_itemData)) { Message(MessageHud.MessageType.Center, "Your inventory is full"); return false; }
        Message(MessageHud.MessageType.TopLeft, "Added " + drop.m_itemData.m_shared.m_name, stack, drop.m_itemData.GetIcon());
        var nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy(); else Destroy(go);
        return true;
    }

    private ref ItemDrop.ItemData SlotFor(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: return ref m_helmetItem;
            case ItemDrop.ItemData.ItemType.Chest: return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs: return ref m_legItem;
            case ItemDrop.ItemData.ItemType.Shoulder: return ref m_shoulderItem;
            case ItemDrop.ItemData.ItemType.Utility: return ref m_utilityItem;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return ref m_leftItem;
            default: return ref m_rightItem;
        }
    }

    private static bool Equipable(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable
        && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo;

    /// <summary>
    /// triggerEquipEffects is ignored: no equip effects or visual change happen here, unlike the
    /// game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !Equipable(item)) return false;
        ref ItemDrop.ItemData slot = ref SlotFor(item);
        if (slot != null && !ReferenceEquals(slot, item)) UnequipItem(slot, triggerEquipEffects);
        SlotFor(item) = item;
        item.m_equipped = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        ref ItemDrop.ItemData slot = ref SlotFor(item);
        if (ReferenceEquals(slot, item)) slot = null;
        item.m_equipped = false;
    }

    /// <summary>
    /// Here the hand items are simply unequipped, and animation is ignored; the game keeps them
    /// hidden so they can be shown again.
    /// </summary>
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem != null) UnequipItem(m_rightItem);
        if (!onlyRightHand && m_leftItem != null) UnequipItem(m_leftItem);
    }

    // From the hotbar, the item goes first to what the player looks at, if that takes it (an offering bowl);
    // otherwise consumables are eaten (players), equipable items toggle in and out of their slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        GameObject hover = !fromInventoryGui && this is Player player ? player.GetHoverObject() : null;
        Interactable target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (this is Player p) p.ConsumeItem(inventory, item);
            return;
        }
        if (item.m_equipped) UnequipItem(item); else EquipItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0) return false;
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return false;
        if (item.m_equipped) UnequipItem(item);
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>
    /// The target takes the weapon's full damage at once here; in the game an attack lands its hits
    /// later, through the attack's own hit checks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || IsDead()) return false;
        var attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null || !attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        DrainItemDurability(weapon, weapon.m_shared.m_useDurabilityDrain);
        if (target != null)
        {
            var hit = new HitData { m_damage = weapon.GetDamage(), m_point = target.GetCenterPoint(), m_dir = (target.transform.position - transform.position).normalized };
            hit.SetAttacker(this);
            target.Damage(hit);
        }
        return true;
    }

    // Use wears an item: one with durability loses that amount.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainItemDurability(ItemDrop.ItemData item, float amount)
    {
        if (item != null && item.m_shared.m_useDurability) item.m_durability = Mathf.Max(0f, item.m_durability - amount);
    }
}
