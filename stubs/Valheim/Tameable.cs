// Stand-in for the game (Valheim): a tameable creature (saddle state).
using UnityEngine;

public class Tameable : MonoBehaviour
{
    private bool m_saddled;

    private void SetSaddle(bool enabled) { m_saddled = enabled; }
}
