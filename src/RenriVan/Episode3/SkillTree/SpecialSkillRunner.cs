/*
 * Each frame, for the local player, this advances the dash ability. Every four seconds it rebuilds
 * minimap pins marking ore deposits within 30 units, but only while the local profile has
 * "met_0_0" unlocked. Pins it adds are tracked so that each rebuild, a locked skill, a missing
 * minimap or destruction removes them first. Ore is found by overlapping colliders, climbing to
 * the networked object, deduplicating it and matching its prefab name.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using RenriVan.Episode3.Capital;

namespace RenriVan.Episode3.SkillTree
{
    // Drives abilities that need a per-frame effect: Phantom Stride dash and
    // the Prospector ore map.
    public class SpecialSkillRunner : MonoBehaviour
    {
        /// <summary>
        /// Holds only pins added here, so ClearPins removes exactly these.
        /// </summary>
        readonly List<Minimap.PinData> _prospectorPins = new List<Minimap.PinData>();
        /// <summary>
        /// Seconds since the last scan; it is reset to zero rather than reduced, so leftover time
        /// is dropped.
        /// </summary>
        float _prospectorTimer;

        void Update()
        {
            Player p = Player.m_localPlayer;
            // Until a local player exists, nothing runs and the timer does not advance.
            if (p == null) return;
            PhantomStride.Tick(p);
            _prospectorTimer += Time.deltaTime;
            if (_prospectorTimer >= 4f)
            {
                _prospectorTimer = 0f;
                TickProspector(p);
            }
        }

        void TickProspector(Player p)
        {
            CapitalProfile prof = CapitalApi.LocalProfile;
            if (prof == null || !SkillTreeApi.IsUnlocked(prof, "met_0_0"))
            {
                ClearPins();
                return;
            }
            if (Minimap.instance == null)
            {
                ClearPins();
                return;
            }
            // Rebuilding from scratch drops pins for deposits that were mined or left behind.
            ClearPins();

            Vector3 pos = p.transform.position;
            // ~0 covers every layer, and trigger colliders are included.
            Collider[] cols = Physics.OverlapSphere(pos, 30f, ~0, QueryTriggerInteraction.Collide);
            HashSet<int> seen = new HashSet<int>();
            foreach (Collider c in cols)
            {
                if (c == null) continue;
                Transform t = c.transform;
                while (t.GetComponent<ZNetView>() == null && t.parent != null) t = t.parent;
                int key = t.GetInstanceID();
                // A rock with five child colliders therefore gets one pin.
                if (!seen.Add(key)) continue;
                string prefab = Utils.GetPrefabName(t.gameObject);
                if (!IsOreName(prefab)) continue;
                var pinData = Minimap.instance.AddPin(t.position, Minimap.PinType.Icon3, "Ore", false, false);
                if (pinData != null) _prospectorPins.Add(pinData);
            }
        }

        static bool IsOreName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            // Prefix matching ignores case, so suffixed variants of each name also count.
            return n.StartsWith("MineRock_Copper", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("MineRock_Tin", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("MineRock_Iron", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("MineRock_Silver", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("Rock_4_copper", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("copper_ore", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("tin_ore", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("silvervein", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("silver_ore", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("ironvein", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("iron_ore", StringComparison.OrdinalIgnoreCase);
        }

        void ClearPins()
        {
            // Without a minimap the list is kept for a later call.
            if (_prospectorPins.Count == 0 || Minimap.instance == null) return;
            // Failed removals are swallowed, so the remaining pins are still removed and the list
            // is cleared.
            foreach (var p in _prospectorPins) if (p != null) { try { Minimap.instance.RemovePin(p); } catch { } }
            _prospectorPins.Clear();
        }

        void OnDestroy() => ClearPins();
    }
}
