/*
 * Marks tagged biome-loot drops near the local player with a pulsing coloured beam and a point
 * light. Each frame, Update first discards map entries whose drop or beacon has been destroyed.
 * Every half second it then scans item-layer colliders within 60 m and builds a beacon for each
 * untracked ItemDrop whose ZDO carries a valid biome tag. Beacons are parented to their drop,
 * _beacons keeps each drop to one beacon, and OnDestroy removes any beacons that remain.
 */
using System.Collections.Generic;
using UnityEngine;
using RenriVan.Episode3.Loot;

namespace RenriVan.Episode3.Loot
{
    /// <summary>
    /// Client-side: any BiomeLoot drop (ZDO "aurora_biomeloot" = biome index+1) within
    /// 60 m gets a tall beam of light in that biome's colour, so pulls are visible.
    /// Beacons are cheap local visuals — not network objects.
    /// </summary>
    public class BiomeLootBeacons : MonoBehaviour
    {
        /// <summary>
        /// The shared buffer caps each scan at 128 item-layer colliders. Beyond that,
        /// OverlapSphereNonAlloc drops extras silently and they are retried on a later scan.
        /// </summary>
        private static readonly Collider[] _hits = new Collider[128];
        /// <summary>
        /// Keyed by drop; the check at the top of each Update keeps an entry only while both
        /// objects are alive.
        /// </summary>
        private readonly Dictionary<ItemDrop, GameObject> _beacons = new Dictionary<ItemDrop, GameObject>();
        /// <summary>
        /// Seconds since the last scan; reset to 0 at each scan.
        /// </summary>
        private float _scan;

        private void Update()
        {
            Player localPlayer;

            // Drop beacons whose item was picked up/destroyed.
            if (_beacons.Count > 0)
            {
                // Dead keys are gathered first because removing entries while enumerating the
                // dictionary would throw.
                var dead = new List<ItemDrop>();
                foreach (var kv in _beacons)
                    if (kv.Key == null || kv.Value == null) dead.Add(kv.Key);
                foreach (var k in dead)
                {
                    if (k != null && _beacons.TryGetValue(k, out var go) && go != null) Destroy(go);
                    // Remove still works on a destroyed key because the dictionary holds the
                    // managed reference.
                    _beacons.Remove(k);
                }
            }

            localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;
            _scan += Time.deltaTime;
            // Scans run at most every 0.5 s, while the pruning above runs every frame.
            if (_scan < 0.5f) return;
            _scan = 0f;

            // Only indices below n are valid for this scan; entries past it are left over from
            // earlier scans.
            int n = Physics.OverlapSphereNonAlloc(
                localPlayer.transform.position,
                60f,
                _hits,
                LayerMask.GetMask("item")
            );
            for (int i = 0; i < n; i++)
            {
                var c = _hits[i];
                if (c == null) continue;
                var item = c.GetComponentInParent<ItemDrop>();
                // Several colliders can belong to one drop; the ContainsKey check keeps it to one
                // beacon.
                if (item == null || _beacons.ContainsKey(item)) continue;
                var zdo = item.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null) continue;
                int tag = zdo.GetInt("aurora_biomeloot", 0);
                // The tag stores the biome index plus one, so 0 means untagged and 3 selects
                // Biomes[2]; values past the array are ignored.
                if (tag <= 0 || tag > BiomeLoot.Biomes.Length) continue;
                _beacons[item] = BuildBeacon(item.transform, BiomeLoot.Biomes[tag - 1].Glow);
            }
        }

        private static GameObject BuildBeacon(Transform drop, Color color)
        {
            var go = new GameObject("BiomeLootBeacon");
            // With worldPositionStays false, the beacon sits at the drop, follows it and is
            // destroyed with it.
            go.transform.SetParent(drop, false);
            go.transform.localPosition = Vector3.zero;

            // Glowing beam: tall translucent column rising from the drop.
            var beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            beam.name = "beam";
            var col = beam.GetComponent<Collider>();
            // The primitive's collider is removed so the beam does not collide with anything.
            if (col != null) Destroy(col);
            beam.transform.SetParent(go.transform, false);
            // Unity's cylinder is 2 units tall, so a y scale of 4 makes an 8 m beam, and a y
            // offset of 4 puts its base at the drop.
            beam.transform.localPosition = new Vector3(0, 4f, 0);
            beam.transform.localScale = new Vector3(0.28f, 4f, 0.28f);
            var pulse = beam.AddComponent<BeamPulse>();
            // Each beacon gets its own material, so BeamPulse can change its alpha without
            // touching other beams.
            pulse.Init(BeamMat(color));

            // Ground glow.
            var glowGo = new GameObject("glow");
            glowGo.transform.SetParent(go.transform, false);
            glowGo.transform.localPosition = new Vector3(0, 0.6f, 0);
            var light = glowGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = 5f;
            light.intensity = 1.6f;
            light.shadows = LightShadows.None;
            glowGo.AddComponent<LightPulse>().Target = light;

            return go;
        }

        private static Material BeamMat(Color color)
        {
            var shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
            var m = new Material(shader);
            // Alpha starts at 0.5; BeamPulse then moves it between 0.28 and 0.6.
            var c = color; c.a = 0.5f;
            m.color = c;
            m.SetFloat("_Mode", 3); // Transparent
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One); // additive-ish glow
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_ALPHABLEND_ON");
            m.EnableKeyword("_EMISSION");
            // Emission uses the full colour scaled by 2.2, so the beam glows brighter than its
            // base colour.
            m.SetColor("_EmissionColor", color * 2.2f);
            m.renderQueue = 3100; // transparent queue
            return m;
        }

        private void OnDestroy()
        {
            // Beacons are children of drops that may outlive this component, so they are destroyed
            // explicitly.
            foreach (var kv in _beacons)
                if (kv.Value != null) Destroy(kv.Value);
            _beacons.Clear();
        }

        private class BeamPulse : MonoBehaviour
        {
            private Renderer _r;
            private Material _m;
            private float _base;
            public void Init(Material m)
            {
                _m = m;
                _r = GetComponent<Renderer>();
                if (_r != null) _r.material = m;
                _base = transform.localScale.x;
            }
            private void Update()
            {
                // s runs from 0 to 1 with a period of about 2.1 s (2π/3).
                float s = Mathf.Sin(Time.time * 3f) * 0.5f + 0.5f;
                if (_m != null) { var c = _m.color; c.a = Mathf.Lerp(0.28f, 0.6f, s); _m.color = c; }
                // Width swings between 85% and 115% of the width captured in Init, so for 0.28 it
                // runs from about 0.24 to 0.32; height is left alone.
                float w = _base * Mathf.Lerp(0.85f, 1.15f, s);
                transform.localScale = new Vector3(w, transform.localScale.y, w);
                // Spins 40 degrees per second about its own axis.
                transform.Rotate(0, 40f * Time.deltaTime, 0, Space.Self);
            }
        }

        private class LightPulse : MonoBehaviour
        {
            public Light Target;
            private void Update()
            {
                // Intensity runs from 0.6 to 1.8, in step with the beam pulse since both use
                // Time.time * 3.
                if (Target != null) Target.intensity = 1.2f + Mathf.Sin(Time.time * 3f) * 0.6f;
            }
        }
    }
}
