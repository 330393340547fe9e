/*
 * Lets a player spend one Ward Essence item to protect a single interactable build piece, and
 * supplies that item, its recipe, a numbered text menu and hover text for protected pieces.
 * RegisterWardEssenceItem clones an existing item into a new prefab and publishes it through
 * WardInfusionPlugin.WardEssencePrefab. RegisterWardEssenceRecipe needs that prefab, so the item
 * must be registered before the recipe. ApplyWardToPiece resolves the aimed-at object to its
 * functional component, checks CanBeWarded, consumes one essence and attaches a WardedPiece.
 * ShowWardUI stores the piece it displays in shared static state, and HandleWardUIInput acts on
 * that piece once and then clears it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using Jotunn.Managers;

namespace WardInfusion
{
    public static class WardInfusionManager
    {
        /// <summary>
        /// Registration state is kept per ObjectDB instance. The flag alone does not stop a call,
        /// because s_itemObjectDB must also match, so a call with a different ObjectDB instance
        /// runs registration again.
        /// </summary>
        private static bool s_itemRegistered = false;
        /// <summary>
        /// Works the same way for the recipe, together with s_recipeObjectDB.
        /// </summary>
        private static bool s_recipeRegistered = false;
        private static ObjectDB s_itemObjectDB;
        private static ObjectDB s_recipeObjectDB;
        /// <summary>
        /// This is the piece whose menu ShowWardUI last displayed. HandleWardUIInput reads it and
        /// resets it to null, so each display accepts exactly one key choice.
        /// </summary>
        private static WardedPiece s_currentWardedPiece;
        /// <summary>
        /// CanBeWarded matches these prefab names exactly or against the lowercased prefab name.
        /// Pieces not listed here can still qualify through their components.
        /// </summary>
        public static readonly HashSet<string> WardablePieces = new HashSet<string>
        {
            // Wood containers
            "piece_chest_wood",
            // Stone containers  
            "piece_chest",
            // Metal containers
            "piece_chest_private",
            "piece_chest_blackmetal",
            // Portals
            "portal_wood",
            "portal",
            // Smelters and furnaces
            "smelter",
            "blastfurnace",
            "charcoal_kiln",
            "piece_bathtub",
            // Workbenches
            "piece_workbench",
            "piece_workbench_ext1",
            "piece_workbench_ext2",
            "piece_workbench_ext3",
            "piece_workbench_ext4",
            // Forges
            "forge",
            "forge_ext1",
            "forge_ext2",
            "forge_ext3",
            "forge_ext4",
            "forge_ext5",
            "forge_ext6",
            // Stonecutters and workstations
            "piece_stonecutter",
            "piece_artisanstation",
            "piece_cauldron",
            "fermenter",
            "piece_spinningwheel",
            "windmill",
            "eitrrefinery",
            "piece_magetable",
            // Cooking stations
            "piece_cookingstation",
            "piece_cookingstation_iron",
            "piece_oven",
            // Beehive
            "piece_beehive",
            // Brazier/Torch
            "piece_groundtorch_wood",
            "piece_brazierceiling01",
            // Black forge
            "blackforge",
            "blackforge_ext1",
            "blackforge_ext2"
        };

        public static bool CanBeWarded(GameObject piece)
        {
            if (piece == null) return false;

            // Check by prefab name
            string prefabName = Utils.GetPrefabName(piece);
            // Both the name as returned and its lowercase form are looked up, so a prefab named
            // "Piece_Chest" matches the "piece_chest" entry.
            string prefabNameLower = prefabName.ToLower();
            bool canBeWarded = WardablePieces.Contains(prefabName) || WardablePieces.Contains(prefabNameLower);

            // Also check for any Container, TeleportWorld, or crafting station components
            if (!canBeWarded)
            {
                // This is the fallback for names not in the set. An object carrying any of these
                // seven components on itself is wardable, so a chest prefab with an unlisted name
                // but a Container still qualifies. GetComponent on the GameObject does not search
                // children.
                if (piece.GetComponent<Container>() != null ||
                    piece.GetComponent<TeleportWorld>() != null ||
                    piece.GetComponent<CraftingStation>() != null ||
                    piece.GetComponent<Fermenter>() != null ||
                    piece.GetComponent<Beehive>() != null ||
                    piece.GetComponent<CookingStation>() != null ||
                    piece.GetComponent<Smelter>() != null)
                {
                    canBeWarded = true;
                }
            }

            return canBeWarded;
        }

        /// <summary>
        /// Register the Ward Essence item with the game
        /// </summary>
        public static void RegisterWardEssenceItem(ObjectDB objectDB)
        {
            // Skips when this same ObjectDB was already handled or when none is given. A different
            // ObjectDB instance passes this check and is registered anew.
            if ((s_itemRegistered && s_itemObjectDB == objectDB) || objectDB == null) return;

            // Check if ObjectDB is actually loaded/initialized
            if (objectDB.m_items == null || objectDB.m_items.Count == 0)
            {
                // Returning here leaves the registration flags unchanged, so a later call with a
                // populated ObjectDB tries again.
                WardInfusionPlugin.Instance.Logger.LogWarning("ObjectDB items not loaded yet, skipping registration");
                return;
            }

            try
            {
                // Check if already registered
                GameObject existingItem = objectDB.GetItemPrefab("WardEssence");
                // An existing WardEssence prefab is reused rather than cloned again, which keeps a
                // repeat call from adding a second copy to m_items. The flags are set so the next
                // call with this ObjectDB returns at once.
                if (existingItem != null)
                {
                    WardInfusionPlugin.WardEssencePrefab = existingItem;
                    s_itemRegistered = true;
                    s_itemObjectDB = objectDB;
                    WardInfusionPlugin.Instance.Logger.LogInfo("Ward Essence already registered");
                    return;
                }

                // Try to find SurtlingCore as template
                GameObject template = objectDB.GetItemPrefab("SurtlingCore");
                // Without the template no item is created and the flags stay false. Unless an
                // earlier call already set WardEssencePrefab, RegisterWardEssenceRecipe will then
                // find it null and skip as well.
                if (template == null)
                {
                    WardInfusionPlugin.Instance.Logger.LogWarning("Could not find SurtlingCore");
                    return;
                }

                WardInfusionPlugin.Instance.Logger.LogInfo("Creating Ward Essence item...");

                // Deactivate the template so the clone is created inactive
                bool wasActive = template.activeSelf;
                // Unity clones an inactive object as inactive, so the copy's components get no
                // Awake or OnEnable while it is being turned into a prefab. The template's own
                // state is put back right after the Instantiate.
                template.SetActive(false);

                // Create a clone - don't activate it to prevent registration
                GameObject wardEssence = UnityEngine.Object.Instantiate(template);
                wardEssence.name = "WardEssence";

                // Restore the template's active state
                template.SetActive(wasActive);
                // DontDestroyOnLoad keeps the clone, which from here on serves as a prefab, alive
                // across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(wardEssence);

                // Remove ZSyncTransform to prevent position/state sync issues
                ZSyncTransform[] syncTransforms = wardEssence.GetComponentsInChildren<ZSyncTransform>(true);
                // DestroyImmediate removes these components at once, including inactive children
                // found through the true argument, before the clone is configured and stored.
                foreach (var syncTransform in syncTransforms)
                {
                    UnityEngine.Object.DestroyImmediate(syncTransform);
                }
                WardInfusionPlugin.Instance.Logger.LogInfo("Removed ZSyncTransform components");

                // Set the ZNetView prefab name to match
                ZNetView zNetView = wardEssence.GetComponent<ZNetView>();
                if (zNetView != null)
                {
                    // m_prefabName is not public, so it is written through reflection. When the
                    // field cannot be found, this step is skipped and only the GameObject name has
                    // been changed.
                    var prefabNameField = typeof(ZNetView).GetField("m_prefabName",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (prefabNameField != null)
                    {
                        prefabNameField.SetValue(zNetView, "WardEssence");
                        WardInfusionPlugin.Instance.Logger.LogInfo("Set ZNetView.m_prefabName to WardEssence");
                    }
                }

                ItemDrop itemDrop = wardEssence.GetComponent<ItemDrop>();

                if (itemDrop == null)
                {
                    WardInfusionPlugin.Instance.Logger.LogError("ItemDrop component not found!");
                    // A clone without an ItemDrop cannot become an item, so it is destroyed and
                    // nothing is registered.
                    UnityEngine.Object.Destroy(wardEssence);
                    return;
                }

                // Configure item data
                ItemDrop.ItemData itemData = itemDrop.m_itemData;
                itemData.m_shared.m_name = "Ward Essence";
                itemData.m_shared.m_description = "A magical essence that can protect individual build pieces. Hold Alt+E on a chest, portal, workstation, or other interactable piece to ward it.";
                itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                // A stack holds up to 50 at 0.5 weight each, so a full stack weighs 25.
                itemData.m_shared.m_maxStackSize = 50;
                itemData.m_shared.m_weight = 0.5f;
                itemData.m_shared.m_teleportable = true;

                // Copy icon from guard_stone if available
                GameObject guardStone = ZNetScene.instance?.GetPrefab("guard_stone");
                // The icon comes from the guard_stone piece through ZNetScene. If no scene exists
                // yet or the piece has no icon, the item keeps the template's icons.
                if (guardStone != null)
                {
                    var piece = guardStone.GetComponent<Piece>();
                    if (piece != null && piece.m_icon != null)
                    {
                        itemData.m_shared.m_icons = new UnityEngine.Sprite[] { piece.m_icon };
                        WardInfusionPlugin.Instance.Logger.LogInfo("Copied icon from guard_stone");
                    }
                }

                // Pointing m_dropPrefab at the clone itself lets an item in an inventory be traced
                // back to this prefab. ApplyWardToPiece uses this as its second way of recognising
                // the essence by name.
                itemData.m_dropPrefab = wardEssence;

                WardInfusionPlugin.Instance.Logger.LogInfo("Ward Essence item configured");

                // Add to ObjectDB - prefab should still be inactive here
                objectDB.m_items.Add(wardEssence);

                // Also add to ObjectDB's m_itemByHash dictionary if it exists
                int hashCode = wardEssence.name.GetStableHashCode();
                try
                {
                    // The private m_itemByHash dictionary is filled too, keyed by the stable hash
                    // of the name "WardEssence". An entry already present under that key is left
                    // untouched, and a reflection failure only logs a warning.
                    FieldInfo hashField = typeof(ObjectDB).GetField("m_itemByHash",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    if (hashField != null)
                    {
                        var hashDict = hashField.GetValue(objectDB) as Dictionary<int, GameObject>;
                        if (hashDict != null && !hashDict.ContainsKey(hashCode))
                        {
                            hashDict[hashCode] = wardEssence;
                            WardInfusionPlugin.Instance.Logger.LogInfo($"Added to ObjectDB.m_itemByHash with hash {hashCode}");
                        }
                    }
                }
                catch (Exception hashEx)
                {
                    WardInfusionPlugin.Instance.Logger.LogWarning($"Could not update ObjectDB hash: {hashEx.Message}");
                }

                // Also try to register with ZNetScene if it's available (server side)
                if (ZNetScene.instance != null)
                {
                    try
                    {
                        // The same hash is entered in ZNetScene's private m_namedPrefabs only when
                        // a scene exists. When none exists, this step is skipped and is not
                        // retried later, because the flags below are still set.
                        FieldInfo prefabField = typeof(ZNetScene).GetField("m_namedPrefabs",
                            BindingFlags.NonPublic | BindingFlags.Instance);
                        if (prefabField != null)
                        {
                            var prefabDict = prefabField.GetValue(ZNetScene.instance) as Dictionary<int, GameObject>;
                            if (prefabDict != null && !prefabDict.ContainsKey(hashCode))
                            {
                                prefabDict[hashCode] = wardEssence;
                                WardInfusionPlugin.Instance.Logger.LogInfo($"Added to ZNetScene.m_namedPrefabs with hash {hashCode}");
                            }
                        }
                    }
                    catch (Exception znetEx)
                    {
                        WardInfusionPlugin.Instance.Logger.LogWarning($"Could not register with ZNetScene: {znetEx.Message}");
                    }
                }

                // The flags are set only at the end of the full path. An exception caught below
                // leaves them false, so a later call starts over.
                WardInfusionPlugin.WardEssencePrefab = wardEssence;
                s_itemRegistered = true;
                s_itemObjectDB = objectDB;

                WardInfusionPlugin.Instance.Logger.LogInfo("Ward Essence item registered successfully!");
            }
            catch (Exception ex)
            {
                WardInfusionPlugin.Instance.Logger.LogError($"Failed to register Ward Essence: {ex}");
            }
        }

        /// <summary>
        /// Register the Ward Essence recipe
        /// </summary>
        public static void RegisterWardEssenceRecipe(ObjectDB objectDB)
        {
            // This is the same per-ObjectDB guard as for the item, so a different instance gets
            // the recipe again.
            if (s_recipeRegistered && s_recipeObjectDB == objectDB)
            {
                return;
            }

            if (objectDB == null)
            {
                WardInfusionPlugin.Instance.Logger.LogWarning("RegisterWardEssenceRecipe: objectDB is null");
                return;
            }

            // The recipe's output is the item prefab, so RegisterWardEssenceItem must have
            // succeeded before this call.
            if (WardInfusionPlugin.WardEssencePrefab == null)
            {
                WardInfusionPlugin.Instance.Logger.LogWarning("RegisterWardEssenceRecipe: WardEssencePrefab is null - item not registered yet");
                return;
            }

            if (objectDB.m_items == null || objectDB.m_items.Count == 0)
            {
                WardInfusionPlugin.Instance.Logger.LogWarning("RegisterWardEssenceRecipe: objectDB.m_items is empty");
                return;
            }

            if (objectDB.m_recipes == null)
            {
                WardInfusionPlugin.Instance.Logger.LogWarning("RegisterWardEssenceRecipe: objectDB.m_recipes is null");
                return;
            }

            try
            {
                // Check if recipe already exists by looking for a recipe with this item
                var existingRecipe = objectDB.m_recipes.Find(x => x != null && x.name == "Recipe_WardEssence");
                // An existing recipe is recognised by the name Recipe_WardEssence, so a repeat
                // call does not add a second one to m_recipes.
                if (existingRecipe != null)
                {
                    s_recipeRegistered = true;
                    s_recipeObjectDB = objectDB;
                    WardInfusionPlugin.Instance.Logger.LogInfo("Ward Essence recipe already exists");
                    return;
                }

                WardInfusionPlugin.Instance.Logger.LogInfo("Creating Ward Essence recipe...");

                // Create recipe
                List<Piece.Requirement> reqs = new List<Piece.Requirement>();

                // Parse the recipe config (format: "item:amount,item:amount")
                string recipeString = WardInfusionPlugin.WardEssenceRecipe.Value;
                WardInfusionPlugin.Instance.Logger.LogInfo($"Recipe string: {recipeString}");

                // With the default setting "FineWood:5,SurtlingCore:1,GreydwarfEye:5", splitting
                // on commas gives three entries. Each entry is split on ':' into a name and an
                // amount, which yields requirements of 5, 1 and 5. Entries without exactly one
                // colon are skipped without a log. An amount that is not an integer makes
                // int.Parse throw; the outer catch logs it and no recipe is added.
                foreach (string reqStr in recipeString.Split(','))
                {
                    string[] parts = reqStr.Trim().Split(':');
                    if (parts.Length == 2)
                    {
                        string itemName = parts[0].Trim();
                        int amount = int.Parse(parts[1].Trim());

                        GameObject itemPrefab = objectDB.GetItemPrefab(itemName);
                        if (itemPrefab != null)
                        {
                            ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
                            // A prefab found without an ItemDrop is skipped, and no warning is
                            // logged for it.
                            if (itemDrop != null)
                            {
                                reqs.Add(new Piece.Requirement
                                {
                                    m_resItem = itemDrop,
                                    m_amount = amount,
                                    m_recover = true
                                });
                                WardInfusionPlugin.Instance.Logger.LogInfo($"Added ingredient: {itemName} x{amount}");
                            }
                        }
                        else
                        {
                            WardInfusionPlugin.Instance.Logger.LogWarning($"Recipe item not found: {itemName}");
                        }
                    }
                }

                // Don't add if no valid requirements
                if (reqs.Count == 0)
                {
                    // An empty list, for example from an empty or fully mistyped setting, returns
                    // with the flags still false, so each later call parses the setting again.
                    WardInfusionPlugin.Instance.Logger.LogWarning("No valid ingredients found for Ward Essence recipe!");
                    return;
                }

                // Create the recipe
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_WardEssence";
                recipe.m_item = WardInfusionPlugin.WardEssencePrefab.GetComponent<ItemDrop>();
                // The number of essences made per craft comes from the WardEssenceCraftAmount
                // setting, which defaults to 1.
                recipe.m_amount = WardInfusionPlugin.WardEssenceCraftAmount.Value;
                recipe.m_enabled = true;
                recipe.m_minStationLevel = 1;

                // Find workbench as required station
                GameObject workbench = ZNetScene.instance?.GetPrefab("piece_workbench");
                // If ZNetScene or the workbench prefab is unavailable, m_craftingStation stays
                // unset and the recipe is still added.
                if (workbench != null)
                {
                    CraftingStation craftingStation = workbench.GetComponent<CraftingStation>();
                    recipe.m_craftingStation = craftingStation;
                    WardInfusionPlugin.Instance.Logger.LogInfo("Recipe set to require workbench");
                }
                else
                {
                    WardInfusionPlugin.Instance.Logger.LogWarning("Could not find workbench prefab, recipe will be hand-craftable");
                }

                recipe.m_resources = reqs.ToArray();

                // Add to ObjectDB
                objectDB.m_recipes.Add(recipe);
                // The recipe is marked as done for this ObjectDB only after it has been appended.
                s_recipeRegistered = true;
                s_recipeObjectDB = objectDB;
                WardInfusionPlugin.Instance.Logger.LogInfo($"Ward Essence recipe registered successfully! Total recipes: {objectDB.m_recipes.Count}");
            }
            catch (Exception ex)
            {
                WardInfusionPlugin.Instance.Logger.LogError($"Failed to register Ward Essence recipe: {ex}");
            }
        }

        /// <summary>
        /// Apply ward to a buildable piece
        /// </summary>
        public static bool ApplyWardToPiece(Player player, GameObject pieceObj)
        {
            if (player == null || pieceObj == null)
            {
                WardInfusionPlugin.Instance.Logger.LogWarning("ApplyWardToPiece: player or pieceObj is null");
                return false;
            }

            WardInfusionPlugin.Instance.Logger.LogInfo($"ApplyWardToPiece: Trying to ward {pieceObj.name}");

            // Find the actual game object (go up parent chain)
            GameObject targetObj = pieceObj;

            // Check for specific component types first
            var teleportWorld = pieceObj.GetComponentInParent<TeleportWorld>();
            var container = pieceObj.GetComponentInParent<Container>();
            var craftingStation = pieceObj.GetComponentInParent<CraftingStation>();
            var fermenter = pieceObj.GetComponentInParent<Fermenter>();
            var beehive = pieceObj.GetComponentInParent<Beehive>();
            var cookingStation = pieceObj.GetComponentInParent<CookingStation>();
            var smelter = pieceObj.GetComponentInParent<Smelter>();

            // GetComponentInParent searches the hit object and its ancestors. The first match in
            // this order wins, so a portal outranks a container and a container outranks a
            // crafting station when both are on the chain. If none is found, the hit object itself
            // is used.
            if (teleportWorld != null) targetObj = teleportWorld.gameObject;
            else if (container != null) targetObj = container.gameObject;
            else if (craftingStation != null) targetObj = craftingStation.gameObject;
            else if (fermenter != null) targetObj = fermenter.gameObject;
            else if (beehive != null) targetObj = beehive.gameObject;
            else if (cookingStation != null) targetObj = cookingStation.gameObject;
            else if (smelter != null) targetObj = smelter.gameObject;

            WardInfusionPlugin.Instance.Logger.LogInfo($"ApplyWardToPiece: Target object is {targetObj.name}");

            // Better detection: Use the central system
            if (!CanBeWarded(targetObj))
            {
                // CanBeWarded is run on the resolved object, so an object found through one of the
                // components above passes by its component check even if its name is not listed.
                player.Message(MessageHud.MessageType.Center, "Cannot apply ward to this piece.");
                return false;
            }

            // Check if already warded
            WardedPiece wardedPiece = targetObj.GetComponent<WardedPiece>();
            // A WardedPiece that exists but does not report itself as warded is reused below
            // rather than a second component being added.
            if (wardedPiece != null && wardedPiece.IsWarded())
            {
                player.Message(MessageHud.MessageType.Center, "This piece is already warded.");
                return false;
            }

            // Check if player has ward essence
            var inventory = player.GetInventory();
            ItemDrop.ItemData wardItem = null;
            // The first stack whose display name is "Ward Essence", or whose drop prefab is named
            // WardEssence, is used, and one unit is taken from it.
            foreach (var item in inventory.GetAllItems())
            {
                if (item.m_shared.m_name == "Ward Essence" || (item.m_dropPrefab != null && item.m_dropPrefab.name == "WardEssence"))
                {
                    wardItem = item;
                    break;
                }
            }

            if (wardItem == null)
            {
                player.Message(MessageHud.MessageType.Center, "You need Ward Essence to ward this piece.");
                return false;
            }

            // Remove the ward item
            inventory.RemoveItem(wardItem, 1);
            WardInfusionPlugin.Instance.Logger.LogInfo($"ApplyWardToPiece: Removed Ward Essence, applying ward to {targetObj.name}");

            // Add WardedPiece component
            if (wardedPiece == null)
            {
                wardedPiece = targetObj.AddComponent<WardedPiece>();
            }
            long playerID = player.GetPlayerID();
            WardInfusionPlugin.Instance.Logger.LogInfo($"ApplyWardToPiece: Setting owner to {playerID} ({player.GetPlayerName()})");
            wardedPiece.InitializeWard(playerID, true);

            player.Message(MessageHud.MessageType.Center, "Ward applied!");

            // Add visual effect
            if (ZNetScene.instance != null)
            {
                GameObject vfx = ZNetScene.instance.GetPrefab("vfx_Place_stone_wall_2x1");
                if (vfx != null)
                {
                    // The effect spawns at the aimed-at object's position, which can differ from
                    // the resolved target's.
                    UnityEngine.Object.Instantiate(vfx, pieceObj.transform.position, Quaternion.identity);
                }
            }

            return true;
        }

        /// <summary>
        /// Show ward management UI
        /// </summary>
        public static void ShowWardUI(WardedPiece wardedPiece)
        {
            // The piece is stored before the null check, so calling with null clears any pending
            // selection and HandleWardUIInput then does nothing.
            s_currentWardedPiece = wardedPiece;

            if (wardedPiece == null) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            long playerID = player.GetPlayerID();
            bool isOwner = wardedPiece.IsOwner(playerID);
            bool isActive = wardedPiece.IsWardActive();
            string ownerName = wardedPiece.GetOwnerName();
            string activeStatus = isActive ? "Active" : "Inactive";

            // There are three menus. The owner gets toggle and remove. Others get the
            // add-or-remove-yourself option only while the ward is inactive, and a read-only
            // notice while it is active. HandleWardUIInput recomputes ownership and state rather
            // than using what was shown here, so both methods must keep these same rules.
            if (isOwner)
            {
                // Owner options
                string uiText = $"Owner: {ownerName}\nStatus: {activeStatus}\n\n" +
                    $"[1] {(isActive ? "Deactivate Ward" : "Activate Ward")}\n" +
                    $"[2] Remove Ward";

                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, uiText, 0, null, false);
            }
            else
            {
                // Permitted user options
                if (!isActive)
                {
                    bool isPermitted = wardedPiece.GetPermittedPlayers().Contains(playerID);
                    string uiText = $"Owner: {ownerName}\nStatus: {activeStatus}\n\n" +
                        $"[1] {(isPermitted ? "Remove Yourself" : "Add Yourself")}";

                    if (MessageHud.instance != null)
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, uiText, 0, null, false);
                }
                else
                {
                    string uiText = $"Owner: {ownerName}\nStatus: {activeStatus}\n\nWard is active. Ask owner to deactivate.";

                    if (MessageHud.instance != null)
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, uiText, 0, null, false);
                }
            }
        }

        /// <summary>
        /// Handle number key selection for ward UI
        /// </summary>
        public static void HandleWardUIInput(int key)
        {
            // This acts only after ShowWardUI has stored a piece. Keys are interpreted against the
            // ownership and state read now, not those at display time.
            if (s_currentWardedPiece == null) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            long playerID = player.GetPlayerID();
            bool isOwner = s_currentWardedPiece.IsOwner(playerID);
            bool isActive = s_currentWardedPiece.IsWardActive();

            if (isOwner)
            {
                switch (key)
                {
                    // The message uses isActive from before the toggle, so an active ward reports
                    // "Ward deactivated."
                    case 1: // Toggle active/inactive
                        s_currentWardedPiece.SetActive(!isActive);
                        player.Message(MessageHud.MessageType.Center, isActive ? "Ward deactivated." : "Ward activated!");
                        break;
                    case 2: // Remove ward
                        s_currentWardedPiece.RemoveWard();
                        player.Message(MessageHud.MessageType.Center, "Ward removed.");
                        break;
                }
            }
            else if (!isActive && key == 1)
            {
                // Non-owners may change only their own permission, and only while the ward is
                // inactive. Key 1 toggles membership: a player not yet in the list is added, and
                // one already in it is removed.
                bool isPermitted = s_currentWardedPiece.GetPermittedPlayers().Contains(playerID);
                if (isPermitted)
                {
                    s_currentWardedPiece.RemovePermitted(playerID);
                    player.Message(MessageHud.MessageType.Center, "You have been removed from this ward.");
                }
                else
                {
                    s_currentWardedPiece.AddPermitted(playerID);
                    player.Message(MessageHud.MessageType.Center, "You have been added to this ward.");
                }
            }

            // The selection is cleared after every key, valid or not, so a second choice needs a
            // new ShowWardUI.
            s_currentWardedPiece = null;
        }

        /// <summary>
        /// Get custom hover text for warded pieces
        /// </summary>
        public static string GetWardedHoverText(WardedPiece wardedPiece, string originalText)
        {
            // For unwarded pieces, or when there is no local player, the game's text is returned
            // unchanged.
            if (wardedPiece == null || !wardedPiece.IsWarded()) return originalText;

            Player player = Player.m_localPlayer;
            if (player == null) return originalText;

            StringBuilder text = new StringBuilder();
            text.Append(originalText);
            text.Append("\n");

            string ownerName = wardedPiece.GetOwnerName();
            bool isOwner = wardedPiece.IsOwner(player.GetPlayerID());
            bool isPermitted = wardedPiece.IsLocalPlayerPermitted();
            bool isActive = wardedPiece.IsWardActive();

            // The color tags are rich-text markup and are passed through as part of the returned
            // string.
            string activeStatus = isActive ? "<color=green>Active</color>" : "<color=yellow>Inactive</color>";
            text.Append($"<color=#00FFFF>[Warded]</color> {activeStatus}");

            text.Append($"\nOwner: {ownerName}");

            // Ward management is available to the owner, or to anyone while inactive
            if (isOwner || !isActive)
            {
                text.Append("\n<color=yellow>[Alt+E]</color> Manage Ward");
            }

            // Display access status
            if (!isPermitted && isActive)
            {
                // "No Access" appears only while the ward is active and IsLocalPlayerPermitted is
                // false. An inactive ward shows no access line at all.
                text.Append("\n<color=red>No Access</color>");
            }

            return text.ToString();
        }
    }
}
