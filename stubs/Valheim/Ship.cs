// Stand-in for the game (Valheim): a sailing ship in the world.
public class Ship : UnityEngine.MonoBehaviour { }
