using System;
using System.Collections.Generic;
using System.IO;

namespace BriraVio.Core
{
    // Cumulative per-cell hauled-material ledger.
    //   Key   = cell key string ("cellX,cellZ")
    //   Value = dict of canonical prefab name → cumulative quantity hauled out
    //           of that cell.
    public static class TerritoryHaulLog
    {
        private static readonly Dictionary<string, Dictionary<string,long>> _byCell =
            new Dictionary<string, Dictionary<string,long>>();

        private static readonly Dictionary<string,long> EmptyDict = new Dictionary<string,long>();

        /// <summary>
        /// The key has no spaces, so "3,-2" round-trips through the tab-separated file.
        /// </summary>
        public static string CellKey(int x, int y) => $"{x},{y}";

        // Read the cumulative haul for a cell. Returns an empty static dict if
        // the cell has no entry — caller should treat empty/missing identically.
        public static IReadOnlyDictionary<string,long> Get(string cellKey)
        {
            // Every miss returns the same shared instance, so it must never be cast back and
            // written to.
            if (string.IsNullOrEmpty(cellKey)) return EmptyDict;
            return _byCell.TryGetValue(cellKey, out var d) ? d : EmptyDict;
        }

        // Accumulate `qty` into the named cell + prefab bucket.
        public static void Apply(string cellKey, string prefab, long qty)
        {
            if (string.IsNullOrEmpty(cellKey) || string.IsNullOrEmpty(prefab) || qty <= 0) return;
            if (!_byCell.TryGetValue(cellKey, out var d))
            {
                d = new Dictionary<string,long>();
                _byCell[cellKey] = d;
            }
            // A missing prefab leaves existing at 0, so the first haul simply stores qty; e.g. 5
            // then 3 gives 8.
            d.TryGetValue(prefab, out var existing);
            d[prefab] = existing + qty;
        }

        // Replace a cell's dict wholesale.
        // Pass null/empty to clear that cell.
        public static void Set(string cellKey, IDictionary<string,long> data)
        {
            if (string.IsNullOrEmpty(cellKey)) return;
            if (data == null || data.Count == 0)
            {
                _byCell.Remove(cellKey);
                return;
            }
            // Copies the caller's entries so later changes to data do not alter the ledger.
            var d = new Dictionary<string,long>(data.Count);
            foreach (var kv in data) d[kv.Key] = kv.Value;
            _byCell[cellKey] = d;
        }

        /// <summary>
        /// This is the live key collection; calling Apply or Set while enumerating it throws.
        /// </summary>
        public static ICollection<string> AllCells() => _byCell.Keys;

        // --- Persistence ---
        // Plain TSV: cellKey \t prefabName \t quantity. One row per (cell, prefab)
        // pair.

        private static string FilePath()
        {
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "BriraVio");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "territory_hauls.tsv");
        }

        public static void Save()
        {
            try
            {
                using (var sw = new StreamWriter(FilePath()))
                {
                    foreach (var kv in _byCell)
                        foreach (var ev in kv.Value)
                            sw.WriteLine($"{kv.Key}\t{ev.Key}\t{ev.Value}");
                }
            }
            catch { }
        }

        public static void Load()
        {
            try
            {
                string path = FilePath();
                if (!File.Exists(path)) return;
                // Clearing happens only after the file is found, so a missing file leaves
                // in-memory tallies untouched; a read failure partway leaves a partial ledger.
                _byCell.Clear();
                foreach (var line in File.ReadAllLines(path))
                {
                    var p = line.Split('\t');
                    if (p.Length != 3) continue;
                    // Rows with a non-positive or unparsable quantity are dropped, matching
                    // Apply's rule that only positive amounts are ever stored.
                    if (!long.TryParse(p[2], out long qty) || qty <= 0) continue;
                    // Going through Apply means duplicate (cell, prefab) rows in the file are
                    // summed rather than overwritten.
                    Apply(p[0], p[1], qty);
                }
            }
            catch { }
        }
    }
}
