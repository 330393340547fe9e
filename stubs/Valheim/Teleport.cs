// Stand-in for the game (Valheim): Teleport — a dungeon entrance/exit that moves the player to its target point.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "Enter";
    public Teleport m_targetPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !HaveTarget() || m_targetPoint == null) return false;
        Player player = character as Player;
        if (player == null) return false;
        Transform t = m_targetPoint.transform;
        return player.TeleportTo(t.position + t.forward, t.rotation, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveTarget() => m_targetPoint != null;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => "[E] " + m_hoverText;

    public string GetHoverName() => m_hoverText;
}
