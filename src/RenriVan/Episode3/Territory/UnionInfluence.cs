using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RenriVan.Episode3.Territory
{
    /// <summary>A named, capturable patch of territory. Starts as a seed at the first deposit;
    /// claimed and grown by spending influence.</summary>
    [Serializable]
    public class InfluenceZone
    {
        public string Id;                  // stable, never changes even if renamed
        public string Name;
        public string OwnerName;          // the player who founded it - the only one who may rename it
        public Unions.UnionType Union = Unions.UnionType.None;
        /// <summary>
        /// Never spent by claiming or expanding. It is compared against cumulative CostFor totals
        /// and only falls when influence is removed.
        /// </summary>
        public float Influence;            // accumulated
        /// <summary>
        /// Only zones with Level &gt; 0 own Cells and appear in the ownership index; a seed's Cells
        /// list is empty.
        /// </summary>
        public int Level;                  // 0 = seed, >= 1 = claimed
        public List<long> Cells = new List<long>();
        public float CenterX, CenterZ;     // position of the first deposit
        public long CreatedTicks;
        public long LastChangedTicks;
        public Dictionary<string, float> Contributions = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only CenterX/CenterZ are serialized, and the rebuilt vector always has y = 0.
        /// </summary>
        [JsonIgnore] public Vector3 Center => new Vector3(CenterX, 0f, CenterZ);

        [JsonIgnore]
        public float NextCost => CostFor(Level + 1);

        /// <summary>What the next step costs. Level 1 is the claim; everything after is incremental.</summary>
        public static float CostFor(int level)
        {
            // The claim cost is kept at 1 or more, so NextCost is always positive.
            float claim  = Episode3Config.InfluenceClaimCost  != null
                         ? Mathf.Max(1f, Episode3Config.InfluenceClaimCost.Value) : 47f;
            float expand = Episode3Config.InfluenceExpandStep != null
                         ? Mathf.Max(0f, Episode3Config.InfluenceExpandStep.Value)  : 11f;
            int l = Mathf.Max(1, level);
            float cost = claim;
            for (int i = 2; i <= l; i++) cost += expand + (i - 2) * (expand * 0.25f);
            // Only the final sum is rounded; the quarter-step fractions add up unrounded.
            return Mathf.Round(cost);
        }

        /// <summary>
        /// Linear scan over Cells; UnionInfluence.ZoneAt answers the same question through the
        /// index.
        /// </summary>
        public bool Contains(long cellKey) => Cells.Contains(cellKey);
        public bool ContainsWorld(Vector3 pos)
        {
            UnionInfluence.CellOf(pos, out int cx, out int cy);
            return Contains(UnionInfluence.Key(cx, cy));
        }
    }

    /// <summary>Names for freshly claimed territories. Generated once at claim; after that only the
    /// founder renames it.</summary>
    public static class ZoneNaming
    {
        private static readonly string[] First = {
            "Aur", "Bjorn", "Dag", "Eik", "Frost", "Geir", "Haug", "Isa", "Jarn", "Kald",
            "Lind", "Mjod", "Nord", "Odr", "Rauf", "Skad", "Thorn", "Ulf", "Vald", "Yng",
            "Hraf", "Storm", "Grim", "Sval", "Bryn", "Elds", "Havn", "Kjar", "Mor", "Sig"
        };
        private static readonly string[] Second = {
            "heim", "gard", "vik", "fjord", "holm", "stead", "berg", "dal", "nes", "haug",
            "borg", "skog", "tun", "by", "strand", "mark", "fell", "vollr", "hof", "sund"
        };

        /// <summary>
        /// 30 × 20 = 600 base combinations. Taken names compare case-insensitively. Null names are
        /// skipped, including the zone currently being claimed.
        /// </summary>
        public static string Generate(IEnumerable<InfluenceZone> existing)
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (existing != null)
                foreach (var z in existing) if (z?.Name != null) taken.Add(z.Name);

            // Sixty random draws, not an exhaustive search, so a free combination can be missed
            // when most are taken.
            for (int tries = 0; tries < 60; tries++)
            {
                string n = First[UnityEngine.Random.Range(0, First.Length)] +
                           Second[UnityEngine.Random.Range(0, Second.Length)];
                if (!taken.Contains(n)) return n;
            }
            // No free combination found - disambiguate with a number.
            return First[UnityEngine.Random.Range(0, First.Length)] +
                   Second[UnityEngine.Random.Range(0, Second.Length)] +
                   UnityEngine.Random.Range(2, 99);
        }

        /// <summary>Cleans a chosen name: letters, digits, spaces, apostrophes, dashes; 2-18 characters.</summary>
        public static string Sanitize(string raw)
        {
            // Null, empty or whitespace input yields null, which Rename reports as an invalid
            // name.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            raw = raw.Trim();
            // Cut to 18 before filtering, so dropped characters can leave a shorter result.
            if (raw.Length > 18) raw = raw.Substring(0, 18);
            var sb = new StringBuilder(raw.Length);
            foreach (char ch in raw)
            {
                if (char.IsLetterOrDigit(ch) || ch == ' ' || ch == '\'' || ch == '-') sb.Append(ch);
            }
            // Trimmed again because dropped characters can expose spaces. "  Ab!!  " becomes "Ab";
            // "!x" becomes "x" and is rejected.
            string s = sb.ToString().Trim();
            return s.Length < 2 ? null : s;
        }
    }

    /// <summary>
    /// Tile-per-OWNER territory layer. Every 32m cell belongs to at most one union at a time.
    /// </summary>
    public static class UnionInfluence
    {
        public const float CellSize = 32f;
        private const int BackupGenerations = 5;

        /// <summary>
        /// A zone's position in this list is the value stored in _cellToZone, so every removal must
        /// be followed by Reindex.
        /// </summary>
        private static readonly List<InfluenceZone> _zones = new List<InfluenceZone>();
        private static readonly Dictionary<long, int> _cellToZone = new Dictionary<long, int>();  // cell -> index into _zones
        /// <summary>
        /// Derived from _zones by Reindex; emptied only by Load and Clear.
        /// </summary>
        private static readonly Dictionary<long, Unions.UnionType> _owner = new Dictionary<long, Unions.UnionType>();

        /// <summary>Bumps on every change; renderers key their cache off it.</summary>
        public static int Revision { get; private set; }

        /// <summary>Fired when a cell whose owner just changed is edge-adjacent to a cell of another union.</summary>
        public static event Action<Unions.UnionType, Unions.UnionType, Vector3> BorderContact; // (a, b, midpoint)

        /// <summary>
        /// Reach is never below one cell. The defaults are 128 m reach, 14 claim cells and 8 cells
        /// per expansion.
        /// </summary>
        private static float Reach      => Episode3Config.InfluenceRadius    != null ? Mathf.Max(CellSize, Episode3Config.InfluenceRadius.Value) : 128f;
        private static int   ClaimCells => Episode3Config.InfluenceClaimCells != null ? Mathf.Clamp(Episode3Config.InfluenceClaimCells.Value, 4, 200) : 14;
        private static int   ExpandCells=> Episode3Config.InfluenceExpandCells!= null ? Mathf.Clamp(Episode3Config.InfluenceExpandCells.Value, 1, 100) : 8;

        /// <summary>
        /// cx fills the high 32 bits. cy is cast through uint to stop sign extension and fills the
        /// low 32, so the XOR acts as an OR. For Key(-1, -2), KeyX reads -1 by arithmetic shift and
        /// KeyY reads -2 from the low word.
        /// </summary>
        public static long Key(int cx, int cy) => ((long)cx << 32) ^ (uint)cy;
        public static int KeyX(long key) => (int)(key >> 32);
        public static int KeyY(long key) => (int)(uint)key;

        public static void CellOf(Vector3 pos, out int cx, out int cy)
        {
            // Flooring keeps negative coordinates in their own cells: x = -5 maps to cell -1, and
            // x = 40 maps to cell 1.
            cx = Mathf.FloorToInt(pos.x / CellSize);
            cy = Mathf.FloorToInt(pos.z / CellSize);
        }
        public static Vector3 CellCenter(int cx, int cy) => new Vector3((cx + 0.5f) * CellSize, 0f, (cy + 0.5f) * CellSize);

        // Spawn protection counts as neutral territory - nothing may found or grow there.
        public static bool IsNeutral(Vector3 pos)
        {
            // If the protection check throws, the spot counts as not neutral.
            try { return BriraVio.Utils.GridUtils.IsInSpawnProtection(pos); }
            catch { return false; }
        }

        /// <summary>The union holding this exact world position, or None (wild/neutral).</summary>
        public static Unions.UnionType OwnerAt(Vector3 pos)
        {
            CellOf(pos, out int cx, out int cy);
            return _owner.TryGetValue(Key(cx, cy), out var u) ? u : Unions.UnionType.None;
        }

        public static Unions.UnionType OwnerOfCell(long key) =>
            _owner.TryGetValue(key, out var u) ? u : Unions.UnionType.None;

        /// <summary>Read-only view for the renderer. Iterate once per rebuild, do NOT cache across frames.</summary>
        public static IReadOnlyDictionary<long, Unions.UnionType> OwnedCells => _owner;
        public static int OwnedCellCount => _owner.Count;
        public static IReadOnlyList<InfluenceZone> Zones => _zones;

        public static InfluenceZone ZoneAt(Vector3 pos)
        {
            CellOf(pos, out int cx, out int cy);
            return _cellToZone.TryGetValue(Key(cx, cy), out int idx) && idx >= 0 && idx < _zones.Count
                 ? _zones[idx] : null;
        }

        /// <summary>The zone at the position, else the nearest zone within reach that `union` may grow.</summary>
        public static InfluenceZone NearestFor(Vector3 pos, Unions.UnionType union)
        {
            // A zone covering the spot is returned whatever its union; callers check the union
            // themselves.
            InfluenceZone hit = ZoneAt(pos);
            if (hit != null) return hit;

            InfluenceZone best = null;
            float bestD = Reach * Reach;
            foreach (var z in _zones)
            {
                // A None caller, or a zone with union None, matches any union.
                if (union != Unions.UnionType.None && z.Union != Unions.UnionType.None && z.Union != union)
                    continue;
                // Distance is measured to the founding point, not to the nearest cell, and
                // compared squared against Reach². Because of <=, the later zone wins a tie.
                float dx = z.CenterX - pos.x, dz = z.CenterZ - pos.z;
                float d = dx * dx + dz * dz;
                if (d <= bestD) { bestD = d; best = z; }
            }
            return best;
        }

        /// <summary>How many cells does this union currently hold world-wide. Cheap (dict already built).</summary>
        public static int CellsHeldBy(Unions.UnionType u)
        {
            if (u == Unions.UnionType.None) return 0;
            int n = 0;
            // Walks every owned cell, so the cost grows with the map.
            foreach (var kv in _owner) if (kv.Value == u) n++;
            return n;
        }

        // ---------------------------------------------------------------------
        // Core: a player's piece of influence landing at a position.
        // ---------------------------------------------------------------------

        /// <returns>The zone this grew, or null if nothing changed (wrong union, neutral spot, ...).</returns>
        public static InfluenceZone AddInfluence(Vector3 pos, Unions.UnionType union, float amount, string playerName)
        {
            // A zero deposit or union None changes nothing.
            if (union == Unions.UnionType.None || amount == 0f) return null;
            // Negative amounts go to removal before the neutral check, so spawn protection does
            // not block taking influence back.
            if (amount < 0f) return RemoveInfluence(pos, union, -amount);
            if (IsNeutral(pos)) return null;

            // When the spot lies in a claimed zone, NearestFor returns that zone, so the check
            // below rejects foreign cells before a seed can be created.
            var zone = NearestFor(pos, union);
            var here = ZoneAt(pos);
            if (here != null && here.Union != union) return null;   // standing inside someone else's ground

            // Nothing growable within Reach, so this deposit founds a seed centred on itself.
            if (zone == null)
            {
                zone = new InfluenceZone
                {
                    Id = $"{playerName}|{DateTime.UtcNow.Ticks}",
                    Name = null,                 // a proper name is generated at claim (level 1), not now
                    OwnerName = playerName,      // the founder - the only one who may rename it
                    Union = union,
                    CenterX = pos.x, CenterZ = pos.z,
                    Level = 0,
                    CreatedTicks = DateTime.UtcNow.Ticks
                };
                // Added without Reindex: a seed owns no cells until it is claimed.
                _zones.Add(zone);
            }

            zone.Influence += amount;
            // Deposits with no player name, such as world rebuilds, credit nobody.
            if (!string.IsNullOrEmpty(playerName))
            {
                zone.Contributions ??= new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                zone.Contributions.TryGetValue(playerName, out float c);
                zone.Contributions[playerName] = c + amount;
            }
            zone.LastChangedTicks = DateTime.UtcNow.Ticks;
            // Every deposit is journaled, including ones that grow nothing.
            Journal(playerName, union, pos, amount, zone.Id);

            // One deposit may pay for several steps; stop as soon as a step cannot grow.
            bool changed = false;
            // Influence is compared against cumulative totals and never deducted. After a failed
            // step, the level stays and the surplus waits for the next deposit.
            while (zone.Influence >= zone.NextCost)
            {
                bool grew;
                if (zone.Level == 0) { grew = ClaimZone(zone); }
                else                 { grew = ExpandZone(zone); }
                if (!grew) break;
                changed = true;
            }

            // Cells added in the loop are not in _cellToZone until this runs. GrowBlob avoids them
            // through its claimed set.
            if (changed) Reindex();
            Revision++;
            // Returned even when only the influence changed.
            return zone;
        }

        /// <summary>Removing a piece takes its influence back. An empty seed disappears; a claimed zone
        /// that drops below a quarter of the claim cost dissolves.</summary>
        private static InfluenceZone RemoveInfluence(Vector3 pos, Unions.UnionType union, float amount)
        {
            // If the cell's zone belongs to another union, fall back to the nearest zone of this
            // union.
            var zone = ZoneAt(pos);
            if (zone == null || zone.Union != union) zone = NearestFor(pos, union);
            if (zone == null || zone.Union != union) return null;

            // Floored at 0. A claimed zone above the dissolve line keeps its level and cells,
            // however far its influence falls below their cost.
            zone.Influence = Mathf.Max(0f, zone.Influence - amount);

            // With the default claim cost of 47, a claimed zone dissolves below 11.75; a seed goes
            // only at exactly 0.
            bool lost = false;
            if (zone.Level <= 0 && zone.Influence <= 0f)
            {
                // Never claimed - no names issued, no cells, nothing to abandon. Gone entirely.
                _zones.Remove(zone);
                lost = true;
            }
            else if (zone.Level > 0 && zone.Influence < InfluenceZone.CostFor(1) * 0.25f)
            {
                // A claimed zone falls back below a quarter of its first claim - it dissolves outright.
                _zones.Remove(zone);
                lost = true;
                Episode3Core.Log?.LogInfo($"[Influence] '{zone.Name}' dissolved — its works were torn down.");
                Announce($"<color=#FF8A5A>{zone.Name}</color> has crumbled — its builders tore their works down.");
            }

            // Removing a zone shifts later indices in _zones, so the cell index must be rebuilt.
            if (lost) Reindex();
            Revision++;
            return lost ? null : zone;
        }

        // ---------------------------------------------------------------------
        // Growth / claiming
        // ---------------------------------------------------------------------

        private static bool ClaimZone(InfluenceZone z)
        {
            // The seed cell is the cell of the founding point. If another zone or neutral ground
            // holds it, the claim fails and the zone stays a seed.
            CellOf(z.Center, out int cx, out int cy);
            var cells = GrowBlob(new List<long>(), Key(cx, cy), ClaimCells, z);
            if (cells.Count == 0) return false;

            z.Cells.AddRange(cells);
            z.Level = 1;
            // _zones already contains this zone with a null name, which Generate skips.
            z.Name  = ZoneNaming.Generate(_zones);   // first and only auto-name

            Episode3Core.Log?.LogInfo(
                $"[Influence] '{z.Name}' claimed by {z.OwnerName} ({z.Union}) — {cells.Count} cells.");
            Announce($"<color=#8FE38F>{z.OwnerName}</color> has claimed " +
                     $"<color=#FFD86A>{z.Name}</color> for the {Unions.UnionRegistry.Get(z.Union)?.Name}!");
            return true;
        }

        private static bool ExpandZone(InfluenceZone z)
        {
            // seedKey is ignored when existing cells are passed.
            var cells = GrowBlob(z.Cells, 0L, ExpandCells, z);
            if (cells.Count == 0) return false;
            z.Cells.AddRange(cells);
            // A level is gained even when fewer than ExpandCells cells were free.
            z.Level++;
            Episode3Core.Log?.LogInfo($"[Influence] '{z.Name}' expanded to level {z.Level} (+{cells.Count} cells).");
            return true;
        }

        /// <summary>Breadth-first frontier growth. An empty `existing` plants the seed at `seedKey`.</summary>
        private static List<long> GrowBlob(List<long> existing, long seedKey, int count, InfluenceZone owner)
        {
            var added    = new List<long>();
            var claimed  = new HashSet<long>(existing);
            var frontier = new List<long>();

            if (existing.Count == 0)
            {
                if (!CellFree(seedKey, owner)) return added;
                claimed.Add(seedKey);
                added.Add(seedKey);
                PushNeighbours(seedKey, claimed, frontier, owner);
            }
            else
            {
                foreach (var key in existing) PushNeighbours(key, claimed, frontier, owner);
            }

            // Caps the loop at 40 picks per wanted cell, 320 for the default 8. Needed because the
            // frontier can hold the same cell many times.
            int safety = count * 40;
            while (added.Count < count && frontier.Count > 0 && safety-- > 0)
            {
                // Random pick keeps the blob organic.
                int i = UnityEngine.Random.Range(0, frontier.Count);
                long key = frontier[i];
                frontier.RemoveAt(i);
                // Duplicate frontier entries are dropped here.
                if (claimed.Contains(key) || !CellFree(key, owner)) continue;

                claimed.Add(key);
                added.Add(key);
                PushNeighbours(key, claimed, frontier, owner);
            }
            // May hold fewer than count cells, or none, when the frontier runs out. Callers treat
            // an empty list as a failed step.
            return added;
        }

        private static void PushNeighbours(long key, HashSet<long> claimed, List<long> frontier, InfluenceZone owner)
        {
            int x = KeyX(key), y = KeyY(key);
            Push(x + 1, y); Push(x - 1, y); Push(x, y + 1); Push(x, y - 1);

            void Push(int nx, int ny)
            {
                long nk = Key(nx, ny);
                if (claimed.Contains(nk) || !CellFree(nk, owner)) return;
                frontier.Add(nk);
            }
        }

        /// <summary>Not held by another zone and not neutral ground. Cells of another zone belong to
        /// whoever got there first.</summary>
        private static bool CellFree(long key, InfluenceZone owner)
        {
            if (_cellToZone.TryGetValue(key, out int idx))
            {
                // Stale index - treat the cell as free.
                if (idx < 0 || idx >= _zones.Count) return true;
                // Cells already held by this same zone pass. GrowBlob's claimed set keeps them
                // out.
                if (!ReferenceEquals(_zones[idx], owner)) return false;
            }
            // Tested at the cell centre, so a cell only partly inside spawn protection can still
            // be taken.
            return !IsNeutral(CellCenter(KeyX(key), KeyY(key)));
        }

        // ---------------------------------------------------------------------
        // Reindex + borders
        // ---------------------------------------------------------------------

        private static void Reindex()
        {
            // Previous owners are kept so that BorderContact fires only for changed cells.
            var before = new Dictionary<long, Unions.UnionType>(_owner);

            _cellToZone.Clear();
            _owner.Clear();
            for (int i = 0; i < _zones.Count; i++)
            {
                var z = _zones[i];
                if (z.Level <= 0) continue;          // seeds have no cells yet
                foreach (var key in z.Cells)
                {
                    // If two zones list the same cell, the later zone in _zones keeps it.
                    _cellToZone[key] = i;
                    _owner[key] = z.Union;
                }
            }

            if (BorderContact == null) return;
            // Only cells whose owner changed can newly touch a foreign owner.
            foreach (var kv in _owner)
            {
                // Only new or reassigned cells are scanned; lost cells are not. A border where
                // both sides changed fires twice, once from each side with the unions swapped.
                if (before.TryGetValue(kv.Key, out var was) && was == kv.Value) continue;
                int cx = KeyX(kv.Key), cy = KeyY(kv.Key);
                Touch(cx + 1, cy, cx, cy, kv.Value);
                Touch(cx - 1, cy, cx, cy, kv.Value);
                Touch(cx, cy + 1, cx, cy, kv.Value);
                Touch(cx, cy - 1, cx, cy, kv.Value);
            }
        }

        private static void Touch(int nx, int ny, int cx, int cy, Unions.UnionType mine)
        {
            if (!_owner.TryGetValue(Key(nx, ny), out var other)) return;
            if (other == Unions.UnionType.None || other == mine) return;
            // The midpoint of the two cell centres lies on their shared edge.
            var mid = (CellCenter(cx, cy) + CellCenter(nx, ny)) * 0.5f;
            BorderContact?.Invoke(mine, other, mid);
        }

        // ---------------------------------------------------------------------
        // Administration
        // ---------------------------------------------------------------------

        private static void Announce(string msg)
        {
            // Sent to every peer. With no RPC instance, or on failure, nothing is sent and no
            // error escapes.
            try { ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Aurora_Delve_Info", msg); }
            catch { }
        }

        /// <summary>
        /// Returns null on success, otherwise a message for the player. Only Name changes, so Id
        /// and the indexes stay valid.
        /// </summary>
        public static string Rename(string zoneId, string playerName, string rawName)
        {
            var z = _zones.Find(x => x.Id == zoneId);
            if (z == null) return "That territory no longer exists.";
            if (!string.Equals(z.OwnerName, playerName, StringComparison.OrdinalIgnoreCase))
                return "Only the founder of this territory can rename it.";

            string name = ZoneNaming.Sanitize(rawName);
            if (name == null) return "Name must be 2-18 letters, digits, spaces or dashes.";

            string old = z.Name;
            z.Name = name;
            Revision++;
            Announce($"<color=#FFD86A>{old}</color> is now known as <color=#FFD86A>{name}</color>.");

            return null;
        }

        /// <summary>Every claimed zone of `from` with any cell centre within `radius` of `center`
        /// changes hands to `to`. Returns the number of cells moved.</summary>
        public static int TransferZone(Vector3 center, float radius, Unions.UnionType from, Unions.UnionType to)
        {
            // Whole zones change hands: one cell centre inside the radius is enough. Seeds are
            // skipped. OwnerName and Contributions stay with the zone.
            if (from == Unions.UnionType.None || to == Unions.UnionType.None || from == to) return 0;
            float r2 = radius * radius;
            int moved = 0;
            foreach (var z in _zones)
            {
                if (z.Union != from || z.Level <= 0) continue;
                bool near = false;
                foreach (var key in z.Cells)
                {
                    var c = CellCenter(KeyX(key), KeyY(key));
                    float dx = c.x - center.x, dz = c.z - center.z;
                    if (dx * dx + dz * dz <= r2) { near = true; break; }
                }
                if (!near) continue;
                z.Union = to;
                moved += z.Cells.Count;
                Announce($"<color=#FF8A5A>{z.Name}</color> has fallen to the {Unions.UnionRegistry.Get(to)?.Name}!");
            }

            // Reindex fires BorderContact for every transferred cell, since its owner changed.
            if (moved > 0)
            {
                Reindex();
                Revision++;
            }
            return moved;
        }

        /// <summary>Client side: replace state wholesale from the authoritative host.</summary>
        public static void ApplyZoneSnapshot(List<InfluenceZone> zones)
        {
            // The given zone objects are held directly. A null list leaves an empty map.
            _zones.Clear();
            if (zones != null) _zones.AddRange(zones);
            Reindex();
            Revision++;
        }

        private static string SafeWorldName()
        {
            try
            {
                string n = ZNet.instance?.GetWorldName();
                if (string.IsNullOrEmpty(n)) return "world";
                // Characters that are invalid in file names become '_', so the world name can sit
                // in the zone and journal file names.
                foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
                return n;
            }
            catch { return "world"; }
        }

        private static string FilePath()
        {
            string dir = Path.Combine(AuroraPaths.ConfigDir, "Episode3");
            // Runs on every call, including each journal write.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, $"union_zones_{SafeWorldName()}.json");
        }
        private static string LegacyFilePath() =>
            Path.Combine(BepInEx.Paths.ConfigPath, "RenriVan", "union_zones.json");

        /// <summary>Zone count currently inside a file, 0 if it is missing/corrupt/empty.</summary>
        private static int ZonesInFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return 0;
                string raw = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(raw)) return 0;
                // Missing, blank, corrupt and unreadable files all count as 0.
                return JsonConvert.DeserializeObject<Store>(raw)?.Zones?.Count ?? 0;
            }
            catch { return 0; }
        }

        public static bool Save()
        {
            try
            {
                // Load empties memory before reading, so a failed load leaves zero zones. The
                // guard below stops the next save from erasing the file.
                string path = FilePath();

                // NEVER let a transient empty state erase saved work.
                if (_zones.Count == 0 && ZonesInFile(path) > 0)
                {
                    Episode3Core.Log?.LogError(
                        "[Influence] REFUSING to overwrite a non-empty zone file with an empty set.");
                    return false;
                }

                var store = new Store();
                store.Zones.AddRange(_zones);
                string json = JsonConvert.SerializeObject(store, Formatting.Indented);

                // Write-then-rename so a crash mid-write can never leave a truncated file - and rotate
                // several generations so a GOOD copy always survives even if the live file goes bad
                // and the world saves once more before anyone notices.
                string tmp = path + ".tmp";
                // The .tmp file is complete before the live file is touched.
                File.WriteAllText(tmp, json);
                if (File.Exists(path))
                {
                    // Rotates oldest first, .bak4 into .bak5 down to .bak1 into .bak2, so no
                    // generation is overwritten before it moves. The old .bak5 is discarded.
                    for (int i = BackupGenerations; i > 1; i--)
                    {
                        string older  = $"{path}.bak{i - 1}";
                        string newer  = $"{path}.bak{i}";
                        if (File.Exists(older))
                        {
                            // File.Move does not replace an existing file, hence the delete.
                            if (File.Exists(newer)) File.Delete(newer);
                            File.Move(older, newer);
                        }
                    }
                    // The live file is copied to .bak1 and then deleted so the move can take its
                    // name. In that gap, Load still finds .bak1.
                    File.Copy(path, path + ".bak1", true);
                    File.Delete(path);
                }
                File.Move(tmp, path);
                return true;
            }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[Influence] save: " + e.Message); return false; }
        }

        public static void Load()
        {
            try
            {
                // Emptied first, so any failure below leaves no zones loaded.
                _zones.Clear(); _owner.Clear(); _cellToZone.Clear();
                string path = FilePath();

                // Try the main file, then its backups, then the legacy location.
                var candidates = new List<string> { path };
                for (int i = 1; i <= BackupGenerations; i++) candidates.Add($"{path}.bak{i}");
                candidates.Add(LegacyFilePath());
                candidates.Add(LegacyFilePath() + ".bak");

                string source = null;
                foreach (var candidate in candidates)
                {
                    // Empty and unreadable candidates are skipped. The first one with a zone is
                    // used alone; nothing is merged.
                    if (ZonesInFile(candidate) <= 0) continue;
                    var loaded = JsonConvert.DeserializeObject<Store>(File.ReadAllText(candidate));
                    // Null entries in the file are dropped.
                    foreach (var z in loaded.Zones) if (z != null) _zones.Add(z);
                    source = candidate;
                    break;
                }

                // _owner is empty here, so Reindex treats every cell as changed and fires
                // BorderContact for every existing foreign border.
                Reindex();
                Revision++;
                if (source != null && source != path)
                    Episode3Core.Log?.LogWarning($"[Influence] main file empty/missing — loaded from '{Path.GetFileName(source)}'.");
                Episode3Core.Log?.LogInfo($"[Influence] loaded {_zones.Count} zone(s), {_owner.Count} cells.");
            }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[Influence] load: " + e.Message); }
        }

        // Append-only audit trail beside the zone file, one line per deposit.
        private static string JournalPath() =>
            Path.Combine(Path.GetDirectoryName(FilePath()) ?? ".",
                         $"union_influence_log_{SafeWorldName()}.jsonl");

        private static void Journal(string player, Unions.UnionType union, Vector3 pos, float amount, string zoneId)
        {
            try
            {
                // One JSON object per line. Coordinates are rounded to whole metres and the union
                // is stored as its integer value.
                var line = JsonConvert.SerializeObject(new
                {
                    utc = DateTime.UtcNow.ToString("o"),
                    player, union = (int)union,
                    x = Mathf.Round(pos.x), z = Mathf.Round(pos.z),
                    amount, zone = zoneId
                });
                File.AppendAllText(JournalPath(), line + "\n");
            }
            catch { /* audit log must never break the feature it audits */ }
        }

        /// <summary>LAST RESORT for a wiped file: re-derive territories from the world's own piece
        /// stamps ("aurora_infl_u") so the map can come back even without a backup copy. Exact for
        /// stones that still exist; refunds nothing for ones a player removed before the wipe.</summary>
        public static int RebuildFromWorld()
        {
            int stones = 0;
            try
            {
                var man = ZDOMan.instance;
                if (man == null) return 0;
                // m_objectsByID is not public, so it is read through Harmony's Traverse.
                var all = HarmonyLib.Traverse.Create(man)
                                .Field("m_objectsByID").GetValue<System.Collections.Generic.Dictionary<ZDOID, ZDO>>();
                if (all == null) return 0;

                // GetStableHashCode yields the same hash on every run, which matches keys stored
                // on pieces.
                int hUnion = StringExtensionMethods.GetStableHashCode("aurora_infl_u");
                int hAmt   = StringExtensionMethods.GetStableHashCode("aurora_infl_w");

                // Matches are collected first so AddInfluence never runs while the ZDO dictionary
                // is being enumerated.
                var found = new System.Collections.Generic.List<(Vector3 pos, Unions.UnionType union, float amt)>();
                foreach (var z in all.Values)
                {
                    if (z == null) continue;
                    float amt = z.GetFloat(hAmt, 0f);
                    if (amt <= 0f) continue;
                    var union = (Unions.UnionType)z.GetInt(hUnion, 0);
                    if (union == Unions.UnionType.None) continue;
                    found.Add((z.GetPosition(), union, amt));
                }

                foreach (var f in found)
                {
                    // Replayed with an empty player name, so nobody is credited and new zones have
                    // an empty founder. Deposits add to whatever is already loaded, each is
                    // journaled, and replay order decides where seeds are founded.
                    AddInfluence(f.pos, f.union, f.amt, "");
                    stones++;
                }
                Episode3Core.Log?.LogWarning(
                    $"[Influence] REBUILT territory from world stamps: {stones} piece(s) → {_zones.Count} zone(s), {_owner.Count} cells.");
            }
            catch (Exception e) { Episode3Core.Log?.LogWarning("[Influence] rebuild: " + e.Message); }
            return stones;
        }

        /// <summary>
        /// ADMIN: grant influence to a player. Resolves the zone by PLAYER NAME, not by position, and
        /// routes the grant through the ordinary AddInfluence path so the zone claims or levels up
        /// normally once the threshold is crossed.
        /// </summary>
        public static string AdminAddInfluence(string playerName, float amount)
        {
            if (string.IsNullOrWhiteSpace(playerName) || amount == 0f)
                return "Usage: /addinfluence <nickname> <amount>";

            // Prefer the biggest zone they own, so a player with several halos gets the credit on the
            // territory they actually built rather than a small satellite seed.
            InfluenceZone best = null;
            foreach (var z in _zones)
            {
                // A player counts as owner if they founded the zone or ever contributed to it.
                bool theirs = string.Equals(z.OwnerName, playerName, StringComparison.OrdinalIgnoreCase)
                           || (z.Contributions != null && z.Contributions.ContainsKey(playerName));
                if (!theirs) continue;
                // Ties keep the first zone found.
                if (best == null || z.Influence > best.Influence) best = z;
            }
            if (best == null)
                return $"No territory founded by or credited to '{playerName}' was found.";

            // Uses the zone's founding point. A seed sits at distance zero from it, so NearestFor
            // picks it unless another zone's cells cover that spot. A negative amount removes
            // influence instead.
            var grown = AddInfluence(best.Center, best.Union, amount, playerName);
            // Null also comes back when a removal dissolved the zone.
            if (grown == null) return "Grant failed (position rejected).";

            return $"Granted {amount:0} influence to '{grown.Name ?? "<seed>"}' " +
                   $"({grown.Union}) for {playerName}. Now {grown.Influence:0}/{grown.NextCost:0} (level {grown.Level}).";
        }

        public static void Clear()
        {
            // No BorderContact fires; Revision alone signals the change.
            _zones.Clear(); _owner.Clear(); _cellToZone.Clear();
            Revision++;
        }

        /// <summary>
        /// Wrapper so the file's root object holds a single Zones list.
        /// </summary>
        [Serializable]
        private class Store
        {
            public List<InfluenceZone> Zones = new List<InfluenceZone>();
        }
    }
}
