// Stand-in for Unity: Random, ColorUtility, JsonUtility (handed on to Newtonsoft), Resources, Cursor, ImageConversion, SceneManagement.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// Seeded with 0, so every run rolls the same sequence until InitState reseeds it, unlike
        /// Unity, which starts from a different seed each run.
        /// </summary>
        private static System.Random s_rng = new System.Random(0);

        // Test hook named in the test brief: reseeds the generator so a roll repeats.
        public static void InitState(int seed) { s_rng = new System.Random(seed); }

        /// <summary>
        /// NextDouble stays below 1, so value and the float Range never reach their maximum, which
        /// Unity's inclusive versions can.
        /// </summary>
        public static float value => (float)s_rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_rng.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_rng.Next(minInclusive, maxExclusive);

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.black;
            // Only '#' followed by 3, 4, 6 or 8 hex digits is read: short forms are doubled and
            // six digits get alpha FF, so "#1a2" becomes 11AA22FF. Unity also accepts colour names
            // such as red, which give false here.
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#') return false;
            string h = htmlString.Substring(1);
            if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(ch => new string(ch, 2)));
            if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    // Public fields and [SerializeField] fields, nothing else, as Unity's serialiser sees them.
    public static class JsonUtility
    {
        private sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var list = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly)
                            list.Add(f);
                return list;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        private static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        /// <summary>
        /// Newtonsoft also writes what Unity's serialiser skips, such as dictionary fields and
        /// fields whose class lacks [Serializable].
        /// </summary>
        public static string ToJson(object obj) => obj == null ? "" : JsonConvert.SerializeObject(obj, s_settings);

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            return JsonConvert.DeserializeObject<T>(json, s_settings);
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOf(typeof(T), true).Cast<T>().ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Only fonts are made, named after the file name without extension and cached per
            // path; any other type gives null where Unity returns its built-in asset.
            if (!s_builtin.TryGetValue(path, out var o) || o == null)
            {
                if (typeof(T) != typeof(Font)) return null;
                s_builtin[path] = o = new Font(Path.GetFileNameWithoutExtension(path));
            }
            return o as T;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>
    /// Unity's CursorLockMode also has Confined.
    /// </summary>
    public enum CursorLockMode { None, Locked }

    // Reached by reflection ("UnityEngine.ImageConversion:LoadImage"): decodes 8-bit non-interlaced PNGs.
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                if (tex == null || data == null || data.Length < 33) return false;
                byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
                for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
                int pos = 8, w = 0, h = 0, colorType = 0, channels = 0;
                var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                    string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int start = pos + 8;
                    if (type == "IHDR")
                    {
                        w = (data[start] << 24) | (data[start + 1] << 16) | (data[start + 2] << 8) | data[start + 3];
                        h = (data[start + 4] << 24) | (data[start + 5] << 16) | (data[start + 6] << 8) | data[start + 7];
                        colorType = data[start + 9];
                        if (data[start + 8] != 8 || data[start + 12] != 0) return false;
                        // Palette PNGs (colour type 3) are rejected here, though Unity loads them,
                        // and JPEG data fails the signature check, though Unity decodes JPEG too.
                        channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 4 ? 2 : colorType == 6 ? 4 : 0;
                        if (channels == 0) return false;
                    }
                    else if (type == "IDAT") idat.Write(data, start, len);
                    else if (type == "IEND") break;
                    pos = start + len + 4;
                }
                if (w <= 0 || h <= 0) return false;
                idat.Position = 2; // zlib header
                var raw = new MemoryStream();
                using (var z = new DeflateStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                byte[] bytes = raw.ToArray();
                int stride = w * channels;
                var prev = new byte[stride];
                var cur = new byte[stride];
                var pixels = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    int off = y * (stride + 1);
                    byte filter = bytes[off];
                    for (int x = 0; x < stride; x++)
                    {
                        int a = x >= channels ? cur[x - channels] : 0, b = prev[x], c = x >= channels ? prev[x - channels] : 0;
                        int r = bytes[off + 1 + x];
                        switch (filter)
                        {
                            case 1: r += a; break;
                            case 2: r += b; break;
                            case 3: r += (a + b) / 2; break;
                            case 4:
                                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                                r += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                                break;
                        }
                        cur[x] = (byte)r;
                    }
                    // PNG rows run top-down, Unity's bottom-up.
                    int row = h - 1 - y;
                    for (int x = 0; x < w; x++)
                    {
                        int i = x * channels;
                        byte R, G, B, A;
                        switch (channels)
                        {
                            case 1: R = G = B = cur[i]; A = 255; break;
                            case 2: R = G = B = cur[i]; A = cur[i + 1]; break;
                            case 3: R = cur[i]; G = cur[i + 1]; B = cur[i + 2]; A = 255; break;
                            default: R = cur[i]; G = cur[i + 1]; B = cur[i + 2]; A = cur[i + 3]; break;
                        }
                        pixels[row * w + x] = new Color32(R, G, B, A);
                    }
                    var t = prev; prev = cur; cur = t;
                }
                tex.Resize(w, h);
                tex.SetPixels32(pixels);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private IEnumerable<GameObject> Roots() => Object.LiveOf(typeof(GameObject), true).Cast<GameObject>().Where(g => g.transform.parent == null);
        public int rootCount => Roots().Count();
        public GameObject[] GetRootGameObjects() => Roots().ToArray();
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}
