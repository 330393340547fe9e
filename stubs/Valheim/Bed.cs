// Stand-in for the game (Valheim): Bed — a building component the code only looks for by type.
using UnityEngine;

public class Bed : MonoBehaviour { }
