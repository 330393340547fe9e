// Stand-in for the game (Valheim): how far a spoken chat line carries.
public class Talker : UnityEngine.MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}
