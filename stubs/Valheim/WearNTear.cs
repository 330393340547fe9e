// Stand-in for the game (Valheim): WearNTear — a built piece's health and support; Remove tells its other parts it is gone.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public Action m_onDestroyed;
    private float m_support = 100f;
    private float m_updateTimer;

    private void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 1f) return;
        m_updateTimer = 0f;
        UpdateSupport();
    }

    // Pieces stand on the ground in the stand-in, so support is always full.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport() { m_support = 100f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMinSupport() => 10f;

    // A hit on the piece: takes health off; at zero the piece is removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Remove();
    }

    public void Remove()
    {
        m_onDestroyed?.Invoke();
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.Destroy(); else Destroy(gameObject);
    }
}
