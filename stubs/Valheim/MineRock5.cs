// Stand-in for the game (Valheim): MineRock5 — takes pickaxe damage (a rock) off its health and is removed at zero.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
    public float m_health = 50f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_pickaxe;
        if (m_health > 0f) return;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy(); else Destroy(gameObject);
    }
}
