// Stand-in for the game (Valheim): TeleportWorld — a portal; using it takes the player to the other portal with the same tag.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<TeleportWorld> s_portals = new List<TeleportWorld>();
    public string m_tag = "";

    private void Awake() { s_portals.Add(this); }

    private void OnDestroy() { s_portals.Remove(this); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        Player player = human as Player;
        if (hold || player == null) return false;
        Teleport(player);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Teleport(Player player)
    {
        // Carried items are not checked here, unlike the game, which refuses to teleport a player
        // carrying items that cannot go through portals.
        TeleportWorld target = s_portals.Find(p => p != null && p != this && p.gameObject.activeInHierarchy && p.m_tag == m_tag);
        if (target == null) { player.Message(MessageHud.MessageType.Center, "No connected portal"); return; }
        Transform t = target.transform;
        player.TeleportTo(t.position + t.forward * 2f, t.rotation, true);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => "Portal \"" + m_tag + "\"\n[E] Travel";

    public string GetHoverName() => "Portal";
}
