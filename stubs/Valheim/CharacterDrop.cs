// Stand-in for the game (Valheim): a creature's drop list, rolled and spawned when it dies.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    // Each drop rolls its chance, then an amount between min and max (both included).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (var d in m_drops)
        {
            if (d == null || d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            // Only the min/max range is rolled in this stub, and the creature's level plays no
            // part; in the game a drop can be multiplied by level.
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var kv in drops)
        {
            if (kv.Key == null || kv.Value <= 0) continue;
            var item = kv.Key.GetComponent<ItemDrop>();
            Vector2 r = UnityEngine.Random.insideUnitCircle * dropArea;
            // This stub picks one spot for a whole entry, whereas the game scatters each dropped
            // item on its own.
            Vector3 pos = centerPos + new Vector3(r.x, 0f, r.y);
            if (item != null)
            {
                int max = Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize);
                for (int left = kv.Value; left > 0; left -= max) ItemDrop.DropItem(item.m_itemData, Mathf.Min(left, max), pos, Quaternion.identity);
            }
            else for (int n = 0; n < kv.Value; n++) Instantiate(kv.Key, pos, Quaternion.identity);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        var character = GetComponent<Character>();
        DropItems(GenerateDropList(), character != null ? character.GetCenterPoint() : transform.position, 0.5f);
    }
}
