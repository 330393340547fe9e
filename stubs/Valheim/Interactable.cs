// Stand-in for the game (Valheim): Interactable — something a character can use (E) or offer an item to.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
