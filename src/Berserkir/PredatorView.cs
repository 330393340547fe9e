/*
 * Highlights nearby living, untamed characters other than the local player and darkens the screen
 * edges while a lazily created singleton component is active. Enable creates or reuses the
 * persistent object and builds the vignette texture once; Disable stops the effect and reverts
 * every glow but keeps the object. While active, Update rescans characters within 80 metres every
 * 0.2 seconds, adding markers for newcomers and dropping those gone, dead or out of range. Each
 * frame it also pushes a pulsing emission color through each marker's property block, while OnGUI
 * draws the vignette over the whole screen.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Berserkir
{
    /// <summary>
    /// Predator's Eyes: marks every living, untamed character within 80m of the local player
    /// with a pulsing red emission glow and darkens the screen edges with a vignette overlay.
    /// </summary>
    public class PredatorView : MonoBehaviour
    {
        /// <summary>
        /// Single shared instance, reset to null in OnDestroy so a later Enable builds a fresh one.
        /// </summary>
        private static PredatorView _instance;

        private bool _active = false;

        // Character → render markers (override color) while sensed
        private class EnemyMarker
        {
            /// <summary>
            /// One block per character, reused every frame; setting it on the renderers overrides
            /// _EmissionColor without changing the material's own value.
            /// </summary>
            public MaterialPropertyBlock PropertyBlock;
            public List<Renderer> AffectedRenderers = new List<Renderer>();
        }

        /// <summary>
        /// Tracks which characters currently glow; entries leave only through RemoveEnemyMarker or
        /// ClearAllMarkers.
        /// </summary>
        private Dictionary<Character, EnemyMarker> _enemyMarkers = new Dictionary<Character, EnemyMarker>();
        /// <summary>
        /// Starts at zero, so the first active Update rescans at once, then every UpdateInterval
        /// seconds.
        /// </summary>
        private float _updateTimer = 0f;
        private const float UpdateInterval = 0.2f;
        private Texture2D _vignetteTexture;

        public static void Enable()
        {
            if (_instance == null)
            {
                var go = new GameObject("PredatorView");
                _instance = go.AddComponent<PredatorView>();
                // Keeps the object alive across scene loads.
                DontDestroyOnLoad(go);
            }

            _instance._active = true;
            // Repeated calls return early once the texture exists.
            _instance.CreateVignetteTexture();
        }

        public static void Disable()
        {
            if (_instance != null)
            {
                _instance._active = false;
                // The object and texture stay alive; markers are cleared so characters stop
                // glowing immediately.
                _instance.ClearAllMarkers();
            }
        }

        private void CreateVignetteTexture()
        {
            if (_vignetteTexture != null) return;

            int size = 256;
            _vignetteTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);

            float center = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps each pixel to roughly -1..1 around the centre, so distance is 0 in the
                    // middle, 1 at the edge midpoints and about 1.41 at the corners.
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);

                    // Vignette: strong at edges, fade in middle
                    float alpha = Mathf.Clamp01((distance - 0.3f) / 0.7f);
                    // Within 0.3 of the centre alpha stays 0; at distance 0.65 the clamp gives
                    // 0.5, squared 0.25, times 0.6 is 0.15; edges and corners reach the 0.6 cap.
                    alpha = alpha * alpha * 0.6f; // ease-in curve
                    _vignetteTexture.SetPixel(x, y, new Color(0.1f, 0.1f, 0.15f, alpha));
                }
            }

            // Uploads the SetPixel changes to the GPU; without it the drawn texture would not show
            // them.
            _vignetteTexture.Apply();
        }

        private void OnGUI()
        {
            // The texture is stretched over the full screen, so the round fade becomes an ellipse
            // on non-square displays.
            if (!_active || _vignetteTexture == null) return;

            // Draw vignette overlay
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _vignetteTexture, ScaleMode.StretchToFill);
        }

        private void Update()
        {
            if (!_active) return;

            _updateTimer -= Time.deltaTime;
            if (_updateTimer <= 0f)
            {
                _updateTimer = UpdateInterval;
                UpdateEnemyMarkers();
            }

            // Oscillates between 0 and 1 with a period of about 1.57 seconds (2π/4).
            float pulse = 0.5f + Mathf.Sin(Time.time * 4.0f) * 0.5f;

            // Pulsating red glow on marked enemies
            foreach (var item in _enemyMarkers)
            {
                // Dead characters stop being updated here right away, before the next rescan
                // removes their marker.
                if (item.Value.PropertyBlock != null && item.Key != null && !item.Key.IsDead())
                {
                    // Red reaches 3, above 1, so the glow can exceed normal brightness; green adds
                    // a slight orange tint.
                    Color emissionColor = new Color(pulse * 3.0f, pulse * 0.2f, 0f);
                    item.Value.PropertyBlock.SetColor("_EmissionColor", emissionColor);
                    foreach (Renderer r in item.Value.AffectedRenderers)
                    {
                        if (r != null)
                            r.SetPropertyBlock(item.Value.PropertyBlock);
                    }
                }
            }
        }

        private void UpdateEnemyMarkers()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            Vector3 playerPos = player.transform.position;
            float enhancedVision = 80f;

            var seenNow = new HashSet<Character>();

            // Skips the local player, dead and tamed characters, then keeps those within 80
            // metres; only newcomers get a marker, so the renderer lookup runs once per character.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                if (c == player) continue;
                if (c.IsDead()) continue;
                if (c.IsTamed()) continue;

                float dist = Vector3.Distance(c.transform.position, playerPos);
                if (dist > enhancedVision) continue;

                seenNow.Add(c);
                if (!_enemyMarkers.ContainsKey(c))
                    AddEnemyMarker(c);
            }

            // Remove markers for enemies no longer within range
            var toRemove = new List<Character>();
            // Removals are collected first because changing a Dictionary while enumerating it
            // throws.
            foreach (var item in _enemyMarkers)
            {
                if (item.Key == null) { continue; }
                if (!seenNow.Contains(item.Key) || item.Key.IsDead())
                    toRemove.Add(item.Key);
            }
            foreach (var c in toRemove) { if (c != null) RemoveEnemyMarker(c); }
        }

        private void AddEnemyMarker(Character character)
        {
            if (_enemyMarkers.ContainsKey(character))
                return;

            var marker = new EnemyMarker();
            marker.PropertyBlock = new MaterialPropertyBlock();

            // Find all renderers on the character
            var renderers = character.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                // Only mesh renderers are kept, so other renderer types such as particle renderers
                // are left alone.
                if (r is SkinnedMeshRenderer || r is MeshRenderer)
                {
                    marker.AffectedRenderers.Add(r);

                    // Enable emission on materials so the glow shows
                    foreach (var mat in r.materials)
                    {
                        if (mat != null)
                        {
                            mat.EnableKeyword("_EMISSION");
                        }
                    }
                }
            }

            _enemyMarkers[character] = marker;
        }

        private void RemoveEnemyMarker(Character character)
        {
            if (_enemyMarkers.TryGetValue(character, out var marker))
            {
                if (marker.PropertyBlock != null)
                {
                    // Black emission turns the glow off; the emission keyword stays enabled on the
                    // materials.
                    marker.PropertyBlock.SetColor("_EmissionColor", Color.black);
                    foreach (var r in marker.AffectedRenderers)
                    {
                        if (r != null)
                            r.SetPropertyBlock(marker.PropertyBlock);
                    }
                }
                _enemyMarkers.Remove(character);
            }
        }

        private void ClearAllMarkers()
        {
            foreach (var item in _enemyMarkers)
            {
                if (item.Value.PropertyBlock != null)
                {
                    item.Value.PropertyBlock.SetColor("_EmissionColor", Color.black);
                    foreach (var r in item.Value.AffectedRenderers)
                    {
                        if (r != null)
                            r.SetPropertyBlock(item.Value.PropertyBlock);
                    }
                }
            }
            // Cleared after the loop, since the enumeration above must not see the collection
            // change.
            _enemyMarkers.Clear();
        }

        void OnDestroy()
        {
            // Reverts glows before the component goes away, then frees the texture, which is not
            // released automatically.
            ClearAllMarkers();
            if (_vignetteTexture != null)
            {
                Destroy(_vignetteTexture);
            }
            _instance = null;
        }
    }
}
