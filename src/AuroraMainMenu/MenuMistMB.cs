using System;
using UnityEngine;
using UnityEngine.UI;

namespace AuroraMainMenu
{
    /// <summary>
    /// Replaces Valheim's main-menu smoke with aurora mist.
    /// Start() builds a Canvas behind the menu (sorting -5) holding soft
    /// UI-space gradient blobs. Update() runs a smoke-suppression sweep every
    /// 0.5s of real time. The sweep disables SmokeSpawner components, destroys
    /// Smoke objects, stops and hides anything named "smoke", and disables
    /// renderers with broken materials. Update() also animates the mist blobs
    /// every frame.
    /// </summary>
    public class MenuMistMB : MonoBehaviour
    {
        private class Blob
        {
            public RectTransform Rt;
            public Image Img;
            public float BaseX, BaseY, AmpX, AmpY, SpeedX, SpeedY, Phase;
            public float BaseA, Pulse;
        }

        private Blob[] _blobs;
        private Sprite _radial;
        private float _smokeSweep;

        private static readonly Color MistPurple = new Color(0.52f, 0.26f, 0.78f);

        private void Start()
        {
            // ---- UI layer: Canvas + blobs ----
            var cv = new GameObject("MistCanvas");
            cv.transform.SetParent(transform, false);
            var canvas = cv.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A negative sorting order draws this overlay beneath Canvases left at the default
            // order of 0, which keeps the mist behind the menu UI.
            canvas.sortingOrder = -5;
            var scaler = cv.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);

            _radial = MakeRadialSprite();

            // A fixed seed of 7 makes the blob layout identical on every launch, which keeps the
            // menu look stable.
            var rnd = new System.Random(7);
            _blobs = new Blob[8];
            for (int i = 0; i < _blobs.Length; i++)
            {
                var goB = new GameObject($"Mist{i}");
                goB.transform.SetParent(cv.transform, false);
                var img = goB.AddComponent<Image>();
                img.sprite = _radial;
                // With raycasting off, the blobs never swallow clicks meant for the menu buttons
                // underneath.
                img.raycastTarget = false;

                // Blob heights span 380 to 940 UI units and widths are 1.6 times that, so each
                // blob is a wide ellipse rather than a circle.
                float size = 380f + (float)rnd.NextDouble() * 560f;
                var rt = (RectTransform)goB.transform;
                rt.sizeDelta = new Vector2(size * 1.6f, size);

                // Even-indexed blobs sit left of centre and odd ones sit right, at 300 to 900
                // units out, so the mist frames the screen edges.
                float baseX = ((i & 1) == 0 ? -1f : 1f) * (300f + (float)rnd.NextDouble() * 600f);
                _blobs[i] = new Blob
                {
                    Rt = rt,
                    Img = img,
                    BaseX = baseX,
                    BaseY = -560f + (float)rnd.NextDouble() * 480f,
                    AmpX = 40f + (float)rnd.NextDouble() * 90f,
                    AmpY = 20f + (float)rnd.NextDouble() * 40f,
                    SpeedX = 0.03f + (float)rnd.NextDouble() * 0.06f,
                    SpeedY = 0.02f + (float)rnd.NextDouble() * 0.05f,
                    Phase = (float)rnd.NextDouble() * 6.28f,
                    BaseA = 0.06f + (float)rnd.NextDouble() * 0.07f,
                    Pulse = 0.05f + (float)rnd.NextDouble() * 0.10f,
                };
            }
        }

        private void Update()
        {
            // ---- occasional (every ~0.5s real-time) smoke-SUPPRESSION sweep ----
            _smokeSweep -= Time.unscaledDeltaTime;
            if (_smokeSweep <= 0f)
            {
                // Scanning the scene with FindObjectsOfType is costly, so the sweep runs only
                // every half second instead of every frame.
                _smokeSweep = 0.5f;
                try
                {
                    // 1) halt the smoke EMITTERS directly.
                    // Disable the SmokeSpawner components so no new smoke is emitted,
                    // destroy the spawned Smoke objects, and Stop()-with-Clear
                    // any particle system whose name contains "smoke" and hide its renderer.
                    foreach (var sp in FindObjectsOfType<SmokeSpawner>())
                        if (sp != null) sp.enabled = false;

                    foreach (var sm in FindObjectsOfType<Smoke>())
                        if (sm != null) Destroy(sm.gameObject);

                    foreach (var p in FindObjectsOfType<ParticleSystem>())
                    {
                        if (p == null ||
                            p.gameObject.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        var pr = p.GetComponent<ParticleSystemRenderer>();
                        if (pr != null) pr.enabled = false;
                    }

                    // 2) any remaining name "smoke" renderer (billboard fallback).
                    foreach (var r in FindObjectsOfType<Renderer>())
                    {
                        // Renderers that are already disabled are skipped, so repeated sweeps do
                        // no extra work on them.
                        if (r == null || !r.enabled) continue;
                        if (r.gameObject.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0)
                            r.enabled = false;
                    }

                    // 3) any renderer with a missing material, missing shader or
                    // error shader is disabled.
                    foreach (var r in FindObjectsOfType<Renderer>())
                    {
                        if (r == null || !r.enabled) continue;
                        var m = r.sharedMaterial;
                        bool broken = m == null || m.shader == null ||
                                      m.shader.name == "Hidden/InternalErrorShader";
                        // Renderers with missing or error-shader materials are disabled. Each one
                        // is logged once, because it is then disabled and skipped on later sweeps.
                        if (broken)
                        {
                            r.enabled = false;
                            AuroraMenuPlugin.Instance?.InfoLog("[MenuMist] disabled broken-material renderer '" + r.gameObject.name + "'");
                        }
                    }
                }
                catch { }
            }

            // ---- cheap UI mist blend every frame (no scene scanning, no allocs) ----
            if (_blobs == null) return;
            float t = Time.unscaledTime;
            foreach (var b in _blobs)
            {
                if (b?.Rt == null) continue;
                b.Rt.anchoredPosition = new Vector2(
                    b.BaseX + Mathf.Sin(t * b.SpeedX * 6.28f + b.Phase) * b.AmpX,
                    b.BaseY + Mathf.Sin(t * b.SpeedY * 6.28f + b.Phase * 1.7f) * b.AmpY);
                // Alpha swings by plus or minus 40% of BaseA. For example, BaseA 0.1 gives values
                // between 0.06 and 0.14.
                float a = b.BaseA + Mathf.Sin(t * b.Pulse * 6.28f + b.Phase) * b.BaseA * 0.4f;
                var c = MistPurple;
                // The floor of 0.02 stops a blob from disappearing completely at the low point of
                // its pulse.
                c.a = Mathf.Max(0.02f, a);
                b.Img.color = c;
            }
        }

        // ---- small soft radial-falloff sprite for the mist blobs ----
        private static Sprite MakeRadialSprite()
        {
            const int N = 128;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            float c = N / 2f;
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // The 0.5 offset samples at the centre of each texel, so d runs from about 0
                    // at the middle to 1 at the edge midpoints.
                    float dx = (x - c + 0.5f) / c, dy = (y - c + 0.5f) / c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - d);
                    // Squaring the alpha makes the falloff softer. Halfway out, alpha is 0.25
                    // rather than 0.5, and the corners are fully transparent.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f));
        }
    }
}
