// Stand-in for the game (Valheim): UIGroupHandler — marks a UI group as the active one.
using UnityEngine;

public class UIGroupHandler : MonoBehaviour
{
    private bool m_active;

    public void SetActive(bool active) { m_active = active; }
}
