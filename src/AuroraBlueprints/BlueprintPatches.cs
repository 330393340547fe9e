using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace AuroraBlueprints
{
    /// <summary>
    /// Harmony patches that turn blueprinted pieces into single-use items: hammer lists are pruned,
    /// blueprint use starts placement, and free placements are judged and destroyed.
    /// </summary>
    [HarmonyPatch]
    public static class BlueprintPatches
    {
        /// <summary>
        /// Set only once a scan yields at least one blueprint, so CopyOtherDB and OnSpawned keep
        /// retrying until prefabs exist.
        /// </summary>
        private static bool _hasScanned = false;   // ★ tracks if pre‑scan happened
        /// <summary>
        /// Free placement of a blueprinted piece waiting for the PlacementJudged verdict; only one
        /// is held at a time.
        /// </summary>
        private static Piece _rogue;
        private static int _rogueFrame;
        [HarmonyPatch(typeof(Player), "AddKnownPiece")]
        [HarmonyPrefix]
        public static bool AddKnownPiece_BlockModded(Piece piece)
        {
            // Returning true lets vanilla run unchanged; false keeps the piece from being learned.
            if (piece == null) return true;

            // Must run before the lookup below so ProtectedPieceNames is populated on the first
            // call.
            BlueprintManager.EnsureProtectedNames();

            // Defensive: always allow cloned blueprint pieces (even if name resolution weirdness happens)
            if (piece.gameObject != null && BlueprintManager.ProtectedPieceNames.Contains(piece.gameObject.name))
                return true;

            // Categories strictly between Furniture and All are treated as modded and never become
            // known.
            if (piece.m_category > Piece.PieceCategory.Furniture && piece.m_category < Piece.PieceCategory.All)
            {
                return false;
            }

            // Blueprint keys are "ABP_" plus the source piece name, so a blueprinted piece is
            // never learned directly.
            string cleanName = "ABP_" + piece.gameObject.name;
            if (BlueprintManager.Blueprints.ContainsKey(cleanName)) return false;

            return true;
        }
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        public static void Player_OnSpawned_StripKnown(Player __instance)
        {
            // Only the local player's hammer is pruned; remote players spawning must not touch the
            // shared lists.
            if (__instance != Player.m_localPlayer) return;
            try
            {
                BlueprintManager.RemoveModdedCategoriesFromHammer();
                // Failures are swallowed so a pruning error cannot break spawning.
                if (BlueprintManager.Blueprints.Count > 0)
                    BlueprintManager.RemoveBlueprintedPiecesFromHammer();
            }
            catch { }
        }
        /// <summary>
        /// Blocks equipping a hammer for a short cooldown after blueprint use,
        /// unless a blueprint placement is currently active.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        [HarmonyPrefix]
        public static bool EquipItem_BlockHammerRecent(Humanoid __instance, ItemDrop.ItemData item)
        {
            var p = __instance as Player;
            if (p == null || p != Player.m_localPlayer) return true;
            if (item == null) return true;

            // Matched by shared name or drop prefab name, so either identification catches the
            // vanilla hammer.
            bool isHammer =
                (item.m_shared?.m_name == "$item_hammer") ||
                (item.m_dropPrefab != null && item.m_dropPrefab.name == "Hammer");

            if (!isHammer) return true;

            // While blueprint placement is active, equipping the hammer is always allowed.
            if (BlueprintManager.HasActiveBlueprint)
                return true;

            // Example: a blueprint used at Time.time 100.0 blocks hammer equips until 101.5.
            float elapsed = Time.time - BlueprintManager.LastBlueprintUseTime;
            if (elapsed < BlueprintManager.PostBlueprintHammerLockSeconds)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    "<color=#b5651d>Hammer cooling down after blueprint use...</color>", 0, null);
                return false;
            }
            return true;
        }

        // ========================================
        // ★ ObjectDB / ZNetScene / Player.OnSpawned (METHOD‑BASED, with direct capture)
        // ========================================
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        public static void ObjectDB_Awake(ObjectDB __instance)
        {
            if (BlueprintManager.Blueprints.Count > 0)
            {
                BlueprintManager.RegisterInObjectDB(__instance);
                BlueprintManager.RegisterLocalization();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        public static void ObjectDB_CopyOtherDB(ObjectDB __instance)
        {
            // An emptied blueprint table is refilled from cache before scanning, so a DB reset
            // keeps earlier blueprints.
            if (BlueprintManager.Blueprints.Count == 0)
                BlueprintManager.RestoreFromCache();

            // ★ First scan (after blueprint DB reset) — also captures prefabs for all blueprints
            if (!_hasScanned)
            {
                BlueprintManager.ScanAndCreateBlueprints();
                if (BlueprintManager.Blueprints.Count > 0) _hasScanned = true;
            }

            // Registration repeats on every CopyOtherDB because each copy replaces the ObjectDB
            // contents.
            if (BlueprintManager.Blueprints.Count > 0)
            {
                BlueprintManager.RegisterInObjectDB(__instance);
                BlueprintManager.RegisterLocalization();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        public static void ZNetScene_Awake(ZNetScene __instance)
        {
            if (BlueprintManager.Blueprints.Count > 0)
                BlueprintManager.RegisterInZNetScene(__instance);
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        public static void Player_OnSpawned(Player __instance)
        {
            // Second chance to capture prefabs if CopyOtherDB ran too early
            if (!_hasScanned)
            {
                BlueprintManager.ScanAndCreateBlueprints();
                if (BlueprintManager.Blueprints.Count > 0) _hasScanned = true;
            }

            // Items loaded before blueprints existed get their drop prefab repaired once
            // blueprints are known.
            var inv = __instance.GetInventory();
            if (inv != null)
                foreach (var item in inv.GetAllItems())
                    BlueprintManager.FixDropPrefab(item);
            BlueprintManager.RefreshAllInventoryIcons();
        }

        // ========================================
        // INVENTORY — fix drop prefab on load / pickup
        // ========================================
        [HarmonyPatch(typeof(Inventory), "Load")]
        [HarmonyPostfix]
        public static void Inventory_Load(Inventory __instance)
        {
            foreach (var item in __instance.GetAllItems())
                BlueprintManager.FixDropPrefab(item);
        }

        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        [HarmonyPrefix]
        public static void DropItem_Fix(ItemDrop.ItemData item)
        {
            BlueprintManager.FixDropPrefab(item);
        }

        [HarmonyPatch(typeof(Player), "AutoPickup")]
        [HarmonyPrefix]
        public static void AutoPickup_Fix(Player __instance)
        {
            if (__instance == null) return;
            try
            {
                // Items in pickup range are repaired before vanilla AutoPickup runs, so pickup
                // sees the corrected drop prefab.
                var hits = Physics.OverlapSphere(__instance.transform.position, __instance.m_autoPickupRange, LayerMask.GetMask("item"));
                foreach (var h in hits)
                {
                    if (h == null) continue;
                    var dv = h.GetComponentInParent<ItemDrop>();
                    if (dv?.m_itemData != null) BlueprintManager.FixDropPrefab(dv.m_itemData);
                }
            }
            catch { }
        }

        // ========================================
        // ★ USE BLUEPRINT ITEM
        // ========================================
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        [HarmonyPrefix]
        public static bool UseItem_Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance != Player.m_localPlayer) return true;
            if (item?.m_shared == null) return true;

            string sharedName = item.m_shared.m_name ?? "";
            // Only items whose shared name carries the "$ABP_" prefix are handled; every other
            // item falls through to vanilla.
            if (!sharedName.StartsWith("$ABP_")) return true;

            Plugin.Log.LogInfo($"[BP-DIAG] UseItem on blueprint '{sharedName}' — calling StartPlacement");

            bool started = BlueprintManager.StartPlacement(__instance as Player, item);
            Plugin.Log.LogInfo($"[BP-DIAG] StartPlacement returned {started}");
            if (!started)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    "<color=#ff4444>Cannot use blueprint — need a Hammer in inventory!</color>", 0, null);
            }

            // Always swallow our blueprint use. If we cannot start placement, we explicitly do not consume.
            return false;  // ★ prevents vanilla from removing the item; we manage lifecycle
        }

        // ★ When the player opens the hammer's pick piece list, re‑hide blueprints
        [HarmonyPatch(typeof(Hud), "TogglePieceSelection")]
        [HarmonyPostfix]
        public static void Hud_TogglePieceSelection()
        {
            // Rescanned on each toggle so blueprints added late by other mods are picked up before
            // the list is pruned.
            BlueprintManager.ScanAndCreateBlueprints();
            BlueprintManager.RemoveModdedCategoriesFromHammer();
            if (BlueprintManager.Blueprints.Count > 0)
            {
                BlueprintManager.RemoveBlueprintedPiecesFromHammer();
                BlueprintManager.HealFreePrefabs();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        [HarmonyPostfix]
        public static void InventoryGui_Show_Postfix()
        {
            BlueprintManager.ScanAndCreateBlueprints();   // ★ delayed load for Blueprint Fuel's deferred adds
            BlueprintManager.RefreshAllInventoryIcons();
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
        [HarmonyPostfix]
        public static void InventoryGui_UpdateCraftingPanel_Postfix()
        {
            BlueprintManager.RefreshAllInventoryIcons();
        }

        [HarmonyPatch(typeof(Hud), "UpdatePieceList")]
        [HarmonyPostfix]
        public static void Hud_UpdatePieceList_Postfix(Hud __instance)
        {
            BlueprintManager.RemoveModdedCategoriesFromHammer();
            if (BlueprintManager.Blueprints.Count > 0)
                BlueprintManager.RemoveBlueprintedPiecesFromHammer();

            // Hide any stray modded category tab left by a prior interaction (e.g. blueprint fuel prefixes)
            HideModdedCategoryTabs(__instance);
        }

        private static void HideModdedCategoryTabs(Hud hud)
        {
            if (hud == null) return;
            try
            {
                // Looked up by reflection with both visibilities; if the field is missing or of
                // another type, nothing is hidden.
                var tabField = typeof(Hud).GetField("m_pieceCategoryTabs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (tabField == null) return;
                var tabsObj = tabField.GetValue(hud);
                if (tabsObj == null) return;

                // Tabs from index 5 on are modded
                if (tabsObj is GameObject[] go)
                {
                    // The first five tabs (indices 0 to 4) stay visible; everything from index 5
                    // on is hidden.
                    for (int i = 5; i < go.Length; i++)
                        if (go[i] != null) go[i].SetActive(false);
                }
                else if (tabsObj is System.Collections.IList tabs)
                {
                    for (int i = 5; i < tabs.Count; i++)
                    {
                        var t = tabs[i];
                        if (t is GameObject gTab) gTab.SetActive(false);
                        else if (t is UnityEngine.Component comp) comp.gameObject.SetActive(false);
                    }
                }

                // Also disable the transform children of the root if they are modded tabs
                var rootField = typeof(Hud).GetField("m_pieceCategoryRoot", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (rootField != null)
                {
                    var rootObj = rootField.GetValue(hud);
                    Transform rootTransform = null;
                    if (rootObj is GameObject rg) rootTransform = rg.transform;
                    else if (rootObj is Transform rt) rootTransform = rt;
                    if (rootTransform != null)
                        for (int i = 5; i < rootTransform.childCount; i++)
                        {
                            var ch = rootTransform.GetChild(i);
                            if (ch != null && ch.gameObject.activeSelf) ch.gameObject.SetActive(false);
                        }
                }
            }
            catch { }
        }

        // ★ Surgical fix: SetCreator() threw NRE earlier, but it was non‑critical (destructibility check).
        //   Swallow the error ONLY when a blueprint is active – regular builds remain untouched.
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        [HarmonyFinalizer]
        public static System.Exception SetCreator_Finalizer(System.Exception __exception)
        {
            // Only a NullReferenceException during an active blueprint is dropped; all other
            // exceptions and all non-blueprint builds are rethrown.
            if (__exception is System.NullReferenceException && BlueprintManager.HasActiveBlueprint)
                return null;          // swallow — non‑critical
            return __exception;
        }

        // ★ BLOCK: blueprint pieces cannot be placed for free anymore.
        //    Anti-exploit: if the piece name doesn't carry the ABP_ prefix it's a vanilla piece, never blocked here.
        //    This closes the "strip m_resources on a pristine client blueprint, build free, strip back" haxor route.
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPrefix]
        public static bool PlacePiece_BlockFreeBlueprint(Player __instance, Piece piece)
        {
            try
            {
                // Any exception in this check lets vanilla placement proceed (catch returns true).
                if (__instance != Player.m_localPlayer || piece == null) return true;

                // Mid-placement: only allow if the blueprint item is still owned (not being consumed again)
                if (BlueprintManager.HasActiveBlueprint)
                {
                    var inv = __instance.GetInventory();
                    var it = BlueprintManager.ActiveBlueprintItem;
                    // Ownership is rechecked at placement time because the item may have been
                    // dropped or moved since placement began.
                    bool owned = it != null && inv != null && inv.ContainsItem(it);
                    if (!owned)
                    {
                        Plugin.Log.LogWarning("[BP] PlacePiece blocked: blueprint item left the inventory mid-placement.");
                        BlueprintManager.OnPlacementCancelled();
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                            "<color=#b5651d>The blueprint is gone — placement cancelled.</color>", 0, null);
                        return false;
                    }
                    return true;
                }

                // Not mid-placement: hard-block anything that looks like a blueprint piece (ABP_ prefix after clone strip).
                string pieceName = StripCloneSuffix(piece.gameObject.name);
                // Unity instance names end in "(Clone)", so the suffix is removed before building
                // the "ABP_" key.
                if (!BlueprintManager.Blueprints.TryGetValue("ABP_" + pieceName, out var bp) || bp == null) return true;
                var bpPiece = bp.PiecePrefab?.GetComponent<Piece>();
                if (bpPiece == null) return true;

                // If someone stripped resources client-side, we still block: refuse + restore resources for protection.
                bool resourcesStripped = bpPiece.m_resources == null || bpPiece.m_resources.Length == 0;
                // Pieces that still carry costs are charged normally by vanilla, so only zero-cost
                // blueprinted pieces are refused.
                if (!resourcesStripped) return true;   // already charged properly; allow (fallback, e.g. spawn tool used by a rogue)

                // Original costs are written back so later placements are charged again.
                if (bp.OriginalRequirements != null && bp.OriginalRequirements.Length > 0)
                    bpPiece.m_resources = bp.OriginalRequirements;

                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    "<color=#b5651d>You need the blueprint item to build that.</color>", 0, null);
                return false;
            }
            catch { return true; }
        }

        // ★ v2.8.8: PlacePiece postfix hook to consume blueprint item after successful placement
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPostfix]
        public static void PlacePiece_Postfix(Player __instance, Piece piece)
        {
            if (__instance != Player.m_localPlayer) return;
            if (!BlueprintManager.HasActiveBlueprint)
            {
                // ★ Free placement of a blueprinted piece (no active blueprint): remember it and let the
                //    payment check decide whether it stays.
                try
                {
                    // Placements made with AdminBuild.Active are never recorded as rogue.
                    if (RenriVan.Episode3.World.AdminBuild.Active) return;
                    string placedName = piece != null ? StripCloneSuffix(piece.gameObject.name) : null;
                    if (placedName != null && BlueprintManager.Blueprints.ContainsKey("ABP_" + placedName))
                    {
                        var placedPiece = RenriVan.Episode3.Territory.Influence_TrackPlacedPiece.LastPlaced;
                        // The tracked instance must carry the same name, so a stale LastPlaced
                        // from an earlier build is not punished.
                        if (placedPiece != null && StripCloneSuffix(placedPiece.gameObject.name) == placedName)
                        {
                            _rogue = placedPiece;   // judged via PlacementJudged
                            // Recorded, but the handler below never reads this frame count.
                            _rogueFrame = UnityEngine.Time.frameCount;
                        }
                    }
                }
                catch { }
                return;
            }

            // PlacePiece may pass the prefab or an instance, so identity, cleaned object name and
            // m_name are all tried.
            var bpPiece = BlueprintManager.ActiveBlueprint?.PiecePrefab?.GetComponent<Piece>();
            string expectedName = BlueprintManager.ActiveBlueprint?.OriginalPieceName ?? BlueprintManager.ActiveBlueprint?.PiecePrefab?.name;

            // ★ v2.8.9 FIX: strip Unity "(Clone)" suffix so names compare cleanly
            string cleanPlacedName = piece != null ? StripCloneSuffix(piece.gameObject.name) : null;

            // ★ v2.8.9: Match by exact reference OR clean name OR m_name fallback.
            bool isMatch = piece != null && bpPiece != null &&
                           (piece == bpPiece ||
                            (!string.IsNullOrEmpty(expectedName) && cleanPlacedName == expectedName) ||
                            (!string.IsNullOrEmpty(piece.m_name) && piece.m_name == bpPiece.m_name));

            // Any other piece placed during an active blueprint ends the placement without
            // consuming the item.
            if (!isMatch)
            {
                // ★ CANCEL placement (wrong piece was placed)
                BlueprintManager.OnPlacementCancelled();
                return;
            }

            // ★ SUCCESS — consume blueprint item + finalize
            BlueprintManager.OnPlacementSuccess(__instance);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "<color=#b5651d>Blueprint used!</color>", 0, null);
        }

        private static string StripCloneSuffix(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // Example: "wood_wall (Clone) " becomes "wood_wall"; text after "(Clone)" is dropped
            // as well.
            int idx = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
            if (idx >= 0) name = name.Substring(0, idx);
            return name.Trim();
        }

        // Cancel placement when switching away from hammer mid-placement
        [HarmonyPatch(typeof(Player), "SetPlaceMode")]
        [HarmonyPostfix]
        public static void SetPlaceMode_Postfix(Player __instance, PieceTable buildPieces)
        {
            // Only care about exiting place mode (buildPieces == null)
            if (buildPieces != null) return;

            // If a blueprint is active and placement just ended without us consuming it — cancel
            if (!BlueprintManager.HasActiveBlueprint) return;

            // If placement grace is active, player just closed hammer UI (UpdatePlacement is frozen),
            // or SetPlaceMode(null) fired immediately after StartPlacement (big-object path).
            if (BlueprintManager.InPlacementGrace) return;

            // Leaving place mode outside the grace window means the player abandoned the
            // blueprint.
            BlueprintManager.OnPlacementCancelled();
        }

        // ★ LAST-RESORT WATCHDOG: if blueprint is still "active" but player gave up on placement
        //   (blueprint item gone, hammer no longer held, or the blueprint piece is gone from the piece table), cancel cleanly.
        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        public static void Player_Update_Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            if (!BlueprintManager.HasActiveBlueprint) return;
            // Skipped during grace so the checks below do not cancel a placement that has just
            // started.
            if (BlueprintManager.InPlacementGrace) return;

            var inv = __instance.GetInventory();
            var item = BlueprintManager.ActiveBlueprintItem;
            if (item == null || inv == null || !inv.ContainsItem(item))
            {
                Plugin.Log.LogInfo("[BP-DIAG] watchdog cancel: blueprint item no longer in inventory");
                BlueprintManager.OnPlacementCancelled();
                return;
            }

            // m_rightItem is not public, so it is read through a field reference.
            var heldRight = HarmonyLib.AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem")(__instance);
            bool holdingHammer = heldRight != null && (heldRight.m_shared?.m_name == "$item_hammer" ||
                                                     (heldRight.m_dropPrefab != null && heldRight.m_dropPrefab.name == "Hammer"));
            if (!holdingHammer)
            {
                Plugin.Log.LogInfo($"[BP-DIAG] watchdog cancel: not holding hammer (rightItem='{heldRight?.m_shared?.m_name ?? "<null>"}')");
                BlueprintManager.OnPlacementCancelled(); return;
            }
            var buildPieces = heldRight.m_shared?.m_buildPieces;
            // With no piece table on the held item, the presence check is skipped and placement
            // stays active.
            if (buildPieces != null)
            {
                var expected = BlueprintManager.ActiveBlueprint?.PiecePrefab;
                bool present = expected != null && buildPieces.m_pieces.Contains(expected);
                if (!present)
                {
                    Plugin.Log.LogInfo($"[BP-DIAG] watchdog cancel: blueprint piece no longer in table (count={buildPieces.m_pieces.Count}, expected='{expected?.name ?? "<null>"}')");
                    BlueprintManager.OnPlacementCancelled(); return;
                }
            }
        }

        /// <summary>
        /// The handler is added once when the type initializes and stays attached for the process
        /// lifetime.
        /// </summary>
        static BlueprintPatches() {
            _hasScanned = false;
            _rogueFrame = -1;
            // Judge free blueprint placements once payment has been checked
            RenriVan.Episode3.World.BuildPaymentGuard.PlacementJudged += (paid) =>
            {
                if (_rogue == null) return;
                // Cleared before destroying, so a second verdict for the same placement does
                // nothing.
                var p = _rogue; _rogue = null; _rogueFrame = -1;
                if (!paid) DestroyRoguePlacement(p);
            };
        }

        private static void DestroyRoguePlacement(Piece placed)
        {
            if (placed == null) return;
            Plugin.Log.LogWarning($"[BP] Destroyed rogue FREE placement of '{StripCloneSuffix(placed.gameObject.name)}' — no active blueprint, nothing consumed (exploit attempt).");
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                "<color=#ff6666>That piece demands its blueprint.</color>", 0, null);
            try
            {
                // Ownership route — destroy properly through the network view
                var znv = placed.GetComponent<ZNetView>();
                // Ownership is claimed first so the networked destroy reaches all peers; without a
                // valid view, only the local object is destroyed.
                if (znv != null && znv.IsValid()) { znv.ClaimOwnership(); znv.Destroy(); }
                else UnityEngine.Object.Destroy(placed.gameObject);
            }
            catch { UnityEngine.Object.Destroy(placed.gameObject); }
        }

        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        [HarmonyPrefix]
        public static bool CheckCanRemovePiece_Prefix()
        {
            return true;
        }
        [HarmonyPatch(typeof(Player), "HaveRequirements", new System.Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPrefix]
        public static bool HaveRequirements_Prefix(Piece piece, ref bool __result)
        {
            // The active blueprint's own piece counts as affordable; every other piece uses
            // vanilla requirements.
            if (!BlueprintManager.HasActiveBlueprint) return true;
            var expectedPiece = BlueprintManager.ActiveBlueprint?.PiecePrefab?.GetComponent<Piece>();
            if (expectedPiece == null || piece != expectedPiece) return true;
            __result = true;
            return false;
        }
    }
}
