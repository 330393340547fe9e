// Stand-in for the game (Valheim): Destructible — a breakable object (barrel, small rock…): any damage counts, removed at zero health.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (m_health > 0f) return;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy(); else Destroy(gameObject);
    }
}
