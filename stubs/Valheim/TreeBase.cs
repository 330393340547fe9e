// Stand-in for the game (Valheim): TreeBase — takes chop damage (a tree or log) off its health and is removed at zero.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeBase : MonoBehaviour
{
    public float m_health = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_chop;
        if (m_health > 0f) return;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy(); else Destroy(gameObject);
    }
}
