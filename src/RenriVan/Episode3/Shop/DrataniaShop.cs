/*
 * Runs a rotating gear shop whose state lives on the server. Every 30 s the server loads the
 * cached store, refills empty or expired slots, hands due deliveries to the Activity Crate, and
 * saves only if something changed. A client asks for the offers and gets them back as JSON in
 * ClientSlots. When buying, the client takes the coins from its own pack first and then sends the
 * request. The server checks the request and either marks the slot sold and queues a delivery, or
 * refuses and sends back the amount to refund; either way it then broadcasts the slots to
 * everyone. Load must run before Restock or Deliver, because both use _store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace RenriVan.Episode3.Shop
{
    /// <summary>
    /// Dratania's Special Shop: eight rotating server offers (a piece of gear, often enchanted,
    /// some for one union only). Each offer stands for 12–36 hours, then a new one takes its slot.
    /// A buyer pays coins in game and Dratania's courier brings the piece to the buyer's Activity
    /// Crate 12 hours later, as on the website. State is kept in <c>Episode3/dratania_shop.json</c>.
    /// </summary>
    public class DrataniaShop : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this component.
        /// </summary>
        public static DrataniaShop Instance { get; private set; }

        /// <summary>One offer as the Market window shows it.</summary>
        [Serializable]
        public class ShopSlot
        {
            public int Index;
            public string Prefab;
            public string Label;
            public int Enchant;
            public int Price;
            /// <summary>
            /// Unix seconds. A purchase is refused once this is at or before now, and Restock
            /// replaces the slot on its next pass.
            /// </summary>
            public long ExpiresUnix;
            public int Union;      // 0 = open to everyone, else the UnionType it is reserved for
            /// <summary>
            /// Set by the server on a purchase. A sold slot stays listed until it expires, because
            /// Restock looks only at ExpiresUnix.
            /// </summary>
            public bool Sold;
        }

        [Serializable]
        private class Delivery
        {
            public string Player;
            public string Prefab;
            public int Enchant;
            /// <summary>
            /// Purchase time plus CourierSeconds. Deliver hands the item over on the first 30 s
            /// tick at or after this moment.
            /// </summary>
            public long DueUnix;
        }

        [Serializable]
        private class Store
        {
            /// <summary>
            /// Both lists can come back null from an older or edited file; Load replaces null lists
            /// with empty ones.
            /// </summary>
            public List<ShopSlot> Slots = new List<ShopSlot>();
            public List<Delivery> Deliveries = new List<Delivery>();
        }

        /// <summary>The offers last received from the server.</summary>
        public static List<ShopSlot> ClientSlots = new List<ShopSlot>();

        private const string RPC_Req    = "Aurora_Shop_Req";
        private const string RPC_Slots  = "Aurora_Shop_Slots";
        private const string RPC_Buy    = "Aurora_Shop_Buy";
        private const string RPC_Result = "Aurora_Shop_Result";

        /// <summary>
        /// Slot indexes run from 0 to 7. Restock checks each index on its own, so a missing index
        /// is filled too.
        /// </summary>
        private const int SlotCount = 8;
        /// <summary>
        /// 43,200 seconds, which is the 12 hours the purchase message promises.
        /// </summary>
        private const long CourierSeconds = 12L * 3600;

        // {prefab, label, base price in coins}
        private static readonly (string, string, int)[] Pool =
        {
            ("SwordIron", "Iron Sword", 600), ("MaceIron", "Iron Mace", 600), ("AtgeirBronze", "Bronze Atgeir", 450),
            ("AxeIron", "Iron Axe", 500), ("KnifeSilver", "Silver Knife", 800), ("SpearElderbark", "Ancient Bark Spear", 550),
            ("BowHuntsman", "Huntsman Bow", 700), ("ShieldBronzeBuckler", "Bronze Buckler", 350),
            ("ArmorIronChest", "Iron Scale Mail", 700), ("ArmorIronLegs", "Iron Greaves", 650),
            ("HelmetTrollLeather", "Troll Leather Helmet", 300), ("CapeWolf", "Wolf Fur Cape", 900),
            ("ArmorWolfChest", "Wolf Armor Chest", 950), ("HelmetDrake", "Drake Helmet", 900),
        };

        /// <summary>
        /// Null until the first Load. After that Load returns at once, so the file is read a single
        /// time per session.
        /// </summary>
        private Store _store;
        private bool _registered;
        private float _timer;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private static string FilePath => Path.Combine(AuroraPaths.ConfigDir, "Episode3", "dratania_shop.json");

        private void Update()
        {
            // Registered on both sides: the server handles requests and purchases, and clients
            // handle slot lists and results.
            if (!_registered && ZRoutedRpc.instance != null)
            {
                _registered = true;
                ZRoutedRpc.instance.Register<string>(RPC_Req, OnReq);
                ZRoutedRpc.instance.Register<string>(RPC_Slots, OnSlots);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Buy, OnBuy);
                ZRoutedRpc.instance.Register<ZPackage>(RPC_Result, OnResult);
            }
            if (!IsServer) return;
            _timer += Time.deltaTime;
            if (_timer < 30f) return;
            _timer = 0f;
            Load();
            bool changed = Restock();
            // The |= operator does not short-circuit, so deliveries still go out on a tick where
            // Restock already changed something.
            changed |= Deliver();
            if (changed) Save();
        }

        // ──────── Client API ────────

        /// <summary>Asks the server for the current offers; they arrive in <see cref="ClientSlots"/>.</summary>
        public static void RequestSlots()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_Req, "");
        }

        /// <summary>Pays the offer's price from the pack and asks the server for the piece.</summary>
        public static void BuyInGame(int idx, string charName)
        {
            var p = Player.m_localPlayer;
            // ClientSlots may be out of date. The server checks the offer again, so this check
            // only avoids a pointless request.
            var slot = ClientSlots?.Find(s => s != null && s.Index == idx);
            if (p == null || slot == null || string.IsNullOrEmpty(charName) || ZRoutedRpc.instance == null) return;
            var inv = p.GetInventory();
            int coins = 0;
            foreach (var it in inv.GetAllItems())
                if (it?.m_shared != null && it.m_shared.m_name == "$item_coins") coins += it.m_stack;
            if (coins < slot.Price)
            {
                Msg($"You need {slot.Price:N0} coins (you have {coins:N0}).");
                return;
            }
            // Paid up front; the server refunds when the offer is already gone.
            inv.RemoveItem("$item_coins", slot.Price);
            var pkg = new ZPackage();
            pkg.Write(idx);
            pkg.Write(charName);
            pkg.Write((int)Unions.UnionMembership.GetUnion(p));
            // The price the client saw. If the server has since restocked, say the slot showed 600
            // but now costs 1,500, then 600 < 1,500 gives "The price has changed" and the 600
            // comes back as a refund.
            pkg.Write(slot.Price);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId(), RPC_Buy, pkg);
        }

        // ──────── Server ────────

        private void OnReq(long sender, string _)
        {
            if (!IsServer) return;
            Load();
            if (Restock()) Save();
            // Restocking before the reply means the list sent out has no expired offers at the
            // time it is built.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RPC_Slots, JsonConvert.SerializeObject(_store.Slots));
        }

        private void OnBuy(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            // Must be read in the same order BuyInGame writes: index, name, union, paid.
            int idx = pkg.ReadInt();
            string buyer = pkg.ReadString();
            int union = pkg.ReadInt();
            int paid = pkg.ReadInt();
            Load();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var slot = _store.Slots.Find(s => s != null && s.Index == idx);
            // The first failing check gives the reason. A missing slot is tested first, so the
            // later checks can read slot safely.
            string refusal = slot == null ? "That offer is gone."
                : slot.Sold ? "Someone bought it first."
                : slot.ExpiresUnix <= now ? "That offer has expired."
                : slot.Union != 0 && slot.Union != union ? "That offer is for another union."
                : paid < slot.Price ? "The price has changed."
                : null;

            var reply = new ZPackage();
            if (refusal == null)
            {
                slot.Sold = true;
                // The delivery is keyed by the character name the client sent, and the crate
                // receives it under that name.
                _store.Deliveries.Add(new Delivery { Player = buyer, Prefab = slot.Prefab, Enchant = slot.Enchant, DueUnix = now + CourierSeconds });
                // Saved at once rather than on the next tick, so the sale and its delivery survive
                // a restart.
                Save();
                Episode3Core.Log?.LogInfo($"[DrataniaShop] {buyer} bought {slot.Label} +{slot.Enchant} for {slot.Price:N0} coins.");
            }
            reply.Write(refusal == null);
            reply.Write(refusal ?? $"<color=#FFD86A>{slot.Label}</color> is yours — Dratania's courier brings it to your Activity Crate in 12h.");
            // The refund is the amount paid on a refusal and 0 on success, which OnResult uses to
            // give the coins back.
            reply.Write(refusal == null ? 0 : paid);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RPC_Result, reply);
            // Sent to everyone, even after a refusal, so every open Market window picks up the
            // sold flag and any new offers.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_Slots, JsonConvert.SerializeObject(_store.Slots));
        }

        /// <summary>Fills empty slots and replaces expired ones. True when anything changed.</summary>
        private bool Restock()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool changed = false;
            for (int i = 0; i < SlotCount; i++)
            {
                var s = _store.Slots.Find(x => x != null && x.Index == i);
                if (s != null && s.ExpiresUnix > now) continue;
                if (s != null) _store.Slots.Remove(s);
                var (prefab, label, basePrice) = Pool[UnityEngine.Random.Range(0, Pool.Length)];
                // A 40% chance of no enchantment; otherwise a level from 1 to 7, since Range's
                // integer upper bound is excluded.
                int enchant = UnityEngine.Random.value < 0.4f ? 0 : UnityEngine.Random.Range(1, 8);
                _store.Slots.Add(new ShopSlot
                {
                    Index = i, Prefab = prefab, Label = label, Enchant = enchant,
                    Price = Mathf.RoundToInt(basePrice * (1f + 0.5f * enchant) / 10f) * 10,
                    ExpiresUnix = now + UnityEngine.Random.Range(12, 37) * 3600L,
                    Union = UnityEngine.Random.value < 0.25f ? UnityEngine.Random.Range(1, 8) : 0
                });
                changed = true;
            }
            // Keeps the list in index order in the JSON sent to clients and saved to disk.
            if (changed) _store.Slots.Sort((a, b) => a.Index.CompareTo(b.Index));
            return changed;
        }

        /// <summary>Hands due courier deliveries to the Activity Crate. True when any was delivered.</summary>
        private bool Deliver()
        {
            var crate = AuroraEventManager.Core.ActivityCrateManager.Instance;
            // With no crate manager, nothing is removed, and due deliveries wait for a later tick.
            if (crate == null) return false;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            int n = _store.Deliveries.RemoveAll(d =>
            {
                // Null entries, for example from an edited file, are simply dropped.
                if (d == null) return true;
                if (d.DueUnix > now) return false;
                // An enchanted piece goes to the crate as prefab@level, for example SwordIron@3; a
                // plain piece goes as its prefab name.
                crate.AddItemToCrate(d.Player, d.Enchant > 0 ? $"{d.Prefab}@{d.Enchant}" : d.Prefab, 1);
                return true;
            });
            return n > 0;
        }

        private void Load()
        {
            if (_store != null) return;
            try
            {
                // A missing file or a failed parse leaves _store null, and the next lines start an
                // empty store.
                _store = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(FilePath)) : null;
            }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[DrataniaShop] load: " + e.Message); }
            _store = _store ?? new Store();
            _store.Slots = _store.Slots ?? new List<ShopSlot>();
            _store.Deliveries = _store.Deliveries ?? new List<Delivery>();
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                string tmp = FilePath + ".tmp";
                // Writing to a temp file first means a failed write leaves the existing file as it
                // was.
                File.WriteAllText(tmp, JsonConvert.SerializeObject(_store, Formatting.Indented));
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[DrataniaShop] save: " + e.Message); }
        }

        // ──────── Client ────────

        private void OnSlots(long sender, string json)
        {
            // On bad JSON the earlier ClientSlots list is kept.
            try { ClientSlots = JsonConvert.DeserializeObject<List<ShopSlot>>(json) ?? new List<ShopSlot>(); }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[DrataniaShop] slots: " + e.Message); }
        }

        private void OnResult(long sender, ZPackage pkg)
        {
            bool ok = pkg.ReadBool();
            string msg = pkg.ReadString();
            int refund = pkg.ReadInt();
            // Coins come back only on a refusal; on success the refund is 0.
            if (!ok && refund > 0)
            {
                var coins = ObjectDB.instance?.GetItemPrefab("Coins");
                var inv = Player.m_localPlayer?.GetInventory();
                if (coins != null && inv != null) inv.AddItem(coins, refund);
            }
            Msg(msg);
        }

        private static void Msg(string m)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, m, 0, null, false);
        }

        private static long ServerId()
        {
            if (ZNet.instance == null) return 0;
            // On a listen host the server is this machine, so its own UID is the target.
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var peer = ZNet.instance.GetServerPeer();
            // Returns 0 when there is no server peer yet.
            return peer?.m_uid ?? 0;
        }
    }
}
