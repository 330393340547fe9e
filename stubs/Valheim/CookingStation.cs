// Stand-in for the game (Valheim): CookingStation — a building component the code only looks for by type.
using UnityEngine;

public class CookingStation : MonoBehaviour { }
