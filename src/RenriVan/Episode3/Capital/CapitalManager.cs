using System;
using UnityEngine;
using RenriVan.Episode3.Unions;

namespace RenriVan.Episode3.Capital
{
    /// <summary>
    /// Local player's Capital tracker.
    ///
    ///  • Haul tracking lives in the Harmony patches of HaulTracker; this
    ///    component owns the coin high-water mark, the exploration
    ///    subscription and a one-time union reconcile.
    ///  • Exploration: subscribes to ExplorationTracker.OnNewTileExplored.
    /// </summary>
    public class CapitalManager : MonoBehaviour
    {
        public static CapitalManager Instance { get; private set; }

        private float _pollTimer;
        private bool _subscribedExploration;
        private bool _reconciled;

        private void Awake() => Instance = this;

        private void Update()
        {
            // The tracker may not exist yet when this component wakes, so subscribing is retried
            // each frame until it succeeds.
            if (!_subscribedExploration)
            {
                var et = BriraVio.Core.ExplorationTracker.Instance;
                if (et != null)
                {
                    et.OnNewTileExplored += OnTileExplored;
                    _subscribedExploration = true;
                }
            }

            // One-time union reconcile: keep the player's record in step with
            // the local union value so other clients see the local player's
            // current union without a fresh switch.
            if (!_reconciled && Player.m_localPlayer != null && Episode3Manager.Instance != null)
            {
                // Set before the check, so the reconcile runs once even if no change is needed.
                _reconciled = true;
                UnionType localUnion = UnionMembership.LocalUnion;
                PlayerRecord rec = Episode3Manager.Instance.GetOrCreateRecord(Player.m_localPlayer.GetPlayerName());
                // A None local union never overwrites the stored union.
                if (rec != null && localUnion != UnionType.None && rec.Union != localUnion)
                {
                    rec.Union = localUnion;
                    Episode3Manager.Instance.MarkDirty();
                }
            }

            _pollTimer += Time.deltaTime;
            // Coins are polled every two seconds rather than every frame.
            if (_pollTimer < 2f) return;
            _pollTimer = 0f;

            // --- Coin pressure (high-water mark) ---------------------------------
            PollCoins();
        }

        private void OnDestroy()
        {
            if (_subscribedExploration)
            {
                var et = BriraVio.Core.ExplorationTracker.Instance;
                if (et != null) et.OnNewTileExplored -= OnTileExplored;
            }
        }

        private void OnTileExplored(Vector2i tile, string territoryName)
        {
            CapitalProfile p = CapitalApi.LocalProfile;
            if (p == null) return;
            // Falls back to 5 points per tile when the config entry is not bound; fractional
            // values are truncated by the cast.
            float ptsPerTile = Episode3Config.CapitalPerTileExplored != null ? Episode3Config.CapitalPerTileExplored.Value : 5f;
            p.FromExploration += CapitalApi.Boost((long) ptsPerTile);
            p.Recalculate();
            Episode3Manager.Instance?.MarkDirty();
        }

        private void PollCoins()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            var inv = p.GetInventory();
            if (inv == null) return;
            long coins = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (item != null && item.m_shared != null && item.m_shared.m_name == "$item_coins")
                    coins += item.m_stack;

            CapitalProfile prof = CapitalApi.LocalProfile;
            if (prof == null) return;
            // Only a new high-water mark scores, so dropping coins and picking them back up earns
            // nothing.
            if (coins > prof.CoinHighWater)
            {
                long gained = coins - prof.CoinHighWater;
                prof.CoinHighWater = coins;
                float ptsPerCoin = Episode3Config.CapitalPerCoin != null ? Episode3Config.CapitalPerCoin.Value : 1f;
                // FromCoins is recomputed from the mark, not added to: a mark of 300 at 1 point
                // per coin gives 300.
                prof.FromCoins = (long)(prof.CoinHighWater * ptsPerCoin);
                // Land Rush frenzy: coins gained during the frenzy earn the multiplier's extra share.
                float mult = Events.LandRush.CapitalMultiplier;
                if (mult > 1f && gained > 0)
                    prof.FromMisc += (long) Math.Round(gained * ptsPerCoin * (mult - 1f));
                prof.Recalculate();
                Episode3Manager.Instance?.MarkDirty();
            }
        }
    }
}
