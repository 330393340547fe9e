// Stand-in for the game (Valheim): emits smoke puffs from a chimney or fire (the stand-in world emits none).
using UnityEngine;

public class SmokeSpawner : MonoBehaviour
{
}
