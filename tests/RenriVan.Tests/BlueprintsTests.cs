using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AuroraBlueprints;
using UnityEngine;
using Xunit;

namespace RenriVan.Tests
{
    public class BlueprintsTests
    {
        /// <summary>
        /// Binding flags for reaching private fields and methods of the game's classes through
        /// reflection.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static Player Me => Player.m_localPlayer;
        private static Inventory Inv => Me.GetInventory();
        /// <summary>
        /// The Hammer's live build-piece list; the mod narrows and restores this same list, and
        /// tests add and remove pieces in it directly.
        /// </summary>
        private static List<GameObject> HammerTable =>
            ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

        // ── Modded pieces, added once to the Hammer the way a piece mod adds them ──
        private static GameObject s_root;
        /// <summary>
        /// Each modded piece added here, by name; kept for the whole run, as s_root is.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_pieces = new Dictionary<string, GameObject>();

        /// <summary>
        /// Builds a piece prefab as a piece mod would: a Piece named "$" + name, a cost of 2 Wood
        /// unless cost is false, a collider unless collider is false, and a WearNTear. The prefab
        /// is then written into ZNetScene's private prefab list and hash table, keyed by the name's
        /// stable hash so lookups by name or hash find it, and appended to the Hammer's table.
        /// </summary>
        private static GameObject AddModdedPiece(string name, Piece.PieceCategory category, bool cost = true, bool collider = true)
        {
            var go = new GameObject(name);
            // Children of the inactive root are inactive too, so these templates never act as live
            // pieces in the scene.
            go.transform.SetParent(s_root.transform, false);
            go.AddComponent<ZNetView>();
            var piece = go.AddComponent<Piece>();
            piece.m_name = "$" + name;
            piece.m_category = category;
            if (cost)
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2 } };
            if (collider) go.AddComponent<Collider>();
            go.AddComponent<WearNTear>();
            ((List<GameObject>)typeof(ZNetScene).GetField("m_prefabs", Any).GetValue(ZNetScene.instance)).Add(go);
            ((Dictionary<int, GameObject>)typeof(ZNetScene).GetField("m_namedPrefabs", Any).GetValue(ZNetScene.instance))[name.GetStableHashCode()] = go;
            HammerTable.Add(go);
            s_pieces[name] = go;
            return go;
        }

        /// <summary>
        /// Each call toggles the inventory with one Tab press; the two steps let the loop handle
        /// the press before returning.
        /// </summary>
        private static void Tab()
        {
            Input.StandInPress(KeyCode.Tab);
            StandInLoop.Step();
            StandInLoop.Step();
        }

        /// <summary>Adds the modded pieces once, then opens the inventory so the scan sees them.</summary>
        private static void EnsureModdedPieces()
        {
            World.Boot();
            // Boot runs on every call, but the pieces are added only once per run; later calls
            // reuse them and the scan's results.
            if (s_root != null) return;
            s_root = new GameObject("_BlueprintTestPieces");
            s_root.SetActive(false);
            // Kept across scene loads, so the prefabs survive one.
            Object.DontDestroyOnLoad(s_root);
            AddModdedPiece("bpt_wall", Piece.PieceCategory.Misc);
            AddModdedPiece("bpt_roof", Piece.PieceCategory.Furniture);
            // Crafting pieces stay on the hammer unless their name matches the forced list, which
            // the boatyard's does; the station below stays.
            AddModdedPiece("bpt_boatyard", Piece.PieceCategory.Crafting);
            AddModdedPiece("bpt_station", Piece.PieceCategory.Crafting);
            // Each of these next pieces breaks one rule of the scan: no cost, no collider, or a
            // name it leaves alone.
            AddModdedPiece("bpt_free", Piece.PieceCategory.Misc, cost: false);
            AddModdedPiece("bpt_ghost", Piece.PieceCategory.Misc, collider: false);
            AddModdedPiece("bpt_rail_bal", Piece.PieceCategory.Misc);
            AddModdedPiece("woodfrozen_beam_bpt", Piece.PieceCategory.Misc);
            AddModdedPiece("bpt_aurora_lamp", Piece.PieceCategory.Misc);
            // A scan that found blueprints blocks the next one for 30 s.
            StandInLoop.Run(31f);
            // Open, then close, the inventory; opening it starts the scan.
            Tab();
            Tab();
        }

        /// <summary>
        /// The first inventory item whose drop prefab has this name, or null.
        /// </summary>
        private static ItemDrop.ItemData Item(string prefab) =>
            Inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        /// <summary>
        /// The total of all blueprint stacks held.
        /// </summary>
        private static int BlueprintsHeld() =>
            Inv.GetAllItems().Where(i => i.m_shared.m_name.StartsWith("$ABP_")).Sum(i => i.m_stack);

        /// <summary>
        /// A copy of the matching items is taken first, since removing changes the inventory;
        /// equipped items are unequipped before removal.
        /// </summary>
        private static void RemoveAll(System.Func<ItemDrop.ItemData, bool> which)
        {
            foreach (var it in Inv.GetAllItems().Where(which).ToList())
            {
                if (it.m_equipped) Me.UnequipItem(it);
                Inv.RemoveItem(it);
            }
        }

        private static void ClearBlueprintsAndTools()
        {
            // Blueprints, the vanilla Hammer and the blueprint hammer all go, so each test starts
            // without tools.
            RemoveAll(i => i.m_shared.m_name.StartsWith("$ABP_") || i.m_shared.m_name == "$item_hammer" || i.m_shared.m_name == BlueprintHammerItem.SharedName);
            // Blueprints lying in the world would be picked up as soon as the player stands near them.
            foreach (var d in Object.FindObjectsOfType<ItemDrop>().Where(d => d.m_itemData.m_shared.m_name.StartsWith("$ABP_")).ToList())
                Object.DestroyImmediate(d.gameObject);
        }

        /// <summary>
        /// Returns the first Hammer held, which is the new one after ClearBlueprintsAndTools.
        /// </summary>
        private static ItemDrop.ItemData GiveHammer()
        {
            Inv.AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            return Item("Hammer");
        }

        private static void Devcommands(bool on)
        {
            if (Terminal.m_cheat != on) StandInWorld.Command("devcommands");
        }

        [Fact]
        public void ScanTurnsModdedPiecesIntoBlueprintItemsAndCachesThem()
        {
            EnsureModdedPieces();
            // The scan made an item prefab named ABP_ plus the piece name: a consumable with
            // shared name $ABP_bpt_wall, stacking to 50, registered in ZNetScene, while the piece
            // itself left the hammer.
            GameObject bp = ObjectDB.instance.GetItemPrefab("ABP_bpt_wall");
            Assert.NotNull(bp);
            var shared = bp.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("$ABP_bpt_wall", shared.m_name);
            Assert.Equal(ItemDrop.ItemData.ItemType.Consumable, shared.m_itemType);
            Assert.Equal(50, shared.m_maxStackSize);
            Assert.NotNull(ZNetScene.instance.GetPrefab("ABP_bpt_wall"));
            Assert.DoesNotContain(s_pieces["bpt_wall"], HammerTable);

            // The scan's results are cached in the config folder, one line per blueprint beginning
            // with item|piece|.
            string cache = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "AuroraBlueprints", "blueprint_cache.txt"));
            Assert.Contains("ABP_bpt_wall|bpt_wall|", cache);
        }

        [Fact]
        public void ScanLeavesFreeCraftingRailColliderlessExcludedAndAuroraPiecesOnTheHammer()
        {
            EnsureModdedPieces();
            // None of these became a blueprint, and each is still on the hammer.
            foreach (var name in new[] { "bpt_station", "bpt_free", "bpt_ghost", "bpt_rail_bal", "woodfrozen_beam_bpt", "bpt_aurora_lamp" })
            {
                Assert.False(BlueprintManager.Blueprints.ContainsKey("ABP_" + name), name);
                Assert.Contains(s_pieces[name], HammerTable);
            }
            // Vanilla pieces stay buildable; a Crafting piece matching ForceBlueprintPrefabs (*boatyard*) becomes a blueprint.
            Assert.Contains(ZNetScene.instance.GetPrefab("piece_bench01"), HammerTable);
            Assert.True(BlueprintManager.Blueprints.ContainsKey("ABP_bpt_boatyard"));
        }

        [Fact]
        public void UsingABlueprintPlacesItsPieceForFreeAndConsumesOne()
        {
            EnsureModdedPieces();
            ClearBlueprintsAndTools();
            try
            {
                // The hammer comes first, since a blueprint is refused without one.
                var hammer = GiveHammer();
                Assert.True(StandInWorld.Pickup("ABP_bpt_wall", 2));
                var bp = Item("ABP_bpt_wall");
                // The full table size and the wood count before use, to compare after the build.
                int fullTable = HammerTable.Count;
                int wood = Inv.CountItems("$item_wood");

                // While a blueprint is active, the hammer offers only its piece and is equipped
                // for it.
                Me.UseItem(Inv, bp, true);
                Assert.True(BlueprintManager.HasActiveBlueprint);
                Assert.Equal(new[] { s_pieces["bpt_wall"] }, HammerTable);
                Assert.True(hammer.m_equipped);

                int mark = World.Mark();
                // The build uses one of the two blueprints and no wood, then gives the hammer its
                // full table back and the piece its one-line cost.
                Assert.True(StandInWorld.Build("bpt_wall"));
                Assert.Contains("Blueprint used!", World.Output(mark));
                Assert.False(BlueprintManager.HasActiveBlueprint);
                Assert.Equal(1, bp.m_stack);
                Assert.Equal(wood, Inv.CountItems("$item_wood"));
                Assert.Equal(fullTable, HammerTable.Count);
                Assert.Single(s_pieces["bpt_wall"].GetComponent<Piece>().m_resources);

                // The hammer stays locked for 1.5 s after a blueprint is used.
                mark = World.Mark();
                Assert.False(Me.EquipItem(hammer));
                Assert.Contains("Hammer cooling down after blueprint use...", World.Output(mark));
                StandInLoop.Run(1.6f);
                Assert.True(Me.EquipItem(hammer));
            }
            finally
            {
                // Built walls have names beginning with the prefab name, so this finds each one
                // this test placed.
                foreach (var p in Object.FindObjectsOfType<Piece>().Where(p => p.name.StartsWith("bpt_wall")).ToList()) Object.Destroy(p.gameObject);
                ClearBlueprintsAndTools();
                StandInLoop.Step();
            }
        }

        [Fact]
        public void BlueprintsAreRefusedWithoutAHammerAndCancelledWhenTheHammerIsPutAway()
        {
            EnsureModdedPieces();
            ClearBlueprintsAndTools();
            try
            {
                // With no hammer held, the use is refused with a message and the blueprint stays.
                Assert.True(StandInWorld.Pickup("ABP_bpt_wall", 1));
                var bp = Item("ABP_bpt_wall");
                int mark = World.Mark();
                Me.UseItem(Inv, bp, true);
                Assert.Contains("Cannot use blueprint — need a Hammer in inventory!", World.Output(mark));
                Assert.False(BlueprintManager.HasActiveBlueprint);
                Assert.True(Inv.ContainsItem(bp));

                var hammer = GiveHammer();
                int fullTable = HammerTable.Count;
                Me.UseItem(Inv, bp, true);
                Assert.True(BlueprintManager.HasActiveBlueprint);
                // A second later the blueprint is still active; unequipping the hammer cancels it
                // within one step, restores the full table and leaves the blueprint unspent.
                StandInLoop.Run(1f);
                Assert.True(BlueprintManager.HasActiveBlueprint);
                Me.UnequipItem(hammer);
                StandInLoop.Step();
                Assert.False(BlueprintManager.HasActiveBlueprint);
                Assert.Equal(fullTable, HammerTable.Count);
                Assert.Equal(1, bp.m_stack);
                Assert.True(Inv.ContainsItem(bp));
            }
            finally { ClearBlueprintsAndTools(); StandInLoop.Step(); }
        }

        [Fact]
        public void ABlueprintRestoredFromTheCacheGetsItsCostBackWhenPutAway()
        {
            EnsureModdedPieces();
            ClearBlueprintsAndTools();
            // The scan's entry for the wall; two of its fields are blanked here and restored in
            // finally.
            BlueprintInfo info = BlueprintManager.Blueprints["ABP_bpt_wall"];
            var piece = s_pieces["bpt_wall"].GetComponent<Piece>();
            var cost = piece.m_resources;
            try
            {
                // As RestoreFromCache leaves an entry: the piece prefab and its cost not known yet.
                info.PiecePrefab = null;
                info.OriginalRequirements = null;
                var hammer = GiveHammer();
                Assert.True(StandInWorld.Pickup("ABP_bpt_wall", 1));
                Me.UseItem(Inv, Item("ABP_bpt_wall"), true);
                Assert.True(BlueprintManager.HasActiveBlueprint);
                StandInLoop.Run(1f);
                Me.UnequipItem(hammer);
                StandInLoop.Step();
                Assert.False(BlueprintManager.HasActiveBlueprint);
                // Same checks reference identity: the very array the piece had before use is back,
                // not a copy.
                Assert.Same(cost, piece.m_resources);
            }
            finally
            {
                // Restores the piece's cost and the entry's fields, whatever state the test left
                // them in.
                piece.m_resources = cost;
                info.PiecePrefab = s_pieces["bpt_wall"];
                info.OriginalRequirements = cost;
                ClearBlueprintsAndTools();
                StandInLoop.Step();
            }
        }

        [Fact]
        public void AStrippedBlueprintPieceCannotBeBuiltForFree()
        {
            EnsureModdedPieces();
            var piece = s_pieces["bpt_wall"].GetComponent<Piece>();
            var cost = piece.m_resources;
            // An empty cost, as while a blueprint is active, but with no blueprint in use.
            piece.m_resources = new Piece.Requirement[0];
            try
            {
                int mark = World.Mark();
                Assert.False(StandInWorld.Build("bpt_wall"));
                Assert.Contains("You need the blueprint item to build that.", World.Output(mark));
                // The refused build also puts the piece's own cost array back.
                Assert.Same(cost, piece.m_resources);
            }
            finally { piece.m_resources = cost; }
        }

        [Fact]
        public void DropCommandDropsARandomBlueprintAndAnnouncesIt()
        {
            EnsureModdedPieces();
            ClearBlueprintsAndTools();
            // One step lets the removals take effect before the count is taken.
            StandInLoop.Step();
            bool cheats = Terminal.m_cheat;
            int before = BlueprintsHeld();
            try
            {
                Devcommands(true);
                int mark = World.Mark();
                StandInWorld.Command("droprandomabp");
                // The dropped blueprint is in the inventory after one step, and the count rises by
                // exactly one.
                StandInLoop.Step();
                string said = World.Output(mark);
                Assert.Contains("Random blueprint dropped.", said);
                Assert.Matches("A Blueprint: .+ has dropped!", said);
                Assert.Equal(before + 1, BlueprintsHeld());
            }
            finally { Devcommands(cheats); ClearBlueprintsAndTools(); }
        }

        [Fact]
        public void MonstersDropBlueprintsByTheirOwnChanceAndBossesByTheBossChance()
        {
            EnsureModdedPieces();
            // Config values outlive this test, so they are saved here and restored in finally.
            float mob = Plugin.MobDropChance.Value, boss = Plugin.BossDropChance.Value;
            try
            {
                // A chance of 100 makes a mob drop certain here, and 0 rules out a boss drop.
                Plugin.MobDropChance.Value = 100f;
                Plugin.BossDropChance.Value = 0f;
                int mark = World.Mark();
                StandInWorld.Kill("Boar");
                Assert.Contains(StandInWorld.PlayerName + " has dropped a Blueprint: ", World.Output(mark));

                // The drop itself lies beside the kill, glowing.
                var dropped = Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith("ABP_")).ToList();
                // At least one ABP_ drop must have a BlueprintGlow child carrying a Light.
                Assert.Contains(dropped, d => d.transform.Find("BlueprintGlow")?.GetComponent<Light>() != null);

                mark = World.Mark();
                // Eikthyr counts as a boss, so with the boss chance at 0 nothing is announced.
                StandInWorld.Kill("Eikthyr");
                Assert.DoesNotContain("dropped a Blueprint", World.Output(mark));
            }
            finally
            {
                Plugin.MobDropChance.Value = mob;
                Plugin.BossDropChance.Value = boss;
                ClearBlueprintsAndTools();
            }
        }

        [Fact]
        public void ABlueprintDroppedByAMonsterIsNetworkedAsThatBlueprint()
        {
            EnsureModdedPieces();
            ClearBlueprintsAndTools();
            float mob = Plugin.MobDropChance.Value;
            try
            {
                Plugin.MobDropChance.Value = 100f;
                StandInWorld.Kill("Boar");

                // Another client, or the world loaded again, makes the drop from the prefab its network object names.
                var dropped = Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith("ABP_")).ToList();
                Assert.NotEmpty(dropped);
                foreach (var d in dropped)
                {
                    // The prefab hash in each drop's ZDO must lead, through ZNetScene, to a prefab
                    // with the same shared name as the drop itself.
                    GameObject prefab = ZNetScene.instance.GetPrefab(d.GetComponent<ZNetView>().GetZDO().GetPrefab());
                    Assert.Equal(d.m_itemData.m_shared.m_name, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                }
            }
            finally
            {
                Plugin.MobDropChance.Value = mob;
                ClearBlueprintsAndTools();
            }
        }

        [Fact]
        public void ModdedCategoryPiecesAreNeverLearnedAndLeaveTheHammerMenu()
        {
            EnsureModdedPieces();
            ClearBlueprintsAndTools();
            // Two free pieces in categories given as raw numbers, 7 and 101.
            var midCategory = AddModdedPiece("bpt_cat7_lantern", (Piece.PieceCategory)7, cost: false);
            var pastAll = AddModdedPiece("bpt_cat101_banner", (Piece.PieceCategory)101, cost: false);
            // The player's private set of known piece names, read by reflection.
            var known = (HashSet<string>)typeof(Player).GetField("m_knownPieces", Any).GetValue(Me);
            try
            {
                // An earlier test may have used a blueprint, and the hammer stays locked 1.5 s
                // after that; the wait makes the equip below succeed.
                if (Time.time - BlueprintManager.LastBlueprintUseTime < 1.5f) StandInLoop.Run(1.6f);
                Assert.True(Me.EquipItem(GiveHammer()));
                StandInLoop.Step();
                // Equipping the hammer and one step teach the vanilla bench but not the category-7
                // piece.
                Assert.Contains("$piece_bench01", known);
                Assert.DoesNotContain("$bpt_cat7_lantern", known);

                // Opening piece selection drops the category-101 piece from the hammer, keeps the
                // category-7 one, and hides every category tab after the first five.
                Hud.instance.TogglePieceSelection();
                Assert.DoesNotContain(pastAll, HammerTable);
                Assert.Contains(midCategory, HammerTable);
                var tabs = (GameObject[])typeof(Hud).GetField("m_pieceCategoryTabs", Any).GetValue(Hud.instance);
                Assert.True(tabs.Length > 5);
                Assert.All(tabs.Skip(5), t => Assert.False(t.activeSelf));
            }
            finally
            {
                // Selection is closed only if still open; both pieces leave the hammer table but
                // stay in ZNetScene and s_pieces.
                if (Hud.IsPieceSelectionVisible()) Hud.instance.TogglePieceSelection();
                HammerTable.Remove(midCategory);
                HammerTable.Remove(pastAll);
                ClearBlueprintsAndTools();
                StandInLoop.Step();
            }
        }

        [Fact]
        public void BlueprintHammerIsCraftedAtTheForgeAndOtherHammerRecipesAreStripped()
        {
            World.Boot();
            // Single fails unless exactly one recipe makes the blueprint hammer; it must use the
            // forge at level 2 and need 5 Thunderstone.
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == BlueprintHammerItem.PrefabName);
            Assert.Equal("forge", recipe.m_craftingStation.name);
            Assert.Equal(2, recipe.m_minStationLevel);
            Assert.Contains(recipe.m_resources, r => r.m_resItem.name == "Thunderstone" && r.m_amount == 5);

            // Another mod's hammer recipe is gone from the game's database, and is removed again once the
            // crafting list is shown if it comes back late; the vanilla one stays.
            var rogue = Prefabs.GetRecipes().Single(r => r.m_item.name == Prefabs.ModdedBuildTool);
            Assert.DoesNotContain(rogue, ObjectDB.instance.m_recipes);
            // Both are put in the database: the foreign recipe, to be removed again, and a bare
            // vanilla Hammer recipe that must survive.
            ObjectDB.instance.m_recipes.Add(rogue);
            var vanilla = ScriptableObject.CreateInstance<Recipe>();
            vanilla.m_item = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>();
            ObjectDB.instance.m_recipes.Add(vanilla);
            try
            {
                // Opening the inventory shows the crafting list, which triggers the removal.
                Tab();
                Assert.DoesNotContain(rogue, ObjectDB.instance.m_recipes);
                Assert.Contains(vanilla, ObjectDB.instance.m_recipes);
                Assert.Contains(recipe, ObjectDB.instance.m_recipes);
            }
            finally
            {
                // Closes the inventory and takes out whatever is left of the two added recipes.
                Tab();
                ObjectDB.instance.m_recipes.Remove(rogue);
                ObjectDB.instance.m_recipes.Remove(vanilla);
            }
        }

        [Fact]
        public void LoadedInventoriesLoseIllicitBuildToolsButKeepTheHammer()
        {
            World.Boot();
            // A 4 × 2 chest with a Hammer, the foreign build tool and 5 Wood goes through a save
            // and a load into a new inventory.
            var chest = new Inventory("chest", null, 4, 2);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            chest.AddItem(ObjectDB.instance.GetItemPrefab(Prefabs.ModdedBuildTool), 1);
            chest.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
            var pkg = new ZPackage();
            chest.Save(pkg);

            var loaded = new Inventory("chest", null, 4, 2);
            loaded.Load(new ZPackage(pkg.GetArray()));
            var names = loaded.GetAllItems().Select(i => i.m_dropPrefab.name).ToList();
            // Only the foreign tool is gone after loading; the rest keep their order.
            Assert.Equal(new[] { "Hammer", "Wood" }, names);
        }

        [Fact]
        public void BlueprintHammerDismantlesBlueprintBuildsBackIntoTheirBlueprint()
        {
            EnsureModdedPieces();
            ClearBlueprintsAndTools();
            // Player.RemovePiece is private, so it is invoked through reflection; it returns
            // whether a piece was removed.
            var removePiece = typeof(Player).GetMethod("RemovePiece", Any);
            GameObject built = null, bench = null;
            try
            {
                Inv.AddItem(ObjectDB.instance.GetItemPrefab(BlueprintHammerItem.PrefabName), 1);
                Assert.True(Me.EquipItem(Item(BlueprintHammerItem.PrefabName)));

                // The roof is placed at the player's position, where RemovePiece then finds it.
                built = StandInWorld.Spawn("bpt_roof", Me.transform.position);
                int wood = Inv.CountItems("$item_wood");
                Assert.True((bool)removePiece.Invoke(Me, null));
                StandInLoop.Step();
                // Unity's == reports a destroyed object as null; the roof comes back as one
                // blueprint item, with no wood refunded.
                Assert.True(built == null);
                Assert.Equal(1, Inv.CountItems("$ABP_bpt_roof"));
                Assert.Equal(wood, Inv.CountItems("$item_wood"));

                // The bench never was a blueprint, so the hammer refuses it with a message and it
                // stays.
                bench = StandInWorld.Spawn("piece_bench01", Me.transform.position);
                int mark = World.Mark();
                Assert.False((bool)removePiece.Invoke(Me, null));
                StandInLoop.Step();
                Assert.Contains("That is not a blueprint build", World.Output(mark));
                Assert.True(bench != null);
            }
            finally
            {
                if (bench != null) Object.Destroy(bench);
                if (built != null) Object.Destroy(built);
                ClearBlueprintsAndTools();
                StandInLoop.Step();
            }
        }

        [Fact]
        public void BlueprintHammerGivesNoBlueprintWhereTheRemovalIsRefused()
        {
            EnsureModdedPieces();
            ClearBlueprintsAndTools();
            var removePiece = typeof(Player).GetMethod("RemovePiece", Any);
            GameObject built = null, ward = null;
            try
            {
                Inv.AddItem(ObjectDB.instance.GetItemPrefab(BlueprintHammerItem.PrefabName), 1);
                Assert.True(Me.EquipItem(Item(BlueprintHammerItem.PrefabName)));

                // Another viking's ward stands behind the player, out of the hammer's aim; the build is in its area.
                ward = StandInWorld.Spawn("guard_stone", Me.transform.position - Me.transform.forward * 10f);
                // A creator id other than the local player's makes this another viking's ward.
                ward.GetComponent<Piece>().SetCreator(12345L);
                built = StandInWorld.Spawn("bpt_roof", Me.transform.position);
                // The ward stops the removal, and no blueprint is given or dropped.
                Assert.False((bool)removePiece.Invoke(Me, null));
                StandInLoop.Step();
                Assert.True(built != null);
                Assert.Equal(0, BlueprintsHeld());
                Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_shared.m_name == "$ABP_bpt_roof");
            }
            finally
            {
                if (ward != null) Object.Destroy(ward);
                if (built != null) Object.Destroy(built);
                ClearBlueprintsAndTools();
                StandInLoop.Step();
            }
        }
    }
}
