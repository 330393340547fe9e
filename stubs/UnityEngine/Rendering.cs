// Stand-in for Unity: rendering assets and components that keep their properties and draw nothing.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Clamp = 1 }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_pixels = new Color[Math.Max(0, width * height)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color;
        }

        /// <summary>
        /// Leaves the pixels as they were; Unity's ReadPixels copies the given rectangle from the
        /// active RenderTexture or the screen into the texture at destX, destY.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public Color32[] GetPixels32() { var r = new Color32[m_pixels.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_pixels[i]; return r; }
        public void SetPixels(Color[] colors) { Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length)); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length && i < m_pixels.Length; i++) m_pixels[i] = colors[i]; }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

        internal void Resize(int w, int h)
        {
            width = w; height = h;
            m_pixels = new Color[w * h];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit);

        /// <summary>
        /// pixelsPerUnit is dropped and pivot is stored as passed. Unity keeps pixelsPerUnit on the
        /// sprite and reports pivot in pixels, so a pivot of (0.5, 0.5) on a 64 by 64 rect reads
        /// back as (32, 32) there but as (0.5, 0.5) here.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot };
        }
    }

    public enum SpriteMeshType { FullRect }

    public static class Graphics
    {
        /// <summary>
        /// Copies nothing, so dest keeps its contents; Unity's Blit draws source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public enum FontStyle { Normal, Bold, Italic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component { }

    public class Camera : Behaviour
    {
        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var o in LiveOf(typeof(Camera), false))
                    if (o is Camera c && c.enabled && c.tag == "MainCamera") return c;
                return null;
            }
        }

        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = Color.black;
        /// <summary>
        /// Draws nothing and leaves targetTexture untouched; Unity renders the camera's view into
        /// it or to the screen.
        /// </summary>
        public void Render() { }
    }

    public class Material : Object
    {
        private readonly System.Collections.Generic.Dictionary<string, object> m_props = new System.Collections.Generic.Dictionary<string, object>();
        private readonly System.Collections.Generic.HashSet<string> m_keywords = new System.Collections.Generic.HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source.m_props) m_props[kv.Key] = kv.Value;
            foreach (var k in source.m_keywords) m_keywords.Add(k);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => m_props.TryGetValue("_MainTex", out var t) ? t as Texture : null; set => m_props["_MainTex"] = value; }

        /// <summary>
        /// Only properties set on this material count, so a new material reports false for
        /// properties its shader declares; Unity's HasProperty checks the shader.
        /// </summary>
        public bool HasProperty(string name) => m_props.ContainsKey(name);
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => m_props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => m_props[name] = value;
        public void SetInt(string name, int value) => m_props[name] = (float)value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    public sealed class Shader : Object
    {
        private static readonly System.Collections.Generic.Dictionary<string, Shader> s_shaders = new System.Collections.Generic.Dictionary<string, Shader>();
        private static readonly System.Collections.Generic.Dictionary<string, object> s_globals = new System.Collections.Generic.Dictionary<string, object>();

        /// <summary>
        /// Any non-empty name yields a shader, made on first request and returned again for the
        /// same name afterwards; Unity returns null for a name that matches no shader.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out var s) || s == null) s_shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static void SetGlobalFloat(string name, float value) => s_globals[name] = value;
        public static void SetGlobalColor(string name, Color value) => s_globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => s_globals[name] = value;
        public static void EnableKeyword(string keyword) => s_globals[keyword] = true;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly System.Collections.Generic.Dictionary<string, object> m_props = new System.Collections.Generic.Dictionary<string, object>();
        public void SetColor(string name, Color value) => m_props[name] = value;
    }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }

        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary does nothing; Unity pools temporary
        /// textures and may hand back one released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public void Release() { }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private bool m_instanced;

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }

        // The first read hands out copies owned by this renderer, as Unity does.
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; m_instanced = true; }
        }

        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; m_instanced = true; }
        }

        private void Instance()
        {
            if (m_instanced) return;
            m_instanced = true;
            for (int i = 0; i < m_materials.Length; i++)
                if (m_materials[i] != null) m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed class Mesh : Object { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LightType { Spot = 0, Point = 2 }
    public enum LightShadows { None }
    public enum LightRenderMode { ForcePixel = 1 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public enum PrimitiveType { Sphere, Capsule, Cylinder }

    [System.Flags] public enum HideFlags { DontSave = 52, HideAndDontSave = 61 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; } = Color.gray;
        public static float ambientIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
    }

    public enum FogMode { ExponentialSquared = 3 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        private GradientColorKey[] colorKeys = new GradientColorKey[0];
        private GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public class AnimationCurve
    {
        private readonly System.Collections.Generic.SortedList<float, float> m_keys = new System.Collections.Generic.SortedList<float, float>();

        public int AddKey(float time, float value)
        {
            if (m_keys.ContainsKey(time)) return -1;
            m_keys.Add(time, value);
            return m_keys.IndexOfKey(time);
        }
    }

    public sealed class AssetBundle : Object
    {
        private readonly System.Collections.Generic.Dictionary<string, Object> m_assets = new System.Collections.Generic.Dictionary<string, Object>();

        // A missing file gives null; the stand-in reads no bundle format, so a file that exists gives a bundle
        // that hands out a blank placeholder for each asset asked by name (kept out of the scene's finds).
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            return new AssetBundle { name = System.IO.Path.GetFileName(path) };
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!m_assets.TryGetValue(name, out var o))
            {
                m_assets[name] = o = typeof(T) == typeof(GameObject) ? new GameObject(name) : (Object)System.Activator.CreateInstance(typeof(T), true);
                o.name = name;
                o.hideFlags = HideFlags.HideAndDontSave;
            }
            return o as T;
        }
        public string[] GetAllAssetNames() => new System.Collections.Generic.List<string>(m_assets.Keys).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum AmbientMode { Flat = 3 }
    public enum ShadowCastingMode { Off, On }
}
