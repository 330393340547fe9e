// Stand-in for the game (Valheim): one smoke puff that a SmokeSpawner emits (the stand-in world emits none).
using UnityEngine;

public class Smoke : MonoBehaviour
{
}
