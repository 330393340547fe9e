/*
 * Turns buildable pieces from the hammer and other build tools into single-use inventory items.
 * Each eligible piece gets a clone of the hammer item renamed "ABP_" plus the piece name, its real
 * cost recorded, and is taken out of its tool's table. Blueprints and SharedNameToBlueprint hold
 * that state, persisted to a text cache that RestoreFromCache reloads as stubs before inventory
 * loads. StartPlacement zeroes a piece's cost and shrinks the hammer table to that piece.
 * OnPlacementSuccess or OnPlacementCancelled then call RestoreAndClear to put cost, table and
 * recipe back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace AuroraBlueprints
{
    /// <summary>
    /// Every member is static, so this state lasts for the whole process and is shared by all
    /// callers without any instance to pass around.
    /// </summary>
    public static class BlueprintManager
    {
        /// <summary>
        /// Keyed by "ABP_" plus the piece prefab name. A value's PiecePrefab stays null for entries
        /// rebuilt from the cache until a scan, an icon refresh or StartPlacement resolves it.
        /// </summary>
        public static readonly Dictionary<string, BlueprintInfo> Blueprints = new Dictionary<string, BlueprintInfo>();
        /// <summary>
        /// Maps an item's shared name, the key with a leading "$" (for example "$ABP_piece_x" to
        /// "ABP_piece_x"), back to its Blueprints key. CreateBlueprintItem fills it and
        /// PurgeProtectedBlueprints removes from it.
        /// </summary>
        public static readonly Dictionary<string, string> SharedNameToBlueprint = new Dictionary<string, string>();

        // Tools/items that must NEVER be hijacked into blueprints.
        private static readonly HashSet<string> ProtectedToolItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Cultivator",
            "Hoe",
            "MarketplaceHammer",
            "BlueprintHammer"
        };

        // Piece prefab names that must NEVER become blueprints regardless of
        // which tool they live in. Filled from the protected tools' build tables
        // so existing blueprints of such pieces can be purged by
        // PurgeProtectedBlueprints.
        public static readonly HashSet<string> ProtectedPieceNames = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Fills ProtectedPieceNames from each protected tool's own piece table. It does nothing
        /// until ObjectDB exists. The set ignores duplicates, so repeated calls are harmless. It
        /// must run before PurgeProtectedBlueprints, which does nothing while the set is empty.
        /// </summary>
        public static void EnsureProtectedNames()
        {
            if (ObjectDB.instance == null) return;
            foreach (var toolName in ProtectedToolItems)
            {
                // Any missing link in this chain (tool not in ObjectDB, no ItemDrop, no build
                // table) yields null, and that tool is skipped.
                PieceTable table = ObjectDB.instance.GetItemPrefab(toolName)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                if (table?.m_pieces == null) continue;
                foreach (var p in table.m_pieces)
                    if (p != null) ProtectedPieceNames.Add(p.name);
            }
        }

        // Removes every blueprint whose original piece belongs to a protected tool.
        public static void PurgeProtectedBlueprints()
        {
            // An empty set means no tool pieces have been collected yet, so nothing could match.
            if (ProtectedPieceNames.Count == 0) return;
            // Keys are gathered first and removed in the second loop, because removing from a
            // Dictionary while enumerating it throws.
            var toPurge = new List<string>();
            foreach (var kvp in Blueprints)
            {
                // Prefers the recorded piece name. If the entry or its name is null, it strips the
                // four-character "ABP_" prefix from the key instead, e.g. "ABP_piece_x" gives
                // "piece_x".
                string pieceName = kvp.Value?.OriginalPieceName
                    ?? (kvp.Key != null && kvp.Key.StartsWith("ABP_") ? kvp.Key.Substring(4) : null);
                if (pieceName != null && ProtectedPieceNames.Contains(pieceName))
                    toPurge.Add(kvp.Key);
            }
            foreach (var bpName in toPurge)
            {
                if (Blueprints.TryGetValue(bpName, out var info) && info?.BlueprintPrefab != null)
                {
                    // The shared-name index is keyed by the clone's m_name, so that name is read
                    // from the prefab before the entry is dropped. Without a prefab the index
                    // entry is left as it is.
                    string sharedName = info.BlueprintPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                    if (sharedName != null) SharedNameToBlueprint.Remove(sharedName);
                }
                Blueprints.Remove(bpName);
            }
            // The cache is rewritten only when something was removed, so purged entries are not
            // reloaded by RestoreFromCache.
            if (toPurge.Count > 0)
            {
                SaveCache();
                Plugin.Log.LogInfo($"[Blueprints] Purged {toPurge.Count} tool-piece blueprint(s); cultivator/hoe pieces restored.");
            }
        }

        // Collect one-or-more PieceTables: hammer first, then any other build
        // tool that defines its own piece table. Protected tools only record
        // their piece names and are never touched.
        private static List<PieceTable> CollectBuildTables(ItemDrop hammerDrop)
        {
            // Ordered result: the hammer's table first, then other tools' tables in ObjectDB item
            // order.
            var tables = new List<PieceTable>();
            // Tracks tables already taken, so one PieceTable object shared by several tools is
            // scanned only once.
            var seen = new HashSet<PieceTable>();

            // Rejects null tables, tables without a piece list, and tables already seen.
            void add(PieceTable t)
            {
                if (t != null && t.m_pieces != null && seen.Add(t))
                    tables.Add(t);
            }

            // Adding the hammer first also means the hammer entry met again in the item loop is
            // rejected by the seen set.
            add(hammerDrop?.m_itemData?.m_shared?.m_buildPieces);

            // When ObjectDB.instance is null, the fallback empty list makes this loop run zero
            // times and only the hammer table is returned.
            foreach (var itemGo in ObjectDB.instance?.m_items ?? new List<GameObject>())
            {
                if (itemGo == null) continue;
                var drop = itemGo.GetComponent<ItemDrop>();
                var t = drop?.m_itemData?.m_shared?.m_buildPieces;
                if (t == null) continue;
                // Matched by item prefab name, ignoring case. Such tools only contribute names to
                // ProtectedPieceNames.
                if (ProtectedToolItems.Contains(itemGo.name))
                {
                    // Record tool pieces so we can detect and purge existing
                    // blueprints whose OriginalPieceName matches one of them.
                    // (Don't add them to `tables` — never touch these.)
                    foreach (var p in t.m_pieces)
                        if (p != null) ProtectedPieceNames.Add(p.name);
                    continue;
                }
                add(t);
            }

            return tables;
        }

        /// <summary>
        /// Clones parented here are inactive in the hierarchy, because this parent is inactive, and
        /// they survive scene loads.
        /// </summary>
        private static GameObject _prefabRoot; // hidden parent to prevent ZNetScene leak

        /// <summary>
        /// Applies only after a scan has produced at least one blueprint. Until then every call
        /// scans in full.
        /// </summary>
        private const float FullScanThrottleSeconds = 30f;

        /// <summary>
        /// Non-null only from a successful StartPlacement until RestoreAndClear. Scans, hammer
        /// stripping and CaptureOriginals all stand down while it is set.
        /// </summary>
        public static BlueprintInfo ActiveBlueprint;
        /// <summary>
        /// The inventory stack that OnPlacementSuccess consumes one item from.
        /// </summary>
        public static ItemDrop.ItemData ActiveBlueprintItem;
        /// <summary>
        /// Copy of the hammer's full piece list taken at StartPlacement. RestoreAndClear writes it
        /// back, and ClearState nulls it.
        /// </summary>
        public static List<GameObject> OriginalHammerPieces;
        /// <summary>
        /// Set only when a scan ends with at least one blueprint, which includes entries restored
        /// from the cache.
        /// </summary>
        private static bool _scanned = false;
        private static float _lastFullScanTime = -999f;
        /// <summary>
        /// Starts at -1 so the first non-empty scan always registers and saves.
        /// </summary>
        private static int _lastRegisteredCount = -1;
        /// <summary>
        /// Receives each piece that a non-headless scan strips from a build table.
        /// </summary>
        private static readonly List<GameObject> _removedPieces = new List<GameObject>();

        // Time the last blueprint placement started; the hammer equip that
        // follows is treated as part of the placement for a short grace window.
        public static float LastPlacementStartTime = -999f;
        /// <summary>
        /// With a start at t=10.0, InPlacementGrace is true at 10.5 and false at 10.75, because the
        /// comparison is strict.
        /// </summary>
        public const float PlacementEquipGraceSeconds = 0.75f;

        // Recipe name added to the player's known recipes while a blueprint
        // placement is active; removed again when the placement ends.
        private static string _injectedKnownRecipe;

        // Time window after a blueprint use during which the hammer stays locked.
        public const float PostBlueprintHammerLockSeconds = 1.5f;
        /// <summary>
        /// Set in OnPlacementSuccess. With PostBlueprintHammerLockSeconds a use at t=100 gives a
        /// lock window up to t=101.5.
        /// </summary>
        public static float LastBlueprintUseTime = -999f;

        // Last-resort icon when a blueprint prefab has no Piece icon at all.
        // Without a non-null icon the inventory/hotbar can't render the item.
        private static Sprite _fallbackParchmentIcon;

        // Cached default hammer icon.
        private static Sprite _cachedHammerIcon;

        /// <summary>
        /// The single flag the rest of the class checks to see whether a placement is in progress.
        /// </summary>
        public static bool HasActiveBlueprint => ActiveBlueprint != null;

        public static bool InPlacementGrace => Time.time - LastPlacementStartTime < PlacementEquipGraceSeconds;

        // Reads the player's known-recipes set via reflection.
        private static HashSet<string> GetKnownRecipes(Player player)
        {
            // Returns null for a null player, a missing field, or a field that is not a
            // HashSet<string>. Callers treat null as "do nothing".
            if (player == null) return null;
            // The field is looked up by reflection on every call and is not cached.
            var f = typeof(Player).GetField("m_knownRecipes",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return f?.GetValue(player) as HashSet<string>;
        }

        private static void InjectKnownRecipe(Player player, string recipeName)
        {
            // Null or empty names are never injected, so no empty entry can be left behind.
            if (string.IsNullOrEmpty(recipeName)) return;
            var recipes = GetKnownRecipes(player);
            // Add returns false when the recipe was already known. In that case nothing is
            // recorded, so RemoveInjectedKnownRecipe never takes away a recipe the player really
            // had.
            if (recipes != null && recipes.Add(recipeName))
                _injectedKnownRecipe = recipeName;
        }

        // Undo only what InjectKnownRecipe actually added this pass. Called
        // from every end path (RestoreAndClear).
        private static void RemoveInjectedKnownRecipe()
        {
            // Nothing was injected, or it was already removed, so repeated end paths are no-ops.
            if (_injectedKnownRecipe == null) return;
            // Reads the local player's set, not the player passed to InjectKnownRecipe; the two
            // are expected to be the same player.
            var recipes = GetKnownRecipes(Player.m_localPlayer);
            recipes?.Remove(_injectedKnownRecipe);
            // Cleared even when the set could not be found, so a later call cannot remove the name
            // from a different state.
            _injectedKnownRecipe = null;
        }

        /// <summary>
        /// Forces the hammer build menu onto the category that holds the single injected piece.
        /// </summary>
        private static void SelectMiscCategory(PieceTable pieceTable)
        {
            if (pieceTable == null) return;
            try
            {
                // The first route is a SetCategory method called with 0. If it exists and the call
                // does not throw, the method returns here.
                var setCat = typeof(PieceTable).GetMethod("SetCategory",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (setCat != null) { setCat.Invoke(pieceTable, new object[] { 0 }); return; }
            }
            catch { }
            try
            {
                // The second route, taken when SetCategory is missing or threw, writes Misc
                // straight into the selected-category field. Errors in both routes are swallowed.
                var catField = typeof(PieceTable).GetField("m_selectedCategory",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                catField?.SetValue(pieceTable, Piece.PieceCategory.Misc);
            }
            catch { }
        }

        // Restore blueprints from disk cache into ObjectDB. This MUST happen before
        // the local player's inventory is deserialized (Player.Load), otherwise the
        // game drops blueprint items.
        public static void RestoreFromCache()
        {
            // Runs only into an empty registry. Once a scan or an earlier restore has filled
            // Blueprints, the cache is ignored.
            if (Blueprints.Count > 0) return;
            if (ObjectDB.instance == null) return;
            // Same folder and file name that SaveCache writes, under the BepInEx config path.
            string modDir = Path.Combine(Paths.ConfigPath, "AuroraBlueprints");
            string cachePath = Path.Combine(modDir, "blueprint_cache.txt");
            if (!File.Exists(cachePath)) return;
            // The hammer item prefab is the template each blueprint item is cloned from, so
            // ObjectDB items must already be loaded.
            GameObject hammerPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
            if (hammerPrefab == null) return;

            try
            {
                // Each line is expected as "key|pieceName|displayName", e.g.
                // "ABP_piece_x|piece_x|Piece X".
                var lines = File.ReadAllLines(cachePath);
                int added = 0;
                foreach (var line in lines)
                {
                    var parts = line.Split(new char[] { '|' });
                    // Lines with fewer than three fields are skipped. Fields after the third are
                    // ignored, so a display name holding '|' comes back cut short.
                    if (parts.Length < 3) continue;
                    string bpName = parts[0].Trim();
                    string pieceName = parts[1].Trim();
                    string display = parts[2].Trim();

                    // A key repeated in the file keeps its first line.
                    if (Blueprints.ContainsKey(bpName)) continue;

                    // Rail pieces never become blueprints.
                    if (IsRailPiece(pieceName)) continue;
                    // Stub entry: no PiecePrefab, no recorded cost and no piece icon yet, so the
                    // clone keeps the hammer's icon until a scan or icon refresh resolves it.
                    var info = new BlueprintInfo { OriginalPieceName = pieceName, DisplayName = display };
                    CreateBlueprintItem(info, bpName, hammerPrefab);
                    added++;
                }

                if (added > 0)
                {
                    Plugin.Log.LogInfo($"Restored {added} blueprints from cache (before inventory load).");
                    // Puts the clones into ObjectDB and ZNetScene so saved blueprint items resolve
                    // when the inventory loads.
                    RegisterAll();
                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining lines, but entries created before it stay in
                // Blueprints.
                Plugin.Log.LogWarning($"RestoreFromCache failed: {e.Message}");
            }
        }

        /// <summary>
        /// Stores one line per entry in the format RestoreFromCache reads.
        /// </summary>
        private static void SaveCache()
        {
            try
            {
                string modDir = Path.Combine(Paths.ConfigPath, "AuroraBlueprints");
                // Creates the config subfolder on first save.
                if (!Directory.Exists(modDir)) Directory.CreateDirectory(modDir);
                string cachePath = Path.Combine(modDir, "blueprint_cache.txt");

                var lines = new List<string>();
                foreach (var kvp in Blueprints)
                {
                    // Entries that are still stubs round-trip unchanged, because their recorded
                    // name and display text are written as they are.
                    lines.Add(kvp.Key + "|" + kvp.Value.OriginalPieceName + "|" + kvp.Value.DisplayName);
                }
                // Overwrites the whole file, so entries removed from Blueprints disappear from the
                // cache.
                File.WriteAllLines(cachePath, lines.ToArray());
                Plugin.Log.LogInfo($"Saved {lines.Count} blueprints to cache.");
            }
            catch (Exception e)
            {
                // Failures are only logged, and the in-memory registry is unaffected.
                Plugin.Log.LogWarning($"SaveCache failed: {e.Message}");
            }
        }

        // Enumerates every build-tool PieceTable (hammer + any other tool
        // defining its own table) and creates/updates a blueprint for each
        // eligible piece. Throttled to one full scan per 30 seconds once a
        // scan has succeeded.
        public static void ScanAndCreateBlueprints()
        {
            // Full scan must never run while a blueprint placement is live.
            if (HasActiveBlueprint) return;
            // After a successful scan at t=100, calls at t=120 return at once and a call at t=130
            // scans again.
            if (_scanned && Time.time - _lastFullScanTime < FullScanThrottleSeconds) return;

            if (ObjectDB.instance == null) return;
            GameObject hammerPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
            if (hammerPrefab == null) return;
            ItemDrop hammerDrop = hammerPrefab.GetComponent<ItemDrop>();
            // Without a hammer build table there is nothing to scan and no clone template.
            if (hammerDrop?.m_itemData?.m_shared?.m_buildPieces == null) return;

            // Stamped before scanning. The throttle only consults it once _scanned is true.
            _lastFullScanTime = Time.time;

            // A null graphics device means a headless process. Blueprints are still created there,
            // but tables are not stripped and icons are not built.
            bool suppressRemoval = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            // Also adds protected tools' piece names to ProtectedPieceNames as a side effect,
            // which the checks below rely on.
            var buildTables = CollectBuildTables(hammerDrop);
            foreach (var buildPieces in buildTables)
            {
            // Removal is deferred to after the loop, because m_pieces is being enumerated.
            List<GameObject> piecesToRemove = new List<GameObject>();

            foreach (var prefab in buildPieces.m_pieces)
            {
                if (prefab == null) continue;

                // Only prefabs carrying a Piece component are considered.
                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null) continue;

                // Explicit force overrides the crafting-category guard below.
                bool force = IsForceBlueprint(prefab.name);

                // Any name containing "aurora", in any case, is left alone.
                if (prefab.name != null && prefab.name.IndexOf("aurora", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                // NEVER convert protected tool pieces into blueprints, no
                // matter which tool they live in.
                if (ProtectedPieceNames.Contains(prefab.name))
                    continue;

                // Reads the exclusion config fresh for every piece, so edits apply on the next
                // scan.
                if (IsPieceExcluded(prefab.name))
                    continue;

                // GetName returns null for values outside the enum, such as modded categories.
                // These are logged below as "custom_" plus the number.
                string catName = Enum.GetName(typeof(Piece.PieceCategory), piece.m_category);
                int catIdx = (int)piece.m_category;
                // Crafting pieces only qualify when force-marked.
                if ((catName == "Crafting" || catIdx == (int)Piece.PieceCategory.Crafting) && !force)
                    continue;

                // Skip vanilla pieces (whether they live in Misc or another category).
                if (Plugin.VanillaPieceNames.Contains(prefab.name))
                    continue;

                // A piece without a name has nothing to localize, so it is skipped.
                if (string.IsNullOrEmpty(piece.m_name)) continue;
                // The repair and upgrade filters below compare lower-cased copies of both names.
                string pieceNameLower = piece.m_name.ToLowerInvariant();
                string prefabNameLower = prefab.name.ToLowerInvariant();
                // Repair tools are not loose building parts.
                if (pieceNameLower.Contains("repair") || prefabNameLower.Contains("repair"))
                    continue;
                // Upgrade pieces transform an existing piece rather than leaving a
                // loose buildable part.
                if (pieceNameLower.Contains("upgrade") || prefabNameLower.Contains("upgrade"))
                    continue;
                // Repair and tool prefabs are excluded by exact name as well as by the substring
                // filters above.
                if (prefab.name == "piece_repair" || prefab.name == "Hammer" || prefab.name == "Cultivator" || prefab.name == "Hoe")
                    continue;
                if (piece.m_name == "$piece_repair")
                    continue;

                // Pieces without a cost are skipped, so every blueprint created by a scan starts
                // with a non-empty recorded cost for CaptureOriginals and HealFreePrefabs.
                if (piece.m_resources == null || piece.m_resources.Length == 0)
                    continue;

                // All is a filter value of the enum, not a category a real piece sits in.
                if (piece.m_category == Piece.PieceCategory.All)
                    continue;

                // StationExtension pieces would be placed as orphan extensions.
                if (prefab.GetComponent<StationExtension>() != null)
                    continue;

                // Includes colliders on inactive children. A piece with none at all is skipped.
                Collider[] colliders = prefab.GetComponentsInChildren<Collider>(true);
                if (colliders == null || colliders.Length == 0)
                    continue;

                // Rail pieces never become blueprints.
                if (IsRailPiece(prefab.name))
                    continue;

                // Same key scheme used by the cache, EnsureBlueprintFor and
                // RemoveBlueprintedPiecesFromHammer.
                string bpName = "ABP_" + prefab.name;

                // The entry may be a cache stub or a blueprint from an earlier scan. Either way
                // the piece is queued for removal from this table again.
                if (Blueprints.TryGetValue(bpName, out var cached))
                {
                    // Cache stub but real prefab now loaded — fill it in.
                    if (piece != null && cached.PiecePrefab == null)
                    {
                        // The real prefab now replaces the stub's null. CaptureOriginals then
                        // records the live cost, which a stub never had.
                        cached.PiecePrefab = prefab;
                        CaptureOriginals(cached, piece);
                        // Replaces the display text read from the cache with the current localized
                        // name.
                        cached.DisplayName = Localization.instance?.Localize(piece.m_name) ?? piece.m_name;
                        ItemDrop cachedBp = cached.BlueprintPrefab?.GetComponent<ItemDrop>();
                        if (cached.BlueprintPrefab != null)
                        {
                            // The icon is only rebuilt when graphics exist and the piece has an
                            // icon. Otherwise the clone keeps its existing icon.
                            if (!suppressRemoval && piece.m_icon != null)
                            {
                                var cachedShared = cached.BlueprintPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                                if (cachedShared != null)
                                {
                                    var cachedIcon = CreateBorderedIcon(piece.m_icon);
                                    // Uses the bordered copy, or the raw piece icon when
                                    // CreateBorderedIcon returned null.
                                    cachedShared.m_icons = new[] { cachedIcon ?? piece.m_icon };
                                }
                            }
                        }
                        // Logged once per stub, because a filled entry no longer has a null
                        // PiecePrefab.
                        Plugin.Log.LogInfo($"[SCAN] Updated cached blueprint with real prefab: {bpName}");
                        // Hot-swap the visible icon without clearing inventory.
                        RefreshInventoryIcons(bpName, cachedBp?.m_itemData?.m_shared);
                    }
                    piecesToRemove.Add(prefab);
                    continue;
                }

                // First sighting of this piece: records its live cost, station and category before
                // anything can zero them.
                var info = new BlueprintInfo
                {
                    PiecePrefab = prefab,
                    OriginalPieceName = prefab.name,
                    // Falls back to raw m_name when Localization.instance is unavailable.
                    DisplayName = Localization.instance?.Localize(piece.m_name) ?? piece.m_name,
                    OriginalRequirements = piece.m_resources,
                    OriginalCraftingStation = piece.m_craftingStation,
                    OriginalCategory = piece.m_category,
                };

                Plugin.Log.LogInfo($"[SCAN] Blueprinting: {prefab.name} (category={catName ?? "custom_" + catIdx}, display={info.DisplayName})");

                // Creates the clone and writes both dictionary entries.
                CreateBlueprintItem(info, bpName, hammerPrefab);
                piecesToRemove.Add(prefab);
            }

            // On a headless process the queued pieces stay in the table.
            if (!suppressRemoval)
            {
                foreach (var prefab in piecesToRemove)
                {
                    // Each piece is removed from the table it was found in, not only from the
                    // hammer's.
                    buildPieces.m_pieces.Remove(prefab);
                    _removedPieces.Add(prefab);
                }
            }
            } // end foreach (buildPieces in buildTables)

            // Runs after the loop because CollectBuildTables has just refreshed
            // ProtectedPieceNames.
            PurgeProtectedBlueprints();

            // Only declare the scan done once real pieces have actually been found.
            if (Blueprints.Count > 0)
            {
                // Cache stubs count here, so a restored cache alone lets the throttle start.
                _scanned = true;
                // Registers and saves only when the total changed. For example 12 then 12 skips,
                // while 12 then 13 re-registers every blueprint and rewrites the cache.
                if (Blueprints.Count != _lastRegisteredCount)
                {
                    _lastRegisteredCount = Blueprints.Count;
                    Plugin.Log.LogInfo($"Blueprints now total {Blueprints.Count} (scanned all build tools).");
                    RegisterAll();
                    SaveCache();
                }
            }
            else
            {
                // _scanned stays false, so the next call scans again without waiting for the
                // throttle.
                Plugin.Log.LogInfo("No blueprintable pieces found in any build tool. Will retry later.");
            }
        }

        // Rail pieces (*_bal) are never turned into blueprints.
        public static bool IsRailPiece(string prefabName)
        {
            // Ordinal, case-sensitive suffix test. Null or empty names are not rail pieces.
            return !string.IsNullOrEmpty(prefabName) && prefabName.EndsWith("_bal", StringComparison.Ordinal);
        }

        // Comma-separated, case-insensitive piece prefab names that should never
        // become blueprints, no matter what category they resolve to.
        private static HashSet<string> BuildExcludeSet()
        {
            // Case-insensitive set, so "Piece_X" and "piece_x" in the config count once.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A missing config entry or null value behaves like an empty list.
            string raw = Plugin.ExcludePrefabs?.Value ?? "";
            foreach (var token in raw.Split(new[] { ',' }))
            {
                // Tokens are trimmed, and empty tokens such as those from ",," or a trailing comma
                // are dropped.
                string t = token.Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        // Pattern match: exact (no asterisks), contains (*text*), ends with (*text),
        // starts with (text*). Case-insensitive.
        private static bool NameMatchesPattern(string name, string pattern)
        {
            // An empty pattern or name never matches.
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(name)) return false;
            bool starts = pattern.StartsWith("*");
            bool ends = pattern.EndsWith("*");
            // "*Portal*" gives inner text "Portal", a contains test. The pattern "**" gives an
            // empty inner text and matches every name.
            if (starts && ends && pattern.Length >= 2)
            {
                string inner = pattern.Substring(1, pattern.Length - 2);
                return name.IndexOf(inner, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // A lone "*" has length 1 and misses the branch above. It ends up here testing
            // EndsWith(""), which matches every name.
            if (starts) return name.EndsWith(pattern.Substring(1), StringComparison.OrdinalIgnoreCase);
            // "piece_dvergr_*" becomes a StartsWith test on "piece_dvergr_".
            if (ends) return name.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase);
            // Without any asterisk only a whole-name match, ignoring case, counts.
            return name.Equals(pattern, StringComparison.OrdinalIgnoreCase);
        }

        // True if the piece should NEVER be converted into a blueprint.
        // Examples:
        //   "*Portal*" → any piece containing "Portal"
        //   "piece_dvergr_*" → all pieces starting with "piece_dvergr_"
        public static bool IsPieceExcluded(string pieceName)
        {
            // Rebuilt from config on every call. A scan therefore re-reads the setting once per
            // candidate piece.
            var excludeSet = BuildExcludeSet();
            foreach (var pattern in excludeSet)
            {
                if (NameMatchesPattern(pieceName, pattern))
                    return true;
            }
            return false;
        }

        // True if the piece prefab should be explicitly blueprintable
        // regardless of its crafting category.
        public static bool IsForceBlueprint(string pieceName)
        {
            // An empty setting forces nothing.
            string raw = Plugin.ForceBlueprintPrefabs?.Value ?? "";
            if (string.IsNullOrEmpty(raw)) return false;
            // Same pattern syntax as the exclusions, but tokens are matched in order without
            // building a set.
            foreach (var token in raw.Split(new[] { ',' }))
            {
                string t = token.Trim();
                if (t.Length > 0 && NameMatchesPattern(pieceName, t))
                    return true;
            }
            return false;
        }

        // Creates/returns a blueprint for any known buildable piece prefab on demand,
        // bypassing the build-table scan.
        public static string EnsureBlueprintFor(string prefabName)
        {
            try
            {
                // Null or empty names and rail pieces give null, the same result as failure.
                if (string.IsNullOrEmpty(prefabName)) return null;
                if (IsRailPiece(prefabName)) return null;
                string bpName = "ABP_" + prefabName;

                // An existing entry is reused only when its clone exists. An entry without a clone
                // is replaced below.
                if (Blueprints.ContainsKey(bpName) && Blueprints[bpName]?.BlueprintPrefab != null)
                    return bpName;

                // The piece is looked up in ZNetScene by prefab name, without needing it in any
                // tool table.
                GameObject piecePrefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(prefabName)
                    : null;
                // None of the scan's category, cost, collider or protection filters are applied
                // here, only the rail check above.
                if (piecePrefab == null) return null;

                Piece piece = piecePrefab.GetComponent<Piece>();
                if (piece == null) return null;

                GameObject hammerPrefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab("Hammer")
                    : null;
                // The hammer item is the clone template, so ObjectDB must be ready.
                if (hammerPrefab == null) return null;

                var info = new BlueprintInfo
                {
                    PiecePrefab = piecePrefab,
                    OriginalPieceName = piecePrefab.name,
                    DisplayName = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name,
                    OriginalRequirements = piece.m_resources,
                    OriginalCraftingStation = piece.m_craftingStation,
                    OriginalCategory = piece.m_category,
                };

                // The piece is not removed from any build table here.
                CreateBlueprintItem(info, bpName, hammerPrefab);
                // Registers every blueprint again and rewrites the cache on each successful call.
                RegisterAll();
                SaveCache();
                Plugin.Log?.LogInfo($"[Blueprint] Force-created {bpName} directly from ZNetScene prefab (scan-bypass).");
                return bpName;
            }
            catch (Exception e)
            {
                // Every failure, including exceptions, returns null to the caller.
                Plugin.Log?.LogWarning($"[Blueprint] EnsureBlueprintFor({prefabName}) failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Clones the hammer item, reconfigures it as a stackable consumable and records it in both
        /// dictionaries. Callers must pass the hammer prefab as the template.
        /// </summary>
        private static void CreateBlueprintItem(BlueprintInfo info, string bpName, GameObject hammerPrefab)
        {
            // Lazy-create a hidden parent so cloned items don't leak into ZNetScene
            if (_prefabRoot == null)
            {
                // Created on first use only and kept for later calls.
                _prefabRoot = new GameObject("AuroraBlueprintPrefabs");
                // Inactive, so every child clone is inactive in the hierarchy as well.
                _prefabRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_prefabRoot);
            }

            try
            {
                // The clone is parented under the hidden root right from instantiation.
                GameObject bpPrefab = UnityEngine.Object.Instantiate(hammerPrefab, _prefabRoot.transform);
                // ObjectDB and ZNetScene registration both work from this name.
                bpPrefab.name = bpName;

                ItemDrop itemDrop = bpPrefab.GetComponent<ItemDrop>();
                // Without shared data the clone stays under the root but gets no dictionary entry.
                if (itemDrop?.m_itemData?.m_shared == null)
                {
                    Plugin.Log.LogWarning($"Failed to configure blueprint {bpName} - no ItemDrop.shared");
                    return;
                }

                ItemDrop.ItemData.SharedData s = itemDrop.m_itemData.m_shared;

                // RegisterLocalization adds text under the key without the "$".
                // SharedNameToBlueprint is keyed by this exact string.
                s.m_name = "$" + bpName;
                s.m_description = "$" + bpName + "_desc";
                // Consumable, so it no longer behaves as an equippable tool.
                s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                // Up to 50 blueprints of one piece share a slot. OnPlacementSuccess takes one from
                // the stack per placement.
                s.m_maxStackSize = 50;
                s.m_weight = 0.1f;
                s.m_teleportable = true;
                s.m_maxQuality = 1;
                s.m_questItem = false;

                // No build pieces - blueprint doesn't build
                s.m_buildPieces = null;

                // Durability disabled.
                s.m_useDurability = false;
                // Durability values are zeroed together with the flag.
                s.m_maxDurability = 0f;
                s.m_durabilityPerLevel = 0f;

                // Use the bordered version of the piece icon so each blueprint
                // visually reads as a blueprint without requiring a custom sprite.
                bool headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
                // A stub has no PiecePrefab, so no icon is set and the clone keeps the hammer's
                // icon for now.
                Piece tmpPieceComp = info.PiecePrefab != null ? info.PiecePrefab.GetComponent<Piece>() : null;
                if (!headless && tmpPieceComp != null && tmpPieceComp.m_icon != null)
                {
                    var bordered = CreateBorderedIcon(tmpPieceComp.m_icon);
                    // Falls back to the raw piece icon when the bordered copy could not be made.
                    s.m_icons = new[] { bordered ?? tmpPieceComp.m_icon };
                }

                // Attack disabled
                s.m_attack = new Attack();
                // Fresh Attack objects replace the hammer's primary and secondary attacks on the
                // clone.
                s.m_secondaryAttack = new Attack();
                // Unarmed animation state, so the item is not animated as a tool.
                s.m_animationState = ItemDrop.ItemData.AnimationState.Unarmed;

                // Set m_dropPrefab so the item can be dropped as this prefab
                itemDrop.m_itemData.m_dropPrefab = bpPrefab;

                // Written only after every setting succeeded. An early return or exception leaves
                // no dictionary entry.
                info.BlueprintPrefab = bpPrefab;
                // The indexer overwrites an existing entry with the same key.
                Blueprints[bpName] = info;
                // FixDropPrefab and StartPlacement use this index to go from an inventory item
                // back to its blueprint.
                SharedNameToBlueprint["$" + bpName] = bpName;

                Plugin.Log.LogInfo($"Blueprint created: {bpName} -> {info.DisplayName}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Failed to create blueprint {bpName}: {e.Message}");
            }
        }

        /// <summary>
        /// Strips blueprinted pieces, and pieces in categories above All, from the hammer's table
        /// only. Other tools' tables are left alone.
        /// </summary>
        public static void RemoveBlueprintedPiecesFromHammer()
        {
            // During a placement the table holds only the injected piece and must stay that way.
            if (HasActiveBlueprint) return;

            if (Blueprints.Count == 0) return;

            // Headless (server): DO NOT strip the in-memory ObjectDB hammer's buildPieces.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;

            // Works on the live hammer prefab's table, which every equipped hammer reads from.
            GameObject hammerPrefab = ObjectDB.instance?.GetItemPrefab("Hammer");
            if (hammerPrefab == null) return;
            ItemDrop hammerDrop = hammerPrefab.GetComponent<ItemDrop>();
            PieceTable buildPieces = hammerDrop?.m_itemData?.m_shared?.m_buildPieces;
            if (buildPieces == null) return;

            int removed = 0;
            // Walks backwards so RemoveAt never shifts an unvisited entry. In [a,b,c], removing b
            // at i=1 moves c, which was already visited at i=2.
            for (int i = buildPieces.m_pieces.Count - 1; i >= 0; i--)
            {
                GameObject pieceGo = buildPieces.m_pieces[i];
                if (pieceGo == null) continue;
                // Repair pieces, tool names and "aurora" names always stay.
                if (IsProtectedHammerEntry(pieceGo)) continue;
                string displacedPref = "ABP_" + pieceGo.name;
                // The same "ABP_" key the scan used decides whether this piece has a blueprint.
                if (Blueprints.ContainsKey(displacedPref))
                {
                    buildPieces.m_pieces.RemoveAt(i);
                    removed++;
                    continue;
                }
                // Pieces in modded categories are stripped as well.
                var p = pieceGo.GetComponent<Piece>();
                // Category numbers above All are taken as modded categories.
                if (p != null && (int)p.m_category > (int)Piece.PieceCategory.All)
                {
                    buildPieces.m_pieces.RemoveAt(i);
                    removed++;
                }
            }
            if (removed > 0) Plugin.Log.LogInfo($"Removed {removed} blueprinted/modded-category pieces from hammer.");
        }

        // Strips pieces in modded categories from the hammer's piece list.
        public static void RemoveModdedCategoriesFromHammer()
        {
            // Skipped during a placement so the single-piece table is not disturbed.
            if (HasActiveBlueprint) return;

            GameObject hammerPrefab = ObjectDB.instance?.GetItemPrefab("Hammer");
            if (hammerPrefab == null) return;
            ItemDrop hammerDrop = hammerPrefab.GetComponent<ItemDrop>();
            PieceTable buildPieces = hammerDrop?.m_itemData?.m_shared?.m_buildPieces;
            if (buildPieces == null) return;

            int removed = 0;
            // Same backward walk as RemoveBlueprintedPiecesFromHammer, with only the category
            // rule.
            for (int i = buildPieces.m_pieces.Count - 1; i >= 0; i--)
            {
                GameObject pieceGo = buildPieces.m_pieces[i];
                if (pieceGo == null) continue;
                if (IsProtectedHammerEntry(pieceGo)) continue;
                var piece = pieceGo.GetComponent<Piece>();
                if (piece != null && (int)piece.m_category > (int)Piece.PieceCategory.All)
                {
                    buildPieces.m_pieces.RemoveAt(i);
                    removed++;
                }
            }
            if (removed > 0) Plugin.Log.LogInfo($"RemoveModdedCategoriesFromHammer: Stripped {removed} modded-category pieces.");
        }

        /// <summary>
        /// True for pieces both hammer-stripping methods must keep. A null object is not protected.
        /// </summary>
        private static bool IsProtectedHammerEntry(GameObject go)
        {
            if (go == null) return false;
            // Matches "aurora" anywhere in the name, ignoring case.
            if (go.name != null && go.name.IndexOf("aurora", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (go.name == "piece_repair" || go.name == "Hammer" || go.name == "Cultivator" || go.name == "Hoe") return true;
            var p = go.GetComponent<Piece>();
            if (p == null) return false;
            if (p.m_name == "$piece_repair") return true;
            // Any piece name token containing "repair", in any case, is protected.
            if (!string.IsNullOrEmpty(p.m_name) && p.m_name.ToLowerInvariant().Contains("repair")) return true;
            return false;
        }

        /// <summary>Copies the updated icons onto matching blueprint items in inventory.</summary>
        private static void RefreshInventoryIcons(string bpName, ItemDrop.ItemData.SharedData updatedShared)
        {
            // Without shared data, or outside a game with a local player and inventory, there is
            // nothing to update.
            if (updatedShared == null) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            // Inventory items are matched by shared name, "$" plus the key.
            string targetName = "$" + bpName;

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item?.m_shared == null) continue;
                if (item.m_shared.m_name != targetName) continue;
                // Copies only onto items whose SharedData is a different object than the prefab's.
                // Items sharing the prefab's object already see the change. An empty icon array is
                // never copied.
                if (item.m_shared != updatedShared && updatedShared.m_icons != null && updatedShared.m_icons.Length > 0)
                {
                    item.m_shared.m_icons = updatedShared.m_icons;
                    Plugin.Log.LogInfo($"Refreshed icon for inventory item {targetName}");
                }
            }
        }

        /// <summary>Refreshes all ABP_* items in inventory with their real piece icons.</summary>
        public static void RefreshAllInventoryIcons()
        {
            // Only the local player's inventory is touched.
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;

            // Headless/no-UI servers never rewrite inventory icons.
            bool suppressUi = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            // Headless processes never build or assign icons.
            if (suppressUi) return;

            int refreshed = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item?.m_shared == null) continue;
                // A null name counts as empty, so the prefix test below is safe.
                string shName = item.m_shared.m_name ?? "";
                // Only blueprint items, whose shared names start with "$ABP_", are handled.
                if (!shName.StartsWith("$ABP_")) continue;

                string bpName;
                // An item must resolve through both dictionaries, or it is left as it is.
                if (!SharedNameToBlueprint.TryGetValue(shName, out bpName)) continue;

                BlueprintInfo info;
                if (!Blueprints.TryGetValue(bpName, out info)) continue;

                // Fill in resolved icon in-place if prefab was a cache-stub at scan time.
                if (info.PiecePrefab == null && ZNetScene.instance != null)
                {
                    // Looks the piece up by its recorded name. If that fails, PiecePrefab stays
                    // null and a later call tries again.
                    info.PiecePrefab = ZNetScene.instance.GetPrefab(info.OriginalPieceName);
                    if (info.PiecePrefab != null)
                    {
                        var resolved = info.PiecePrefab.GetComponent<Piece>();
                        if (resolved != null)
                        {
                            // Records the live cost. CaptureOriginals never replaces a recorded
                            // real cost with an empty one.
                            CaptureOriginals(info, resolved);
                            // The display name is refreshed, and the clone's icon is rebuilt only
                            // when the piece has an icon and the clone exists.
                            info.DisplayName = Localization.instance?.Localize(resolved.m_name) ?? resolved.m_name;                            if (resolved.m_icon != null && info.BlueprintPrefab != null)
                            {
                                ItemDrop bpDrop = info.BlueprintPrefab.GetComponent<ItemDrop>();
                                if (bpDrop?.m_itemData?.m_shared != null)
                                {
                                    var bordered = CreateBorderedIcon(resolved.m_icon);
                                    bpDrop.m_itemData.m_shared.m_icons = new[] { bordered ?? resolved.m_icon };
                                }
                            }
                        }
                    }
                }

                // Entries without a clone have no icon source.
                if (info.BlueprintPrefab == null) continue;
                ItemDrop bp = info.BlueprintPrefab.GetComponent<ItemDrop>();
                if (bp?.m_itemData?.m_shared == null) continue;

                // The clone prefab's icon array is the source every matching item is pointed at.
                Sprite[] source = bp.m_itemData.m_shared.m_icons;
                bool hasIcon = source != null && source.Length > 0 && source[0] != null;

                // A blueprint prefab without any icon falls back to a drawn
                // parchment sprite so the slot is always drawable.
                if (!hasIcon)
                {
                    // The parchment sprite is drawn once and reused for all blueprints.
                    Sprite fallback = GetOrCreateFallbackIcon();
                    if (fallback != null)
                    {
                        bp.m_itemData.m_shared.m_icons = new[] { fallback };
                        source = bp.m_itemData.m_shared.m_icons;
                        hasIcon = true;
                    }
                }

                // If the fallback could not be drawn either, the item keeps whatever icon it has.
                if (!hasIcon) continue;

                // Replace missing icons and the plain hammer icon with the blueprint's icon.
                Sprite cachedHammer = GetCachedHammerIcon();
                // The clone inherits the hammer's icons, so an item still showing the hammer
                // sprite, or no sprite at all, has not yet received its piece icon.
                bool needsHammerFallback = item.m_shared.m_icons == null ||
                                           item.m_shared.m_icons.Length == 0 ||
                                           item.m_shared.m_icons[0] == null ||
                                           (cachedHammer != null && item.m_shared.m_icons[0] == cachedHammer);
                // Assigns when the item points at a different array or needs the fallback. The
                // count covers every item changed in this pass.
                if (item.m_shared.m_icons != source || needsHammerFallback)
                {
                    item.m_shared.m_icons = source;
                    refreshed++;
                }
            }

            if (refreshed > 0)
                Plugin.Log.LogInfo($"Refreshed icons for {refreshed} blueprint items in inventory.");
        }

        /// <summary>
        /// ObjectDB first, then ZNetScene only if it exists, then the text entries. Each step
        /// handles its own missing instance.
        /// </summary>
        public static void RegisterAll()
        {
            RegisterInObjectDB(ObjectDB.instance);
            if (ZNetScene.instance != null) RegisterInZNetScene(ZNetScene.instance);
            RegisterLocalization();
        }

        public static void RegisterInObjectDB(ObjectDB objectDB)
        {
            // Without ObjectDB or its item list nothing is registered.
            if (objectDB?.m_items == null) return;

            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;

            foreach (var kvp in Blueprints)
            {
                GameObject prefab = kvp.Value.BlueprintPrefab;
                if (prefab == null) continue;
                // Adds each clone to the item list only if no item of that name is present, so
                // repeated calls add no duplicates.
                if (!objectDB.m_items.Exists(x => x != null && x.name == prefab.name))
                    objectDB.m_items.Add(prefab);
            }

            // Tries the first hash field, then the second. The loop stops at the first field that
            // holds a Dictionary<int, GameObject>.
            foreach (var dictName in new[] { "m_itemByHash", "m_itemsByHash" })
            {
                var field = typeof(ObjectDB).GetField(dictName, flags);
                if (field == null) continue;
                var dict = field.GetValue(objectDB) as Dictionary<int, GameObject>;
                if (dict == null) continue;
                foreach (var kvp in Blueprints)
                {
                    if (kvp.Value.BlueprintPrefab != null)
                        dict[kvp.Value.BlueprintPrefab.name.GetStableHashCode()] = kvp.Value.BlueprintPrefab;
                }
                break;
            }
        }

        /// <summary>
        /// Makes the clones findable by name hash in ZNetScene, for example when a dropped
        /// blueprint is spawned.
        /// </summary>
        public static void RegisterInZNetScene(ZNetScene zNetScene)
        {
            if (zNetScene == null) return;
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
            Dictionary<int, GameObject> dict = null;

            // Uses the first of the two fields that exists and holds a Dictionary<int,
            // GameObject>.
            foreach (var dictName in new[] { "m_namedPrefabs", "m_prefabsByHash" })
            {
                var field = typeof(ZNetScene).GetField(dictName, flags);
                if (field == null) continue;
                dict = field.GetValue(zNetScene) as Dictionary<int, GameObject>;
                if (dict != null) break;
            }
            if (dict == null) return;

            foreach (var kvp in Blueprints)
            {
                GameObject prefab = kvp.Value.BlueprintPrefab;
                if (prefab == null) continue;
                int hash = prefab.name.GetStableHashCode();
                // Unlike the ObjectDB step, an existing entry for the hash is kept and not
                // overwritten.
                if (!dict.ContainsKey(hash))
                    dict[hash] = prefab;
            }
        }

        /// <summary>
        /// Writes each blueprint's name and description into the live translation dictionary, found
        /// by reflection.
        /// </summary>
        public static void RegisterLocalization()
        {
            var loc = Localization.instance;
            if (loc == null) return;

            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            Dictionary<string, string> dict = null;

            // Uses the first of the two fields that exists and holds a Dictionary<string, string>.
            foreach (var name in new[] { "m_translations", "m_words" })
            {
                var field = typeof(Localization).GetField(name, flags);
                if (field == null) continue;
                dict = field.GetValue(loc) as Dictionary<string, string>;
                if (dict != null) break;
            }
            if (dict == null) return;

            foreach (var kvp in Blueprints)
            {
                string key = kvp.Key;
                string display = kvp.Value.DisplayName;
                // Overwritten on every call, so a display name refreshed by a scan shows after the
                // next RegisterAll.
                dict[key] = "<color=#b5651d>Blueprint: " + display + "</color>";
                // The description key is the blueprint key plus "_desc", matching the
                // m_description set in CreateBlueprintItem.
                dict[key + "_desc"] = "Use to place a " + display + ".\nNo materials required. One-time use.\nBlueprint is consumed after successful placement.";
            }
        }

        /// <summary>
        /// Gives an inventory blueprint item without a drop prefab its clone as drop prefab. Items
        /// that already have one, and non-blueprint items, are left alone.
        /// </summary>
        public static void FixDropPrefab(ItemDrop.ItemData item)
        {
            if (item == null) return;
            if (item.m_dropPrefab != null) return;

            string sharedName = item.m_shared?.m_name ?? "";
            if (!sharedName.StartsWith("$ABP_")) return;

            // Any lookup that fails leaves the item unchanged.
            if (SharedNameToBlueprint.TryGetValue(sharedName, out var bpName))
            {
                if (Blueprints.TryGetValue(bpName, out var info))
                {
                    if (info.BlueprintPrefab != null)
                        item.m_dropPrefab = info.BlueprintPrefab;
                }
            }
        }

        // Records the piece's original requirements, crafting station and
        // category on the blueprint entry. Never captures while the blueprint
        // is the active one, and never overwrites a recorded real cost with an
        // empty one.
        public static void CaptureOriginals(BlueprintInfo info, Piece piece)
        {
            // Either argument null means nothing to record.
            if (info == null || piece == null) return;
            // The active blueprint's piece is zeroed at this point, so capturing it would record
            // the free cost.
            if (ActiveBlueprint == info) return;
            bool recordHasCost = info.OriginalRequirements != null && info.OriginalRequirements.Length > 0;
            bool hasCost = piece.m_resources != null && piece.m_resources.Length > 0;
            // For example, a record with 5 requirements and a piece showing 0 keeps the 5. An
            // empty record with an empty piece writes empty again.
            if (!hasCost && recordHasCost) return;
            // Station and category are recorded together with the cost so RestoreAndClear and
            // HealFreePrefabs restore a consistent set.
            info.OriginalRequirements = piece.m_resources;
            info.OriginalCraftingStation = piece.m_craftingStation;
            info.OriginalCategory = piece.m_category;
        }

        // Restores the recorded cost on every blueprint piece prefab that was
        // left free while no placement using it is active.
        public static void HealFreePrefabs()
        {
            // Skips the active blueprint, whose zero cost is intended.
            foreach (var kvp in Blueprints)
            {
                var info = kvp.Value;
                if (info == null || info == ActiveBlueprint) continue;
                var piece = info.PiecePrefab != null ? info.PiecePrefab.GetComponent<Piece>() : null;
                if (piece == null) continue;
                // A null or empty requirements array counts as free.
                bool free = piece.m_resources == null || piece.m_resources.Length == 0;
                // Can only heal pieces that have a recorded non-empty cost.
                if (free && info.OriginalRequirements != null && info.OriginalRequirements.Length > 0)
                {
                    piece.m_resources = info.OriginalRequirements;
                    piece.m_craftingStation = info.OriginalCraftingStation;
                    piece.m_category = info.OriginalCategory;
                    Plugin.Log.LogWarning($"[HEAL] Restored real build cost to '{info.OriginalPieceName}' — it had been left free.");
                }
            }
        }

        // Entry for the flow:
        //   The piece prefab's resources are zeroed and the hammer's piece table
        //   is reduced to that single piece, so the player can place it without
        //   materials.
        public static bool StartPlacement(Player player, ItemDrop.ItemData blueprintItem)
        {
            // The item's shared name must resolve through both dictionaries, or the method returns
            // false with nothing changed.
            string sharedName = blueprintItem.m_shared?.m_name ?? "";
            if (!SharedNameToBlueprint.TryGetValue(sharedName, out string bpName)) return false;
            if (!Blueprints.TryGetValue(bpName, out BlueprintInfo info)) return false;

            // A blueprint is already placing; restore it first.
            if (ActiveBlueprint != null)
            {
                Plugin.Log.LogWarning($"StartPlacement called while another blueprint is active — restoring previous first.");
                // Restores the previous piece's cost and the full hammer table before this
                // placement takes its snapshot.
                RestoreAndClear();
            }

            GameObject piecePrefab = info.PiecePrefab;
            // Stubs get their piece prefab resolved here, and it is stored on the entry for later
            // calls.
            if (piecePrefab == null && ZNetScene.instance != null)
            {
                piecePrefab = ZNetScene.instance.GetPrefab(info.OriginalPieceName);
                if (piecePrefab != null) info.PiecePrefab = piecePrefab;
            }

            if (piecePrefab == null)
            {
                Plugin.Log.LogWarning($"Blueprint piece prefab '{info.OriginalPieceName}' not found!");
                return false;
            }

            Piece tmpPieceComp = piecePrefab.GetComponent<Piece>();
            if (tmpPieceComp == null)
            {
                Plugin.Log.LogWarning($"Blueprint piece '{info.OriginalPieceName}' has no Piece component!");
                return false;
            }

            // The player must carry a vanilla hammer, because placement works through the hammer's
            // build mode.
            ItemDrop.ItemData hammer = FindHammerInInventory(player);
            if (hammer == null)
            {
                Plugin.Log.LogWarning("Player has no hammer in inventory! Cannot place blueprint.");
                return false;
            }

            // Reads the table from the hammer prefab. That table is the one the equipped hammer
            // uses.
            GameObject hammerPrefab = ObjectDB.instance?.GetItemPrefab("Hammer");
            if (hammerPrefab == null)
                return false;
            ItemDrop hammerDrop = hammerPrefab.GetComponent<ItemDrop>();
            PieceTable pieceTable = hammerDrop?.m_itemData?.m_shared?.m_buildPieces;
            if (pieceTable == null)
                return false;

            // A copy, so clearing the live table below does not empty the snapshot.
            var currentPieces = new List<GameObject>(pieceTable.m_pieces);
            // Fewer than 10 entries is taken as an already reduced table. A leftover single-piece
            // table, for example, has 1 entry and aborts here.
            if (currentPieces.Count < 10)
            {
                // A hammer piece table this small is already corrupted; saving it
                // as the "original" would make it impossible to restore.
                Plugin.Log.LogError($"StartPlacement aborting: hammer piece table has only {currentPieces.Count} pieces — refusing to corrupt it further.");
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<color=#ff4444>Hammer piece table appears corrupted — cannot start blueprint.</color>", 0, null, false);
                return false;
            }

            // Must run before the zeroing below, so the real cost is recorded, not the empty one,
            // and before ActiveBlueprint is set, which CaptureOriginals skips.
            CaptureOriginals(info, tmpPieceComp);

            // Set only after every check has passed, so a false return never leaves a blueprint
            // active.
            ActiveBlueprint = info;
            ActiveBlueprintItem = blueprintItem;

            // Saved for RestoreAndClear; a previously saved healthy table is kept.
            if (OriginalHammerPieces == null || OriginalHammerPieces.Count < 10)
                OriginalHammerPieces = currentPieces;

            // Zero requirements for one-click placement.
            tmpPieceComp.m_resources = new Piece.Requirement[0];
            // Station and category are cleared too, so no nearby station is needed and the piece
            // sits in Misc.
            tmpPieceComp.m_craftingStation = null;
            tmpPieceComp.m_category = Piece.PieceCategory.Misc;

            // Temporarily grant the piece's recipe; removed again in RestoreAndClear.
            InjectKnownRecipe(player, tmpPieceComp.m_name);

            // The live table now holds only this piece, so cell (0,0) of Misc is the piece to
            // place.
            pieceTable.m_pieces.Clear();
            pieceTable.m_pieces.Add(piecePrefab);
            // Points the menu at the category that holds the injected piece.
            SelectMiscCategory(pieceTable);

            // Rebuild the table's available pieces with the injected piece's names.
            try
            {
                // Name set handed to UpdateAvailable: the piece's name token and its prefab name.
                var avHashes = new HashSet<string>();                if (!string.IsNullOrEmpty(tmpPieceComp.m_name)) avHashes.Add(tmpPieceComp.m_name);
                avHashes.Add(piecePrefab.name);
                MethodInfo updateAvail = typeof(PieceTable).GetMethod("UpdateAvailable",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Picks the argument list by parameter count, four or three. Other signatures are
                // skipped, and errors are only logged.
                if (updateAvail != null)
                {
                    var pms = updateAvail.GetParameters();
                    if (pms.Length == 4)
                        updateAvail.Invoke(pieceTable, new object[] { avHashes, player, false, true });
                    else if (pms.Length == 3)
                        updateAvail.Invoke(pieceTable, new object[] { avHashes, player, false });
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[BP-DIAG] UpdateAvailable failed: {ex.Message}"); }

            // Stamped before EquipItem, so an equip handler running within the next 0.75 s sees
            // InPlacementGrace as true.
            LastPlacementStartTime = Time.time;
            // Equips the hammer, which now builds from the one-piece table.
            player.EquipItem(hammer, true);

            // Select the injected piece now and again one frame later.
            player.SetSelectedPiece(new Vector2Int(0, 0));
            // Repeats the selection one frame later, after the equip has been processed.
            player.StartCoroutine(ForceSelectPieceDelayed(player, piecePrefab));

            // ── diagnostics ──
            try
            {
                // Logging only. Every value is read by reflection, and any failure is caught so it
                // never affects the placement.
                var catMethod = typeof(PieceTable).GetMethod("GetSelectedCategory",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var curCat = catMethod != null ? catMethod.Invoke(pieceTable, null) : "?";
                var pieceMethod = typeof(PieceTable).GetMethod("GetSelectedPiece",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var curPiece = pieceMethod?.Invoke(pieceTable, null) as Piece;
                var availField = typeof(PieceTable).GetField("m_availablePieces",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var availList = availField?.GetValue(pieceTable) as System.Collections.IList;
                // Stays -1 when the first category list of available pieces is missing or empty.
                int availMisc = -1;
                if (availList != null && availList.Count > 0 && availList[0] is System.Collections.ICollection c0)
                    availMisc = c0.Count;
                var itField = typeof(Humanoid).GetField("m_rightItem",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var rightItem = itField?.GetValue(player) as ItemDrop.ItemData;
                Plugin.Log.LogInfo($"[BP-DIAG] StartPlacement OK: table={pieceTable.m_pieces.Count} [0]='{(pieceTable.m_pieces.Count>0?pieceTable.m_pieces[0].name:"-")}', selectedCategory={curCat}, availPieces[Misc]={availMisc}, GetSelectedPiece='{curPiece?.name??"<NULL>"}', rightItem='{rightItem?.m_shared?.m_name??"<none>"}'");
            } catch (Exception ex) { Plugin.Log.LogWarning($"[BP-DIAG] post-setup log failed: {ex.Message}"); }

            // True means the table, cost and recipe are now altered until OnPlacementSuccess or
            // OnPlacementCancelled.
            return true;
        }

        // Runs one frame after the hammer is equipped so the injected piece stays
        // selected in the Misc category.
        private static System.Collections.IEnumerator ForceSelectPieceDelayed(Player player, GameObject piecePrefab)
        {
            // Waits one frame. If the placement already ended, or the player is gone, nothing is
            // changed.
            yield return null;
            if (player == null || !HasActiveBlueprint) yield break;
            try
            {
                GameObject hammerPrefab = ObjectDB.instance?.GetItemPrefab("Hammer");
                PieceTable pieceTable = hammerPrefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                SelectMiscCategory(pieceTable);
                // Selects cell (0,0), the only piece in the reduced table.
                player.SetSelectedPiece(new Vector2Int(0, 0));
                var hud = Hud.instance;
                if (hud != null)
                {
                    var lastCatField = typeof(Hud).GetField("m_lastPieceCategory",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    // -1 matches no real category, so the Hud's next comparison sees a change and
                    // rebuilds the build menu.
                    if (lastCatField != null) lastCatField.SetValue(hud, (Piece.PieceCategory)(-1));
                }
            }
            catch { }
        }

        /// <summary>
        /// Consumes one blueprint, restores everything, strips the hammer again and leaves build
        /// mode. It does nothing without an active placement.
        /// </summary>
        public static void OnPlacementSuccess(Player player)
        {
            if (!HasActiveBlueprint) return;

            // Consume one blueprint from inventory.
            bool consumed = false;
            // A stack of 3 drops to 2. A stack of 1 is removed from the inventory.
            if (ActiveBlueprintItem != null)
            {
                Inventory inv = player.GetInventory();
                // The item must still be in the inventory, or nothing is consumed.
                if (inv != null && inv.ContainsItem(ActiveBlueprintItem))
                {
                    if (ActiveBlueprintItem.m_stack > 1)
                    {
                        ActiveBlueprintItem.m_stack--;
                        consumed = true;
                    }
                    else
                    {
                        consumed = inv.RemoveItem(ActiveBlueprintItem);
                    }
                }
            }
            if (!consumed)
                Plugin.Log.LogWarning("[BP] Placement succeeded but the blueprint item was NOT consumable (missing from inventory) — possible exploit attempt.");
            // Starts the hammer lock window even when nothing was consumed.
            LastBlueprintUseTime = Time.time;

            // Runs before stripping, because RemoveBlueprintedPiecesFromHammer returns early while
            // a blueprint is active.
            RestoreAndClear();

            // Strip blueprinted pieces again and leave place mode.
            try
            {
                // The restored snapshot can contain blueprinted pieces again, so they are removed
                // here.
                RemoveBlueprintedPiecesFromHammer();
                var lastSelectedField = typeof(Player).GetField("m_lastSelectedPiece",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                // (-1,-1) clears the player's remembered piece selection.
                lastSelectedField?.SetValue(player, new Vector2Int(-1, -1));
                var setPlaceModeM = typeof(Player).GetMethod("SetPlaceMode",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                // A null place-mode table takes the player out of build mode. Reflection errors
                // are swallowed.
                setPlaceModeM?.Invoke(player, new object[] { null });
            }
            catch { }
            // The hands are hidden one frame later.
            player.StartCoroutine(UnequipHammerDelayed(player));
        }

        public static void OnPlacementCancelled()
        {
            // Repeated cancels after the end of a placement do nothing.
            if (!HasActiveBlueprint) return;
            // Logs the time since start and one line of the current stack trace to show which path
            // cancelled.
            Plugin.Log.LogInfo($"[BP-DIAG] OnPlacementCancelled (since start {Time.time - LastPlacementStartTime:F2}s)\n{new System.Diagnostics.StackTrace().ToString().Split('\n')[2]}");
            RestoreAndClear();
        }

        /// <summary>
        /// Undoes StartPlacement in order: recipe, piece cost, hammer table, state, Hud. It is
        /// shared by success, cancel and a restart.
        /// </summary>
        private static void RestoreAndClear()
        {
            // Undo the recipe grant first.
            RemoveInjectedKnownRecipe();

            // Puts the recorded cost back on the piece prefab that was zeroed.
            if (ActiveBlueprint != null)
            {
                Piece piece = ActiveBlueprint.PiecePrefab?.GetComponent<Piece>();
                if (piece != null)
                {
                    // Without a recorded non-empty cost, the current requirements stay as they
                    // are.
                    if (ActiveBlueprint.OriginalRequirements != null && ActiveBlueprint.OriginalRequirements.Length > 0)
                        piece.m_resources = ActiveBlueprint.OriginalRequirements;
                    else
                        Plugin.Log.LogWarning($"RestoreAndClear: no pristine cost stored for '{ActiveBlueprint.OriginalPieceName}' — leaving requirements untouched.");
                    // Station and category are restored even when the cost was not.
                    piece.m_craftingStation = ActiveBlueprint.OriginalCraftingStation;
                    piece.m_category = ActiveBlueprint.OriginalCategory;
                }
            }

            // Always restore the full hammer piece table (removes the temporary injected piece).
            if (OriginalHammerPieces != null)
            {
                GameObject hammerPrefab = ObjectDB.instance?.GetItemPrefab("Hammer");
                if (hammerPrefab != null)
                {
                    ItemDrop hammerDrop = hammerPrefab.GetComponent<ItemDrop>();
                    PieceTable pieceTable = hammerDrop?.m_itemData?.m_shared?.m_buildPieces;
                    if (pieceTable != null)
                    {
                        pieceTable.m_pieces.Clear();
                        // Rebuilds the live table from the snapshot taken at StartPlacement.
                        pieceTable.m_pieces.AddRange(OriginalHammerPieces);
                    }
                }
            }

            // After this, HasActiveBlueprint is false, and scans and hammer stripping may run
            // again.
            ClearState();

            // Reset the Hud's cached piece category so the build menu is redrawn.
            try
            {
                var hud = Hud.instance;
                if (hud != null)
                {
                    var lastCatField = typeof(Hud).GetField("m_lastPieceCategory",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    // Same -1 trick as in ForceSelectPieceDelayed, so the menu redraws with the
                    // full table.
                    if (lastCatField != null) lastCatField.SetValue(hud, (Piece.PieceCategory)(-1));
                }
            }
            catch { }
        }

        /// <summary>
        /// Drops all three pieces of placement state together.
        /// </summary>
        private static void ClearState()
        {
            ActiveBlueprint = null;
            ActiveBlueprintItem = null;
            OriginalHammerPieces = null;
        }

        // Finds the vanilla hammer in the player's inventory.
        private static ItemDrop.ItemData FindHammerInInventory(Player player)
        {
            // Without an inventory no hammer is found.
            Inventory inv = player.GetInventory();
            if (inv == null) return null;

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Returns the first match in inventory order, by drop prefab name or by shared
                // name. Blueprint clones carry "ABP_" names and never match.
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == "Hammer")
                    return item;
                if (item.m_shared?.m_name == "$item_hammer")
                    return item;
            }

            return null;
        }

        private static System.Collections.IEnumerator UnequipHammerDelayed(Player player)
        {
            // Waits one frame after placement before hiding the hand items.
            yield return null;
            if (player != null)
            {
                player.HideHandItems(false, true);
            }
        }

        /// <summary>
        /// Returns the hammer prefab's first icon, which blueprint clones inherit until their piece
        /// icon is set.
        /// </summary>
        public static Sprite GetCachedHammerIcon()
        {
            // Cached after the first success. If the lookup fails, null is returned and the next
            // call tries again.
            if (_cachedHammerIcon != null) return _cachedHammerIcon;
            try
            {
                var go = ObjectDB.instance?.GetItemPrefab("Hammer");
                ItemDrop hDrop = go?.GetComponent<ItemDrop>();
                Sprite[] icons = hDrop?.m_itemData?.m_shared?.m_icons;
                if (icons != null && icons.Length > 0)
                    _cachedHammerIcon = icons[0];
            }
            catch { }
            return _cachedHammerIcon;
        }

        // Drawn parchment sprite used when a blueprint prefab ships with no
        // piece icon. Cached; lives as long as the game.
        public static Sprite GetOrCreateFallbackIcon()
        {
            // Drawn only once, and the same sprite is returned afterwards. On failure it returns
            // null and a later call tries again.
            if (_fallbackParchmentIcon != null) return _fallbackParchmentIcon;
            try
            {
                // 64x64 texture, not mipmapped.
                int size = 64;
                var tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
                tex.filterMode = FilterMode.Bilinear;
                // HideAndDontSave keeps the texture out of scene unloads and saving.
                tex.hideFlags = HideFlags.HideAndDontSave;

                // Parchment palette: cream fill with darker speckle and an amber 3px border.
                Color fill   = new Color(0.78f, 0.66f, 0.45f, 1f);
                Color speck  = new Color(0.62f, 0.50f, 0.32f, 1f);
                Color border = new Color(0.55f, 0.35f, 0.15f, 1f);
                // Pixels with px or py below 3, or at 61 and above, form the border.
                int border_px = 3;                for (int px = 0; px < size; px++)
                {
                    for (int py = 0; py < size; py++)
                    {
                        if (px < border_px || px >= size - border_px || py < border_px || py >= size - border_px)
                        {
                            tex.SetPixel(px, py, border);
                            continue;
                        }
                        // Sparse speckle: deterministic so every restart paints the same icon.
                        bool mark = ((px + py) % 9 == 0) || ((px * 3 + py * 5) % 17 == 0);
                        tex.SetPixel(px, py, mark ? speck : fill);
                    }
                }
                // Centered ink marking.
                Color ink = new Color(0.30f, 0.20f, 0.10f, 1f);
                int cx = size / 2, cy = size / 2;
                // From the centre (32,32): a 21-pixel horizontal stroke over x 22 to 42, then a
                // 17-pixel vertical stroke over y 24 to 40.
                for (int k = -10; k <= 10; k++) tex.SetPixel(cx + k, cy, ink);
                for (int k = -8; k <= 8; k++) tex.SetPixel(cx, cy + k, ink);
                // Two diagonals, from (14,26) to (26,38) and from (50,26) to (38,38).
                for (int k = -6; k <= 6; k++) { tex.SetPixel(cx - 12 + k, cy + k, ink); tex.SetPixel(cx + 12 - k, cy + k, ink); }
                // Uploads all SetPixel writes to the GPU before the sprite is created.
                tex.Apply();

                // The sprite covers the whole texture with a centred pivot.
                _fallbackParchmentIcon = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Fallback icon creation failed: {e.Message}");
            }
            return _fallbackParchmentIcon;
        }

        // Creates a new sprite from the piece prefab icon with a parchment border,
        // so blueprint items are visually distinct without requiring custom art.
        private static Sprite CreateBorderedIcon(Sprite original)
        {
            // Null input, or a sprite without a texture, gives null. Callers then use the raw
            // icon.
            if (original == null || original.texture == null) return null;
            try
            {
                Texture2D srcTex = original.texture;
                // The sprite's rect can be a region inside a larger atlas texture, so its size and
                // offset are read separately.
                int pixW = (int)original.rect.width;
                int pixH = (int)original.rect.height;
                int startX = (int)original.rect.x;
                int startY = (int)original.rect.y;

                // Create CPU-readable copy of the source texture
                RenderTexture rt = RenderTexture.GetTemporary(srcTex.width, srcTex.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(srcTex, rt);
                RenderTexture previousActive = RenderTexture.active;
                RenderTexture.active = rt;
                var readable = new Texture2D(pixW, pixH, TextureFormat.ARGB32, false);
                readable.filterMode = FilterMode.Bilinear;
                readable.hideFlags = HideFlags.HideAndDontSave;
                // Reads only the sprite's region from the active render target into a new texture
                // of exactly that size.
                readable.ReadPixels(new Rect(startX, startY, pixW, pixH), 0, 0);
                readable.Apply();
                // Restores the previous render target and releases the temporary one, in that
                // order.
                RenderTexture.active = previousActive;
                RenderTexture.ReleaseTemporary(rt);

                // Edge border so the piece reads as a blueprint.
                Color borderColor = new Color(0.55f, 0.35f, 0.15f, 1f);
                int borderWidth = 3;
                // For a 64x64 icon, columns and rows 0 to 2 and 61 to 63 are painted over. The
                // inner pixels keep the piece image.
                for (int px = 0; px < pixW; px++)
                {
                    for (int py = 0; py < pixH; py++)
                    {
                        if (px >= borderWidth && px < pixW - borderWidth && py >= borderWidth && py < pixH - borderWidth)
                            continue;
                        readable.SetPixel(px, py, borderColor);
                    }
                }

                readable.Apply();
                // New sprite over the whole copied texture with a centred pivot. The original
                // sprite and texture are not changed.
                return Sprite.Create(readable, new Rect(0f, 0f, pixW, pixH), new Vector2(0.5f, 0.5f));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Failed to create bordered icon: {e.Message}");
                // Any failure gives null, so callers fall back to the raw piece icon.
                return null;
            }
        }
    }
}
