// Stand-in for the game (Valheim): the item/recipe/status-effect database (real lists and lookups by name and hash).
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        // The game's lists come filled on its ObjectDB prefab; this stub fills them from Prefabs
        // when it wakes.
        m_items = new List<GameObject>(Prefabs.GetItems());
        m_StatusEffects = new List<StatusEffect>(Prefabs.GetStatusEffects());
        m_recipes.AddRange(Prefabs.GetRecipes());
        UpdateItemHashes();
        Jotunn.StandInHooks.DatabaseAwake();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateItemHashes();
        Jotunn.StandInHooks.DatabaseAwake();
    }

    internal void StandInAddItem(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_items.Contains(prefab)) m_items.Add(prefab);
        m_itemByHash[prefab.name.GetStableHashCode()] = prefab;
    }

    private void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => name != null ? GetItemPrefab(name.GetStableHashCode()) : null;
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.name.GetStableHashCode() == nameHash) return se;
        return null;
    }
}
