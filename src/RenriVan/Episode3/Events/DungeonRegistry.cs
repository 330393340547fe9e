/*
 * Keeps a list of named dungeon entrance positions and stores it as indented JSON in dungeons.json
 * under the BepInEx config folder. The file is read once: either by an explicit Load or lazily by
 * the first Add. Add skips any position within 25 units of a stored entry, appends the new one and
 * rewrites the whole file. Random returns a uniformly chosen entry, or null while the list is
 * empty. Load and save failures are logged and swallowed, so the in-memory list keeps working
 * without the file.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace RenriVan.Episode3.Events
{
    [System.Serializable]
    public class DiscoveredDungeon
    {
        public float X, Y, Z;                       // entrance position
        /// <summary>
        /// JsonIgnore keeps Pos out of the JSON, so only X, Y, Z and Name are stored, and the
        /// Vector3 is rebuilt on every read.
        /// </summary>
        [JsonIgnore] public Vector3 Pos => new Vector3(X, Y, Z);
        public string Name = "Dungeon";
    }

    // Persisted registry of discovered dungeon entrances; Random() picks one of them.
    public static class DungeonRegistry
    {
        private static readonly List<DiscoveredDungeon> _list = new List<DiscoveredDungeon>();
        private static string PathFile
        {
            get
            {
                // The path is built once, and the directory is created on that first access, so a
                // later File.WriteAllText has a folder to write into.
                if (_path == null)
                {
                    string dir = Path.Combine(BepInEx.Paths.ConfigPath, "Aurora", "Episode3");
                    Directory.CreateDirectory(dir);
                    _path = Path.Combine(dir, "dungeons.json");
                }
                return _path;
            }
        }
        private static string _path;
        private static bool _loaded;   // set once Load has run, so the first Add never overwrites the file unread

        public static int Count => _list.Count;

        public static void Load()
        {
            // This is set before reading, so a missing or unreadable file still counts as loaded
            // and Add does not try again.
            _loaded = true;
            try
            {
                if (!File.Exists(PathFile)) return;
                var loaded = JsonConvert.DeserializeObject<List<DiscoveredDungeon>>(File.ReadAllText(PathFile));
                // A null result leaves the current list untouched; any other result replaces it
                // completely rather than merging.
                if (loaded != null) { _list.Clear(); _list.AddRange(loaded); }
                Episode3Core.Log?.LogInfo($"[Delve] loaded {_list.Count} discovered dungeon(s).");
            }
            catch (System.Exception ex) { Episode3Core.Log?.LogWarning($"[Delve] registry load failed: {ex.Message}"); }
        }

        private static void Save()
        {
            // Each save rewrites the full list.
            try { File.WriteAllText(PathFile, JsonConvert.SerializeObject(_list, Formatting.Indented)); }
            catch (System.Exception ex) { Episode3Core.Log?.LogWarning($"[Delve] registry save failed: {ex.Message}"); }
        }

        public static void Add(Vector3 pos, string name)
        {
            if (!_loaded) Load();
            // Dedupe: same ~25m resolution so revisiting a mine entrance doesn't spam the list.
            foreach (var d in _list)
                if (Vector3.Distance(d.Pos, pos) < 25f) return;
            // A null or empty name is stored as "Dungeon".
            _list.Add(new DiscoveredDungeon { X = pos.x, Y = pos.y, Z = pos.z, Name = string.IsNullOrEmpty(name) ? "Dungeon" : name });
            Save();
            Episode3Core.Log?.LogInfo($"[Delve] registered '{name}' at {pos} (total {_list.Count}).");
        }

        public static DiscoveredDungeon Random()
        {
            if (_list.Count == 0) return null;
            // The int overload of Random.Range excludes its upper bound, so the index runs from 0
            // to Count-1.
            return _list[UnityEngine.Random.Range(0, _list.Count)];
        }
    }
}
