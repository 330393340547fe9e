// Stand-in for the game (Valheim): an item lying in the world, and the item data that inventories hold.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Shoulder, TwoHandedWeapon, Utility, TwoHandedWeaponLeft }
        public enum AnimationState { Unarmed }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public int m_value;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public StatusEffect m_consumeStatusEffect;
            public float m_armor;
            public float m_armorPerLevel;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public int m_maxQuality = 1;
            public Skills.SkillType m_skillType;
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public AnimationState m_animationState;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>
        /// worldLevel is ignored in this stub; the game also raises an item's damage with the world
        /// level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages;
            d.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1));
            return d;
        }

        /// <summary>
        /// The game's tooltip also lists stats such as weight, value, armor and damages; this stub
        /// gives only the description, stack count and durability.
        /// </summary>
        public string GetTooltip(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            string text = m_shared.m_description;
            if (stack > 1) text += "\nx" + stack;
            if (m_shared.m_useDurability) text += "\nDurability: " + Mathf.CeilToInt(m_durability) + "/" + Mathf.CeilToInt(GetMaxDurability());
            return text;
        }
    }

    public ItemData m_itemData = new ItemData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_itemData.m_shared.m_useDurability && m_itemData.m_durability <= 0f) m_itemData.m_durability = m_itemData.GetMaxDurability();
    }

    // The world item's own pickup path: its data goes into the character's inventory and the world object goes away.
    public void Pickup(Humanoid character)
    {
        if (character == null || this == null) return;
        var inv = character.GetInventory();
        if (inv == null || !inv.AddItem(m_itemData)) return;
        var nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy(); else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null) return null;
        GameObject prefab = item.m_dropPrefab;
        // With no drop prefab this stub searches the item list by name, or makes a bare object;
        // the game instantiates m_dropPrefab directly.
        if (prefab == null && ObjectDB.instance != null)
            prefab = ObjectDB.instance.m_items.Find(p => p != null && p.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == item.m_shared.m_name);
        GameObject go = prefab != null ? Instantiate(prefab, position, rotation) : new GameObject(item.m_shared.m_name);
        if (prefab == null) go.transform.position = position;
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
}
