/*
 * Lists a pack item for sale. RequestList on a client packs seller name, prefab, stack, quality,
 * variant, enchant level and price, then routes them to the server. OnList there reloads the
 * escrow file, adds a listing that expires three days later, and saves. Once a minute the server
 * reloads the file, moves expired listings into each seller's Activity Crate and saves again.
 * Every change first reloads the file and then writes it back whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace RenriVan.Episode3.Market
{
    /// <summary>
    /// The Player Market. A listing made in the Aurora Market goes to the server, which holds the
    /// piece in escrow in <c>Episode3/player_market.json</c> (the file the website reads); a
    /// listing left unsold for three days is returned to the seller's Activity Crate.
    /// </summary>
    public class PlayerMarketManager : MonoBehaviour
    {
        public static PlayerMarketManager Instance { get; private set; }

        private const string RPC_List = "Aurora_PM_List";
        private const string EnchantKey = "kg.ValheimEnchantmentSystem.Enchantment_Core+Enchanted";
        /// <summary>
        /// Three days in seconds: 3 × 24 × 3600 = 259200, added to the listing time to get
        /// ExpiresUnix.
        /// </summary>
        private const long ListingSeconds = 3L * 24 * 3600;

        /// <summary>
        /// Each entry in the JSON file is one of these, serialised by its public fields. An Enchant
        /// of 0 means no enchantment was found.
        /// </summary>
        [Serializable]
        private class Listing
        {
            public string Id;
            public string Seller;
            public string Prefab;
            public int Stack;
            public int Quality;
            public int Variant;
            public int Enchant;
            public long Price;
            public long ListedUnix;
            public long ExpiresUnix;
        }

        /// <summary>
        /// Null until the first Load; OnList and ReturnExpired both call Load before they use it.
        /// </summary>
        private List<Listing> _listings;
        private bool _registered;
        private float _sweepTimer;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private static string FilePath => Path.Combine(AuroraPaths.ConfigDir, "Episode3", "player_market.json");

        private void Update()
        {
            // Registered once, on the first frame the routed RPC system exists, on clients and the
            // server alike. OnList ignores calls that arrive on a client.
            if (!_registered && ZRoutedRpc.instance != null)
            {
                _registered = true;
                ZRoutedRpc.instance.Register<ZPackage>(RPC_List, OnList);
            }
            if (!IsServer) return;
            _sweepTimer += Time.deltaTime;
            if (_sweepTimer < 60f) return;
            _sweepTimer = 0f;
            ReturnExpired();
        }

        /// <summary>Client: puts a pack item up for sale at an asking price; the caller removes it from the pack.</summary>
        public void RequestList(ItemDrop.ItemData item, long price)
        {
            var p = Player.m_localPlayer;
            // A non-positive price, a missing item or an item with no drop prefab sends nothing.
            if (p == null || item == null || price <= 0 || ZRoutedRpc.instance == null) return;
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (string.IsNullOrEmpty(prefab)) return;
            // The write order must match the reads in OnList: two strings, four ints, then a long.
            var pkg = new ZPackage();
            pkg.Write(p.GetPlayerName());
            pkg.Write(prefab);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(EnchantOf(item));
            pkg.Write(price);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_List, pkg);
        }

        private void OnList(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var l = new Listing
            {
                Seller = pkg.ReadString(), Prefab = pkg.ReadString(), Stack = pkg.ReadInt(), Quality = pkg.ReadInt(),
                Variant = pkg.ReadInt(), Enchant = pkg.ReadInt(), Price = pkg.ReadLong(),
                ListedUnix = now, ExpiresUnix = now + ListingSeconds
            };
            // The Id joins seller and the current UTC ticks, e.g. "Name|638…".
            l.Id = $"{l.Seller}|{DateTime.UtcNow.Ticks}";
            // Reloaded just before appending, so listings the website has taken out of the file
            // are not written back.
            Load();
            _listings.Add(l);
            Save();
            Episode3Core.Log?.LogInfo($"[PlayerMarket] {l.Seller} listed {l.Stack}x {l.Prefab}{(l.Enchant > 0 ? " +" + l.Enchant : "")} for {l.Price:N0} coins.");
        }

        private void ReturnExpired()
        {
            Load();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var crate = AuroraEventManager.Core.ActivityCrateManager.Instance;
            // Without the crate manager nothing is swept, and expired listings wait for a later
            // pass.
            if (crate == null) return;
            int n = _listings.RemoveAll(l =>
            {
                if (l == null) return true;
                if (l.ExpiresUnix > now) return false;
                // An enchanted piece goes back as prefab@level, e.g. "Prefab@3". The stack is at
                // least 1.
                crate.AddItemToCrate(l.Seller, l.Enchant > 0 ? $"{l.Prefab}@{l.Enchant}" : l.Prefab, Mathf.Max(1, l.Stack));
                Episode3Core.Log?.LogInfo($"[PlayerMarket] unsold {l.Prefab} returned to {l.Seller}'s Activity Crate.");
                return true;
            });
            if (n > 0) Save();
        }

        private void Load()
        {
            // The file is re-read each time, since the website may take sold listings out of it.
            try
            {
                _listings = File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<List<Listing>>(File.ReadAllText(FilePath)) ?? new List<Listing>()
                    : new List<Listing>();
            }
            catch (Exception e)
            {
                Episode3Core.Log?.LogWarning("[PlayerMarket] load: " + e.Message);
                // On a read or parse error, the list already in memory is kept, or an empty one if
                // none was loaded.
                _listings = _listings ?? new List<Listing>();
            }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The new file is written to a .tmp first, then the old file is deleted and the
                // temp moved into its place. A failed write leaves the previous file intact.
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(_listings, Formatting.Indented));
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[PlayerMarket] save: " + e.Message); }
        }

        private static int EnchantOf(ItemDrop.ItemData it)
        {
            if (it?.m_customData == null || !it.m_customData.TryGetValue(EnchantKey, out var json)) return 0;
            // Takes the first "level": number in the enchantment JSON by regex; any other shape
            // gives 0.
            var m = System.Text.RegularExpressions.Regex.Match(json ?? "", "\"level\"\\s*:\\s*(\\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        private static long ServerId()
        {
            if (ZNet.instance == null) return 0;
            // On the server the routed call targets its own UID; a client with no server peer gets
            // 0.
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var peer = ZNet.instance.GetServerPeer();
            return peer?.m_uid ?? 0;
        }
    }
}
