// Stand-in for the game (Valheim): Fish — a fish in the water, the thing a fishing float catches (named by the catch patch only).
using UnityEngine;

public class Fish : MonoBehaviour { }
