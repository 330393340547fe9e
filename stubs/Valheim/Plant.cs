// Stand-in for the game (Valheim): Plant — a sapling or crop placed with the cultivator.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Plant : MonoBehaviour
{
    public string m_name = "Sapling";
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
}
