// Stand-in for the game (Valheim): FishingFloat — the fishing rod's float; Catch is the moment a fish is caught by the float's owner.
using System.Runtime.CompilerServices;
using UnityEngine;

public class FishingFloat : MonoBehaviour
{
    // Catching is not rebuilt (no line, no reeling): calling it is the catch, which patches observe; a fish that
    // is an item goes into the owner's inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Catch(Fish fish, Character owner)
    {
        if (fish != null && owner is Humanoid catcher && fish.GetComponent<ItemDrop>() != null) catcher.Pickup(fish.gameObject);
    }
}
