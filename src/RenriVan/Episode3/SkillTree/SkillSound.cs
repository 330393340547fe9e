/*
 * Plays an MP3 chime through a lazily created, scene-persistent GameObject that carries a 2D
 * AudioSource at 0.8 volume. The first Play call starts a coroutine that loads the clip from the
 * folder holding the running assembly and plays it when ready. Later calls play the cached clip at
 * once, and calls made while the load is still running are dropped. A missing or failed file is
 * logged and, because the load flag stays set, is never retried.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace RenriVan.Episode3.SkillTree
{
    /// <summary>
    /// Plays the skill-acquisition jingle once (0.8 volume) when the local
    /// player unlocks a node. Clip loaded lazily from septagon_skill_acquire.mp3
    /// next to the DLL.
    /// </summary>
    public class SkillSound : MonoBehaviour
    {
        private static SkillSound _instance;
        private AudioSource _source;
        private AudioClip _clip;
        private bool _loadStarted;

        /// <summary>
        /// Created on first access; DontDestroyOnLoad keeps the object and its loaded clip across
        /// scene changes.
        /// </summary>
        private static SkillSound Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("Aurora_SkillSound");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<SkillSound>();
                }
                return _instance;
            }
        }

        private void Awake()
        {
            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            // spatialBlend 0 makes the sound 2D, so its volume does not depend on where the object
            // sits.
            _source.spatialBlend = 0f;
            _source.volume = 0.8f;
        }

        public static void Play()
        {
            var s = Instance;
            if (s._clip != null)
            {
                s._source.PlayOneShot(s._clip);
                return;
            }
            if (!s._loadStarted)
            {
                s._loadStarted = true;
                s.StartCoroutine(s.LoadAndPlay());
            }
        }

        private IEnumerator LoadAndPlay()
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = Path.Combine(dir ?? "", "septagon_skill_acquire.mp3");
            if (!File.Exists(path))
            {
                Episode3Core.Log?.LogWarning("[SkillSound] not found: " + path);
                yield break;
            }
            using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path.Replace("\\", "/"), AudioType.MPEG))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { Episode3Core.Log?.LogWarning("[SkillSound] load failed: " + req.error); yield break; }
                _clip = DownloadHandlerAudioClip.GetContent(req);
            }
            if (_clip != null) _source.PlayOneShot(_clip);
        }
    }
}
