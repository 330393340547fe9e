// Stand-in for the game (Valheim): Beehive — a building component the code only looks for by type.
using UnityEngine;

public class Beehive : MonoBehaviour { }
