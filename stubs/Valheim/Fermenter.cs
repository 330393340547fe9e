// Stand-in for the game (Valheim): Fermenter — a building component the code only looks for by type.
using UnityEngine;

public class Fermenter : MonoBehaviour { }
