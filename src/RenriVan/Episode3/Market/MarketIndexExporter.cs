/*
 * Once the server is running, writes the Dratania Index every minute as indented JSON. It holds a
 * UTC timestamp in round-trip ("o") format and one row per listed resource, with base price, live
 * price and trend from DrataniaIndex. Clients skip all of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace RenriVan.Episode3.Market
{
    /// <summary>
    /// Server: writes the live Dratania Index (base price, price, trend per listed resource) to
    /// <c>Episode3/market_index.json</c> once a minute, for the website's market page.
    /// </summary>
    public class MarketIndexExporter : MonoBehaviour
    {
        /// <summary>
        /// These are the same eighteen resources that DrataniaIndex prices by name; one added only
        /// there won't show up in the export.
        /// </summary>
        private static readonly string[] Resources =
        {
            "Wood", "FineWood", "RoundLog", "Resin", "Stone", "Grausten", "TinOre", "CopperOre", "Coal", "Iron",
            "SilverOre", "BlackMetal", "Chitin", "FishRaw", "SerpentScale", "WolfPelt", "DeerHide", "SurtlingCore"
        };

        /// <summary>
        /// Starts at 50 rather than 0, so the first export comes about 10 seconds after the server
        /// is up instead of a full minute.
        /// </summary>
        private float _timer = 50f;

        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _timer += Time.deltaTime;
            if (_timer < 60f) return;
            _timer = 0f;
            // A failed directory create, serialise or write is logged as a warning. The timer is
            // already reset, so the next try comes a minute later.
            try
            {
                var rows = new List<object>();
                foreach (var r in Resources)
                    rows.Add(new { item = r, basePrice = DrataniaIndex.BasePrice(r), price = DrataniaIndex.Price(r), trend = DrataniaIndex.Trend(r) });
                string path = Path.Combine(AuroraPaths.ConfigDir, "Episode3", "market_index.json");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(new { utc = DateTime.UtcNow.ToString("o"), items = rows }, Formatting.Indented));
            }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[MarketIndex] export: " + e.Message); }
        }
    }
}
