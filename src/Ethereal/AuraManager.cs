/*
 * Gives listed players a glowing aura. AuraManager keeps one aura GameObject per Player in a
 * static dictionary, and each aura carries an EtherealAuraEffect that builds a point light and
 * three particle systems. ApplyAura first clears any old aura through RemoveAura, so each player
 * has at most one tracked aura. Rainbow auras also get an entry in a hue dictionary;
 * UpdateAllAuras advances that hue on each call and passes it to the effect through UpdateColor.
 * ApplyAurasToAllPlayers rebuilds auras whose object has gone, using the color EtherealPlugin
 * stores for each player name, and CleanupDeadAuras drops entries whose player or aura object
 * Unity reports as destroyed.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Ethereal
{
    public static class AuraManager
    {
        /// <summary>
        /// The same name is used to create the aura child and to find it again in RemoveAura, so
        /// both must stay in step.
        /// </summary>
        private const string AuraObjectName = "EtherealAura";
        /// <summary>
        /// Keys are Player components. Unity's overloaded == reports a destroyed Player as null
        /// even while the reference is still a key, which is how CleanupDeadAuras finds stale
        /// entries.
        /// </summary>
        private static Dictionary<Player, GameObject> _activeAuras = new Dictionary<Player, GameObject>();
        /// <summary>
        /// Only rainbow auras have an entry here. The value is an HSV hue kept in [0, 1).
        /// </summary>
        private static Dictionary<Player, float> _rainbowHue = new Dictionary<Player, float>();

        /// <summary>
        /// Apply an aura effect to a player
        /// </summary>
        public static void ApplyAura(Player player, string colorName)
        {
            if (player == null) return;

            // Remove existing aura first
            RemoveAura(player);

            // This check runs after RemoveAura, so passing "None" or an empty name clears the
            // player's aura and builds nothing.
            if (colorName == "None" || string.IsNullOrEmpty(colorName))
                return;

            // Get color for this aura type
            Color auraColor = EtherealPlugin.GetAuraColor(colorName);

            // Create aura GameObject
            GameObject auraObj = new GameObject(AuraObjectName);
            // Parenting makes the aura follow the player and be destroyed with it. It sits one
            // unit above the player's origin.
            auraObj.transform.SetParent(player.transform);
            auraObj.transform.localPosition = new Vector3(0, 1f, 0);

            // Add aura effect component
            EtherealAuraEffect effect = auraObj.AddComponent<EtherealAuraEffect>();
            // Initialize must run right after AddComponent. Until it does, the effect has no
            // light, particles or player, and its Update does nothing.
            effect.Initialize(colorName, auraColor, player);

            // This overwrites any earlier entry; RemoveAura has already destroyed that object.
            _activeAuras[player] = auraObj;

            // If rainbow, track for animation
            if (colorName == "Rainbow")
            {
                // Hue 0 is red, so each rainbow aura starts its cycle from red.
                _rainbowHue[player] = 0f;
            }

            EtherealPlugin.Log.LogInfo($"Applied {colorName} aura to {player.GetPlayerName()}");
        }

        /// <summary>
        /// Remove aura from a player
        /// </summary>
        public static void RemoveAura(Player player)
        {
            if (player == null) return;

            if (_activeAuras.TryGetValue(player, out GameObject auraObj))
            {
                if (auraObj != null)
                {
                    UnityEngine.Object.Destroy(auraObj);
                }
                _activeAuras.Remove(player);
            }

            // The hue entry is removed even when no aura entry existed, so a stale rainbow entry
            // cannot outlive its aura.
            _rainbowHue.Remove(player);

            // Also check for any child auras
            Transform childAura = player.transform.Find("AuraTrail");
            // The trail object is parented to the player rather than to the aura object, so
            // destroying the aura object alone would leave it behind. Find looks only at direct
            // children.
            if (childAura != null)
            {
                UnityEngine.Object.Destroy(childAura.gameObject);
            }

            // This catches an aura child that is still on the player but is not in the dictionary.
            // Find returns only the first matching direct child.
            Transform eAura = player.transform.Find(AuraObjectName);
            if (eAura != null)
            {
                UnityEngine.Object.Destroy(eAura.gameObject);
            }
        }

        /// <summary>
        /// Update all rainbow auras (called from Update)
        /// </summary>
        public static void UpdateAllAuras()
        {
            // Update rainbow auras
            var playersToUpdate = new List<Player>(_rainbowHue.Keys);
            // The loop runs over a copy of the keys because writing _rainbowHue[player] below
            // would invalidate an enumerator over the dictionary itself.
            foreach (var player in playersToUpdate)
            {
                if (player == null) continue;

                // A player with a hue entry but no live aura is skipped, and its hue stays
                // unchanged.
                if (_activeAuras.TryGetValue(player, out GameObject auraObj))
                {
                    if (auraObj != null)
                    {
                        EtherealAuraEffect effect = auraObj.GetComponent<EtherealAuraEffect>();
                        if (effect != null)
                        {
                            // Update rainbow hue
                            float hue = (_rainbowHue[player] + Time.deltaTime * 0.2f) % 1f;
                            // The hue advances 0.2 per second, so a full cycle takes 5 seconds. At
                            // 60 fps that is about 0.0033 per frame, and the modulo wraps 0.999 +
                            // 0.0033 = 1.0023 to 0.0023.
                            _rainbowHue[player] = hue;

                            // Saturation 0.8 and value 1 keep every hue bright but slightly pale.
                            Color rainbowColor = Color.HSVToRGB(hue, 0.8f, 1f);
                            effect.UpdateColor(rainbowColor);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clean up auras for disconnected players
        /// </summary>
        public static void CleanupDeadAuras()
        {
            // Stale keys are gathered first because removing from a dictionary while iterating it
            // with foreach throws.
            var playersToRemove = new List<Player>();
            
            foreach (var kvp in _activeAuras)
            {
                // This relies on Unity's null comparison: a destroyed Player or GameObject
                // compares equal to null, though the reference still works as a key for Remove.
                if (kvp.Key == null || kvp.Value == null)
                {
                    playersToRemove.Add(kvp.Key);
                }
            }

            foreach (var player in playersToRemove)
            {
                _activeAuras.Remove(player);
                _rainbowHue.Remove(player);
            }
        }

        /// <summary>
        /// Apply auras to all loaded players (called periodically)
        /// </summary>
        public static void ApplyAurasToAllPlayers()
        {
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null) continue;

                string playerName = player.GetPlayerName();
                var etherealData = EtherealPlugin.GetEtherealData(playerName);

                // Players with no stored data or with "None" selected are left alone. Empty names
                // are handled by ApplyAura's own check.
                if (etherealData != null && etherealData.SelectedColor != "None")
                {
                    // Check if aura still needs to be applied
                    if (!_activeAuras.ContainsKey(player) || _activeAuras[player] == null)
                    {
                        // Only players with no entry or with a destroyed aura object are rebuilt,
                        // so calling this often does not restart existing auras or reset rainbow
                        // hues.
                        ApplyAura(player, etherealData.SelectedColor);
                    }
                }
            }
        }

        /// <summary>
        /// Check if a player has an aura active
        /// </summary>
        public static bool HasAura(Player player)
        {
            // The result is true only while the tracked aura GameObject still exists, not merely
            // while an entry is present.
            return _activeAuras.ContainsKey(player) && _activeAuras[player] != null;
        }
    }

    /// <summary>
    /// MonoBehaviour that handles the visual effects for an Ethereal player's aura
    /// </summary>
    public class EtherealAuraEffect : MonoBehaviour
    {
        private string _colorName;
        /// <summary>
        /// The trail emission in Update reads this field, and UpdateColor replaces it, so rainbow
        /// trails follow the current hue.
        /// </summary>
        private Color _baseColor;
        private Light _auraLight;
        private ParticleSystem _particleSystem;
        private ParticleSystem _sparkleSystem;
        private ParticleSystem _trailSystem;
        private Player _player;
        /// <summary>
        /// Holds the player's position from the previous frame. Update compares it with the current
        /// position to decide whether the player is moving.
        /// </summary>
        private Vector3 _lastPosition;
        private float _pulseTime = 0f;
        /// <summary>
        /// Builds up while the player is moving and paces trail emission to one particle per 0.15
        /// seconds.
        /// </summary>
        private float _trailEmissionTimer = 0f;

        public void Initialize(string colorName, Color color, Player player)
        {
            _colorName = colorName;
            _baseColor = color;
            _player = player;
            // Starting from the player's current position stops the first Update from treating a
            // jump from the origin as movement.
            _lastPosition = player != null ? player.transform.position : Vector3.zero;

            // Create aura light and particles
            CreatePointLight();
            CreateMainParticles();
            CreateSparkleParticles();
            CreateTrailParticles();
        }

        private void CreatePointLight()
        {
            GameObject lightObj = new GameObject("AuraLight");
            lightObj.transform.SetParent(transform);
            lightObj.transform.localPosition = Vector3.zero;

            _auraLight = lightObj.AddComponent<Light>();
            _auraLight.type = LightType.Point;
            _auraLight.color = _baseColor;
            _auraLight.intensity = 1.5f;
            // The light reaches 4 units, and shadows are turned off below.
            _auraLight.range = 4f;
            _auraLight.shadows = LightShadows.None;
        }

        private void CreateMainParticles()
        {
            GameObject particleObj = new GameObject("AuraParticles");
            particleObj.transform.SetParent(transform);
            particleObj.transform.localPosition = Vector3.zero;

            _particleSystem = particleObj.AddComponent<ParticleSystem>();
            var main = _particleSystem.main;
            main.loop = true;
            main.startLifetime = 2f;
            main.startSpeed = 0.3f;
            main.startSize = 0.15f;
            main.maxParticles = 50;
            // In world simulation space, particles keep drifting where they spawned instead of
            // being carried along with the player.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = new Color(_baseColor.r, _baseColor.g, _baseColor.b, 0.6f);

            var emission = _particleSystem.emission;
            emission.rateOverTime = 20f;

            var shape = _particleSystem.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.5f;

            var colorOverLifetime = _particleSystem.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha rises from 0 to 0.6 by 30% of a particle's lifetime, holds until 70%, then
            // fades back to 0.
            gradient.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(_baseColor, 0f),
                    new GradientColorKey(_baseColor, 1f)
                },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.6f, 0.3f),
                    new GradientAlphaKey(0.6f, 0.7f),
                    new GradientAlphaKey(0f, 1f)
                }
            );
            colorOverLifetime.color = gradient;

            var sizeOverLifetime = _particleSystem.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            AnimationCurve curve = new AnimationCurve();
            curve.AddKey(0f, 0.5f);
            curve.AddKey(0.5f, 1f);
            curve.AddKey(1f, 0f);
            // With a multiplier of 1, the curve scales startSize directly: 0.075 at birth, 0.15 at
            // mid-life, then 0.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, curve);

            var velocityOverLifetime = _particleSystem.velocityOverLifetime;
            velocityOverLifetime.enabled = true;
            // The upward drift of 0.5 adds to the 0.3 start speed outward from the 0.5-radius
            // sphere, so particles rise as they spread.
            velocityOverLifetime.y = 0.5f;

            var renderer = particleObj.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // Each particle system gets its own material and texture, and OnDestroy destroys both.
            renderer.material = CreateParticleMaterial();
        }

        private void CreateSparkleParticles()
        {
            GameObject sparkleObj = new GameObject("AuraSparkles");
            sparkleObj.transform.SetParent(transform);
            sparkleObj.transform.localPosition = Vector3.zero;

            _sparkleSystem = sparkleObj.AddComponent<ParticleSystem>();
            var main = _sparkleSystem.main;
            main.loop = true;
            main.startLifetime = 1f;
            // With zero start speed, sparkles stay where they spawn in world space. They spawn on
            // a wider sphere (0.8) than the main particles.
            main.startSpeed = 0f;
            main.startSize = 0.08f;
            main.maxParticles = 30;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = new Color(1f, 1f, 1f, 0.8f);

            var emission = _sparkleSystem.emission;
            emission.rateOverTime = 15f;

            var shape = _sparkleSystem.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.8f;

            var colorOverLifetime = _sparkleSystem.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            // Sparkles go from white to the aura color at mid-life and back to white, and are
            // fully opaque only at the midpoint.
            gradient.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(_baseColor, 0.5f),
                    new GradientColorKey(Color.white, 1f)
                },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.5f),
                    new GradientAlphaKey(0f, 1f)
                }
            );
            colorOverLifetime.color = gradient;

            var sizeOverLifetime = _sparkleSystem.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            AnimationCurve curve = new AnimationCurve();
            curve.AddKey(0f, 0f);
            curve.AddKey(0.2f, 1f);
            curve.AddKey(0.5f, 0.3f);
            curve.AddKey(0.8f, 1f);
            curve.AddKey(1f, 0f);
            // The curve makes each sparkle pulse twice: full size at 20%, down to 0.3 at 50%, full
            // again at 80%, then 0.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, curve);

            var renderer = sparkleObj.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.material = CreateParticleMaterial();
        }

        private void CreateTrailParticles()
        {
            GameObject trailObj = new GameObject("AuraTrail");
            // The trail is parented to the aura's parent, the player, so it sits 0.1 above the
            // player's origin near the feet. It is therefore not destroyed with the aura object,
            // which is why OnDestroy and RemoveAura remove it explicitly.
            trailObj.transform.SetParent(transform.parent);
            trailObj.transform.localPosition = new Vector3(0, 0.1f, 0);

            _trailSystem = trailObj.AddComponent<ParticleSystem>();
            var main = _trailSystem.main;
            main.loop = true;
            main.startLifetime = 2f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.5f);
            main.maxParticles = 100;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = new Color(_baseColor.r, _baseColor.g, _baseColor.b, 0.5f);

            var emission = _trailSystem.emission;
            emission.rateOverTime = 0f; // Emit manually on movement
            // With both rates at zero, the system emits nothing by itself; every trail particle
            // comes from Emit in Update.
            emission.rateOverDistance = 0f;

            var shape = _trailSystem.shape;
            // With the shape disabled, each particle spawns exactly at the position set in
            // EmitParams.
            shape.enabled = false;

            var colorOverLifetime = _trailSystem.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(_baseColor, 0f),
                    new GradientColorKey(_baseColor, 0.5f),
                    new GradientColorKey(_baseColor * 0.5f, 1f)
                },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0.6f, 0f),
                    new GradientAlphaKey(0.4f, 0.5f),
                    new GradientAlphaKey(0f, 1f)
                }
            );
            // Trail particles dim to half color and fade from 0.6 alpha to 0 over their life.
            colorOverLifetime.color = gradient;

            var sizeOverLifetime = _trailSystem.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            AnimationCurve curve = new AnimationCurve();
            curve.AddKey(0f, 1f);
            curve.AddKey(1f, 0f);
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, curve);

            var renderer = trailObj.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.material = CreateParticleMaterial();
        }

        private Material CreateParticleMaterial()
        {
            // Try to find a good particle shader
            Material mat = null;

            // Try unlit particle shader first
            string[] shaderNames = new string[]
            {
                "Particles/Standard Unlit",
                "Legacy Shaders/Particles/Additive",
                "Particles/Additive",
                "Sprites/Default"
            };

            // Shaders are tried in order, and the first one that Shader.Find returns is used.
            foreach (string name in shaderNames)
            {
                Shader shader = Shader.Find(name);
                if (shader != null)
                {
                    mat = new Material(shader);
                    break;
                }
            }

            if (mat == null)
            {
                // Fallback to standard
                mat = new Material(Shader.Find("Standard"));
            }

            // Create a simple circle texture
            Texture2D circleTexture = CreateCircleTexture(32);
            // Each call builds a new 32-pixel texture, so every material owns its own texture.
            mat.mainTexture = circleTexture;

            return mat;
        }

        /// <summary>
        /// Each pixel's alpha falls off with the square of its distance from the center. For size
        /// 32 the center and radius are both 16: a pixel at distance 8 gets (1 - 0.5)² = 0.25, and
        /// the corners, beyond 16, get 0.
        /// </summary>
        private Texture2D CreateCircleTexture(int size)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float center = size / 2f;
            float radius = size / 2f;

            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                    float alpha = Mathf.Clamp01(1f - (dist / radius));
                    alpha = alpha * alpha; // Softer edges
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            // Apply uploads the SetPixel changes; without it the texture would not show them.
            texture.Apply();
            return texture;
        }

        public void UpdateColor(Color newColor)
        {
            // Storing the new color here means trail particles emitted later in Update use it.
            _baseColor = newColor;

            if (_auraLight != null)
            {
                _auraLight.color = newColor;
            }

            if (_particleSystem != null)
            {
                var main = _particleSystem.main;
                // startColor affects only particles emitted after this call; particles already
                // alive keep their color.
                main.startColor = new Color(newColor.r, newColor.g, newColor.b, 0.6f);
            }

            if (_trailSystem != null)
            {
                var main = _trailSystem.main;
                main.startColor = new Color(newColor.r, newColor.g, newColor.b, 0.5f);
            }
        }

        private void Update()
        {
            // Pulse effect on light
            _pulseTime += Time.deltaTime;
            // The sine swings pulse between 0.8 and 1.2 with a period of π seconds (about 3.14),
            // so the light's intensity moves between 1.2 and 1.8.
            float pulse = 1f + Mathf.Sin(_pulseTime * 2f) * 0.2f;
            if (_auraLight != null)
            {
                _auraLight.intensity = 1.5f * pulse;
            }

            // Emit trail particles when player moves
            if (_player != null && _trailSystem != null)
            {
                Vector3 currentPosition = _player.transform.position;
                float distance = Vector3.Distance(currentPosition, _lastPosition);

                // The threshold is per frame: at 60 fps it means about 3 units per second, while
                // at lower frame rates slower movement passes it.
                if (distance > 0.05f) // Player is moving
                {
                    // The timer is not reset when the player stops, so time already built up
                    // carries over to the next movement.
                    _trailEmissionTimer += Time.deltaTime;
                    if (_trailEmissionTimer >= 0.15f) // Emit every 0.15 seconds while moving
                    {
                        _trailEmissionTimer = 0f;
                        
                        // Emit trail particles at current position
                        var emitParams = new ParticleSystem.EmitParams();
                        // Each particle is jittered by up to ±0.2 on the horizontal axes and
                        // raised 0.05, so the trail is not a single line.
                        emitParams.position = currentPosition + new Vector3(
                            Random.Range(-0.2f, 0.2f),
                            0.05f,
                            Random.Range(-0.2f, 0.2f)
                        );
                        emitParams.velocity = Vector3.up * 0.1f;
                        emitParams.startSize = Random.Range(0.3f, 0.5f);
                        emitParams.startLifetime = Random.Range(1.5f, 2.5f);
                        // The EmitParams values replace the system's start values for this
                        // particle, so it uses the current _baseColor at alpha 0.6.
                        emitParams.startColor = new Color(_baseColor.r, _baseColor.g, _baseColor.b, 0.6f);
                        
                        _trailSystem.Emit(emitParams, 1);
                    }
                }

                // Updated every frame, moving or not, so distance is always a one-frame
                // displacement.
                _lastPosition = currentPosition;
            }
        }

        private void OnDestroy()
        {
            // Clean up materials and textures
            CleanupParticleSystem(_particleSystem);
            CleanupParticleSystem(_sparkleSystem);
            
            // The trail lives under the player rather than under this object, so it has to be
            // destroyed here along with its material and texture.
            if (_trailSystem != null && _trailSystem.gameObject != null)
            {
                var renderer = _trailSystem.GetComponent<ParticleSystemRenderer>();
                if (renderer != null && renderer.material != null)
                {
                    if (renderer.material.mainTexture != null)
                    {
                        UnityEngine.Object.Destroy(renderer.material.mainTexture);
                    }
                    UnityEngine.Object.Destroy(renderer.material);
                }
                
                UnityEngine.Object.Destroy(_trailSystem.gameObject);
            }
        }

        private void CleanupParticleSystem(ParticleSystem ps)
        {
            if (ps != null)
            {
                var renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null && renderer.material != null)
                {
                    if (renderer.material.mainTexture != null)
                    {
                        UnityEngine.Object.Destroy(renderer.material.mainTexture);
                    }
                    UnityEngine.Object.Destroy(renderer.material);
                }
            }
        }
    }
}
