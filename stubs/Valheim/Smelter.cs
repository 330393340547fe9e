// Stand-in for the game (Valheim): Smelter — a kiln/smelter that puts out finished items.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    public string m_name = "Smelter";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(string ore, int stack)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ore) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop != null) ItemDrop.DropItem(drop.m_itemData, stack, transform.position + transform.forward, Quaternion.identity);
    }
}
