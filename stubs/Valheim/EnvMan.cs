// Stand-in for the game (Valheim): the environment/weather manager; the stand-in world has one fixed weather.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public string m_debugEnv = "";

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}
