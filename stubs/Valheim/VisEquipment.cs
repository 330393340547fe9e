// Stand-in for the game (Valheim): the visible equipment models on a character.
public class VisEquipment : UnityEngine.MonoBehaviour { }
