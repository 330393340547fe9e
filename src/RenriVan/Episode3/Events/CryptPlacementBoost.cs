using HarmonyLib;
using UnityEngine;

namespace RenriVan.Episode3.Events
{
    // Sunken crypts rarely find a spot flat enough: loosen their terrain-delta limit and raise their
    // quantity right after the locations are set up, before the placement pass.
    [HarmonyPatch(typeof(ZoneSystem), "SetupLocations")]
    public static class CryptPlacementBoost
    {
        private static void Postfix(ZoneSystem __instance)
        {
            // Postfix runs after locations are set up and before placement, so changed limits take
            // effect for this world generation.
            var locs = __instance?.m_locations;
            if (locs == null) return;
            foreach (var loc in locs)
            {
                if (loc?.m_prefabName == null) continue;
                // Matches any location whose prefab name contains SunkenCrypt, case-insensitive,
                // so variants are all boosted.
                if (loc.m_prefabName.IndexOf("SunkenCrypt", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                int origQty = loc.m_quantity;
                float origDelta = loc.m_maxTerrainDelta;
                // Max keeps a limit already looser than 8 rather than tightening it.
                loc.m_maxTerrainDelta = Mathf.Max(loc.m_maxTerrainDelta, 8f);
                // Quantity grows by half, rounded down; 10 becomes 15, but 1 stays 1 because 1.5
                // truncates to 1.
                loc.m_quantity = Mathf.Max(loc.m_quantity, (int)(loc.m_quantity * 1.5f));
                Episode3Core.Log?.LogInfo($"[CryptBoost] {loc.m_prefabName}: quantity {origQty}->{loc.m_quantity}, maxTerrainDelta {origDelta}->{loc.m_maxTerrainDelta}");
            }
        }
    }
}
