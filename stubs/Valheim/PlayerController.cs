// Stand-in for the game (Valheim): turns the local player's input into movement each frame.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() { m_character = GetComponent<Player>(); }

    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        TakeInput();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => true;
}
