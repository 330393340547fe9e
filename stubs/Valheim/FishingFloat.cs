// Stand-in for the game (Valheim): FishingFloat — the fishing rod's float; Catch is the moment a fish is caught by the float's owner.
using System.Runtime.CompilerServices;
using UnityEngine;

public class FishingFloat : MonoBehaviour
{
    // Catching is not rebuilt (no line, no reeling): calling it is the catch, which patches observe.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Catch(Fish fish, Character owner) { }
}
