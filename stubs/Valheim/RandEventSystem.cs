// Stand-in for the game (Valheim): random raids; none ever runs in the stand-in world.
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public object GetCurrentRandomEvent() => null;
}
