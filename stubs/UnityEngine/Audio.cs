// Stand-in for Unity: AudioSource and AudioClip (keep their values, play nothing).
namespace UnityEngine
{
    /// <summary>
    /// isPlaying turns true on Play with a clip set and stays so until Stop.
    /// </summary>
    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public enum AudioType { MPEG = 13, OGGVORBIS = 14 }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
