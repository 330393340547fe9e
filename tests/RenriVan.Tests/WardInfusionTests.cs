using System.Linq;
using System.Reflection;
using UnityEngine;
using WardInfusion;
using Xunit;

namespace RenriVan.Tests
{
    public class WardInfusionTests
    {
        /// <summary>
        /// Every helper acts on the local player.
        /// </summary>
        private static Player Me => Player.m_localPlayer;

        [Fact]
        public void WardEssenceItemAndRecipeJoinTheObjectDB()
        {
            // Boot returns at once after the first call, so each test calls it and any test can
            // run first.
            World.Boot();
            GameObject essence = ObjectDB.instance.GetItemPrefab("WardEssence");
            Assert.NotNull(essence);
            Assert.Equal("Ward Essence", essence.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Assert.NotNull(ZNetScene.instance.GetPrefab("WardEssence"));

            // Single fails the test if the recipe is missing or registered twice.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_WardEssence");
            Assert.Same(essence.GetComponent<ItemDrop>(), recipe.m_item);
            // Equal compares sequences in order, so the resource order is part of what is checked.
            Assert.Equal(new[] { "FineWood:5", "SurtlingCore:1", "GreydwarfEye:5" },
                recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            Assert.Same(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), recipe.m_craftingStation);
        }

        [Fact]
        public void AltEWithEssenceWardsTheChestAndTheWindowTogglesAndRemovesIt()
        {
            World.Boot();
            // The returned position is put back in finally so later tests start where the player
            // was.
            Vector3 home = GoAside();
            GameObject chest = PlaceAtPlayer("piece_chest_wood");
            try
            {
                StandInWorld.Pickup("WardEssence", 1);
                Assert.Contains("Infuse Ward", HoverText());

                // Output is read only from this mark on, so text from earlier steps cannot satisfy
                // Saw.
                int mark = World.Mark();
                AltE();
                Saw("Ward applied!", mark);
                // One essence was picked up and one consumed, leaving 0.
                Assert.Equal(0, EssenceCount());
                ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
                // The ward owner is kept in the chest's ZDO as the player id.
                Assert.Equal(Me.GetPlayerID(), zdo.GetLong(WardInfusionPlugin.WardOwnerHash));
                string hover = HoverText();
                Assert.Contains("[Warded]", hover);
                Assert.Contains("Owner: " + Me.GetPlayerName(), hover);

                mark = World.Mark();
                AltE();
                Saw("[1] Deactivate Ward", mark);
                Key(KeyCode.Alpha1);
                Saw("Ward deactivated.", mark);
                // The default passed is true, so this passes only if false was actually stored.
                Assert.False(zdo.GetBool(WardInfusionPlugin.WardActiveHash, true));

                mark = World.Mark();
                AltE();
                Saw("[2] Remove Ward", mark);
                Key(KeyCode.Alpha2);
                Saw("Ward removed.", mark);
                // Removing clears the owner to 0 and gives the essence back, so the count returns
                // to 1.
                Assert.Equal(0L, zdo.GetLong(WardInfusionPlugin.WardOwnerHash));
                Assert.Equal(1, EssenceCount());
            }
            finally { Cleanup(chest); Me.transform.position = home; }
        }

        [Fact]
        public void AltEIsRefusedWithoutEssenceAndOnPiecesThatCannotBeWarded()
        {
            World.Boot();
            Vector3 home = GoAside();
            GameObject chest = PlaceAtPlayer("piece_chest_wood");
            try
            {
                int mark = World.Mark();
                AltE();
                Saw("You need Ward Essence to ward this piece.", mark);
                // A chest with no WardedPiece component counts as not warded.
                Assert.False(chest.GetComponent<WardedPiece>()?.IsWarded() ?? false);
            }
            finally { Cleanup(chest); }

            // The first finally does not restore the position, so the chair is placed while still
            // aside.
            GameObject chair = PlaceAtPlayer("piece_chair");
            try
            {
                StandInWorld.Pickup("WardEssence", 1);
                int mark = World.Mark();
                AltE();
                Saw("Cannot apply ward to this piece.", mark);
                // The refusal leaves the essence in the inventory.
                Assert.Equal(1, EssenceCount());
            }
            finally { Cleanup(chair); Me.transform.position = home; }
        }

        [Fact]
        public void ChestWardedByAnotherPlayerIsRestoredOnLoadAndRefusesUntilPermitted()
        {
            World.Boot();
            Vector3 home = GoAside();
            GameObject chest = PlaceAtPlayer("piece_chest");
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            // The owner id differs from the local player's, which is why access is refused below.
            zdo.Set(WardInfusionPlugin.WardOwnerHash, 424242L);
            zdo.Set(WardInfusionPlugin.WardActiveHash, true);
            // The zone unloads and loads again: the piece is created anew from its ZDO.
            Object.Destroy(chest);
            StandInLoop.Step();
            // CreateObject is non-public, so reflection is used to rebuild the piece from the
            // saved ZDO.
            chest = (GameObject)typeof(ZNetScene).GetMethod("CreateObject", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(ZNetScene.instance, new object[] { zdo });
            try
            {
                // One step lets the rebuilt piece start before its components are checked.
                StandInLoop.Step();
                Assert.NotNull(chest.GetComponent<WardedPiece>());
                Assert.Contains("No Access", HoverText());

                int mark = World.Mark();
                Assert.False(chest.GetComponent<Container>().Interact(Me, false, false));
                Saw("This piece is warded.", mark);
                AltE();
                Saw("Ward is active. Ask owner to deactivate.", mark);

                // While the owner has it off, anyone may add themselves; the ward then lets them in.
                zdo.Set(WardInfusionPlugin.WardActiveHash, false);
                // The flag is changed on the ZDO directly, not through the menu, so 1.1 s of loop
                // time passes before acting on it.
                StandInLoop.Run(1.1f);
                mark = World.Mark();
                AltE();
                Saw("[1] Add Yourself", mark);
                Key(KeyCode.Alpha1);
                Saw("You have been added to this ward.", mark);
                // With a single permitted player the stored string is just that id in decimal.
                Assert.Equal(Me.GetPlayerID().ToString(), zdo.GetString(WardInfusionPlugin.WardPermittedHash, ""));

                zdo.Set(WardInfusionPlugin.WardActiveHash, true);
                StandInLoop.Run(1.1f);
                Assert.True(chest.GetComponent<Container>().Interact(Me, false, false));
                // The successful Interact opens the chest UI; hiding it keeps it from lingering
                // into later tests.
                InventoryGui.instance?.Hide();
            }
            finally { Cleanup(chest); Me.transform.position = home; }
        }

        // ---- helpers ----

        // Away from the pieces other parts place beside the spawn point, so the chest is what the
        // player looks at.
        private static Vector3 GoAside()
        {
            Vector3 home = Me.transform.position;
            Me.transform.position = new Vector3(-3000f, 0f, -3000f);
            return home;
        }

        private static GameObject PlaceAtPlayer(string prefab)
        {
            // The piece sits 0.05 to the side of the player, then a step lets it start.
            GameObject go = StandInWorld.Spawn(prefab, Me.transform.position + new Vector3(0.05f, 0f, 0f));
            StandInLoop.Step();
            return go;
        }

        private static void Saw(string text, int mark)
        {
            string output = World.Output(mark);
            // On failure the message shows all output since the mark.
            Assert.True(output.Contains(text), "'" + text + "' not shown; shown:\n" + output);
        }

        private static void AltE()
        {
            // Alt is held only for the step in which E is pressed, then released and stepped again
            // so it is not held into later input.
            Input.StandInHold(KeyCode.LeftAlt, true);
            Input.StandInPress(KeyCode.E);
            StandInLoop.Step();
            Input.StandInHold(KeyCode.LeftAlt, false);
            StandInLoop.Step();
        }

        private static void Key(KeyCode key)
        {
            // The press gets its own step plus one more before output is checked.
            Input.StandInPress(key);
            StandInLoop.Step();
            StandInLoop.Step();
        }

        // The hover text of what the player looks at, found as the game does: up from the hover object.
        private static string HoverText() => Me.GetHoverObject().GetComponentInParent<Hoverable>().GetHoverText();

        /// <summary>
        /// Stacks in all slots are summed.
        /// </summary>
        private static int EssenceCount() =>
            Me.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "Ward Essence").Sum(i => i.m_stack);

        private static void Cleanup(GameObject piece)
        {
            // ToList copies the matches first, so removal does not alter the sequence being
            // walked.
            foreach (var item in Me.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "Ward Essence").ToList())
                Me.GetInventory().RemoveItem(item);
            // The piece is destroyed through ZNetScene, and null is allowed when spawning failed.
            if (piece != null) ZNetScene.instance.Destroy(piece);
            StandInLoop.Step();
        }
    }
}
