using System;
using System.Collections.Generic;
using UnityEngine;
using BriraVio.Utils;

namespace BriraVio.Core
{
    /// <summary>
    /// Client-side: follows the local player across grid cells, remembers which cells were
    /// explored this session and announces entries and first visits.
    /// </summary>
    public class ExplorationTracker : MonoBehaviour
    {
        public static ExplorationTracker Instance { get; private set; }

        /// <summary>
        /// Raised whenever the local player enters another cell: (cell, whether it was explored before).
        /// </summary>
        public event Action<Vector2i, bool> OnTileEntered;

        /// <summary>
        /// Raised the first time the local player enters a cell: (cell, territory name).
        /// </summary>
        public event Action<Vector2i, string> OnNewTileExplored;

        private readonly HashSet<Vector2i> _exploredTiles = new HashSet<Vector2i>();
        private Vector2i? _currentTile;

        private float _checkTimer = 0f;
        private const float CheckInterval = 0.5f;

        public int ExploredTileCount => _exploredTiles.Count;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void Update()
        {
            if (Player.m_localPlayer == null) return;

            _checkTimer += Time.deltaTime;
            if (_checkTimer < CheckInterval) return;
            _checkTimer = 0f;

            Vector2i tile = GridUtils.WorldToVisualGrid(Player.m_localPlayer.transform.position);
            if (_currentTile.HasValue && _currentTile.Value == tile) return;
            _currentTile = tile;

            bool wasExplored = IsTileExplored(tile);
            if (!wasExplored)
            {
                _exploredTiles.Add(tile);
                var territory = TerritoryManager.Instance?.GetTerritory(tile);
                string name = territory != null ? territory.DisplayName : GridUtils.GetTerritoryName(tile);
                Plugin.Log.LogInfo($"Explored new territory {tile}: {name}");
                OnNewTileExplored?.Invoke(tile, name);
            }

            OnTileEntered?.Invoke(tile, wasExplored);
        }

        /// <summary>
        /// Mark a cell explored without raising any event (e.g. when revealing the whole map).
        /// </summary>
        public void MarkTileExplored(Vector2i tile)
        {
            _exploredTiles.Add(tile);
        }

        public bool IsTileExplored(Vector2i tile)
        {
            return _exploredTiles.Contains(tile);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
