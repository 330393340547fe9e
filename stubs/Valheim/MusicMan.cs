// Stand-in for the game (Valheim): the music player.
using UnityEngine;

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    private AudioSource m_musicSource;

    private void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() { UpdateMusic(Time.deltaTime); }

    /// <summary>
    /// Does nothing here; the game selects and fades music.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateMusic(float dt) { }
}
