// Stand-in for the game (Valheim): ambient audio sources.
using UnityEngine;

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    private AudioSource m_musicSource;
    private AudioSource m_oceanAmbientSource;
    private AudioSource m_windLoopSource;

    private void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_oceanAmbientSource = gameObject.AddComponent<AudioSource>();
        m_windLoopSource = gameObject.AddComponent<AudioSource>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}
