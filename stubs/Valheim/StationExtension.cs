// Stand-in for the game (Valheim): StationExtension — a piece that upgrades a nearby crafting station; the code only looks for it by type.
using UnityEngine;

public class StationExtension : MonoBehaviour { }
