/*
 * Checks that a sword's illusion look, its custom name and the undo of the look survive when the
 * game replaces the item's data, either by upgrading it at a forge or by moving it to another
 * slot. Dressed names the sword Dawn and applies the bronze sword's look. Upgrade runs a real
 * craft, and AssertDressed reads the look and name off whichever item now sits in the slot. A last
 * case removes the upgraded item as it arrives and expects a single warning in the log.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace JallaFen.Tests
{
    public class UpgradeKeepTests
    {
        // The sword at (0, 0), named "Dawn" and then wearing the bronze sword's look, the window open on it.
        private static Player Dressed(out ItemDrop.ItemData sword)
        {
            Player player = Window.Start();
            sword = player.GetInventory().GetItemAt(0, 0);
            Game.Enter("hover 0 0", "press T", "jallafen name set Dawn");
            Window.DropOnAppearance(1, 0);
            Game.Enter("click Apply");
            Assert.Equal("Illusion applied.", Window.Feedback);
            return player;
        }

        // At a forge with a recipe that takes the iron sword to quality 2: the Upgrade tab, Craft, the craft's two
        // seconds; then away from the forge with the inventory open again.
        private static void Upgrade(Player player)
        {
            ItemDrop sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>();
            // Raising the max quality to 2 is what makes the iron sword upgradeable at all.
            sword.m_itemData.m_shared.m_maxQuality = 2;
            Recipe recipe = new Recipe { m_item = sword };
            ObjectDB.instance.m_recipes.Add(recipe);
            player.AddKnownRecipe(recipe);
            InventoryGui.instance.Hide();
            player.SetCraftingStation(new GameObject("forge").AddComponent<CraftingStation>());
            InventoryGui.instance.Show(null, 1);
            Game.Enter("click TabUpgrade", "click CraftButton");
            // 150 steps are given for the craft's two seconds to run out.
            for (int frame = 0; frame < 150; frame++) Host.Step();
            InventoryGui.instance.Hide();
            player.SetCraftingStation(null);
            InventoryGui.instance.Show(null, 1);
            Host.Step();
        }

        private static void AssertDressed(ItemDrop.ItemData item)
        {
            Assert.True(Appearance.TryParse(Illusions.Raw(item), out Appearance worn));
            Assert.Equal("SwordBronze", worn.Donor);
            Assert.Equal("Dawn", ItemNames.Current(item));
        }

        [Fact]
        public void AnUpgradedSwordKeepsItsLookNameAndUndo()
        {
            Player player = Dressed(out ItemDrop.ItemData sword);
            Upgrade(player);
            ItemDrop.ItemData upgraded = player.GetInventory().GetItemAt(0, 0);
            // The upgrade hands back a new ItemData at quality 2, so the look and name must have
            // been copied onto it.
            Assert.NotSame(sword, upgraded);
            Assert.Equal(2, upgraded.m_quality);
            AssertDressed(upgraded);

            Game.Enter("hover 0 0", "press T", "click Undo");
            // The window opens on the upgraded item; undo then clears its look but keeps the name.
            Assert.Same(upgraded, IllusionWindow.Target);
            Assert.Equal("Look change undone.", Window.Feedback);
            Assert.Equal("", Illusions.Raw(upgraded));
            Assert.Equal("Dawn", ItemNames.Current(upgraded));
        }

        [Fact]
        public void AMovedSwordKeepsItsLookNameUndoAndTheWindow()
        {
            Player player = Dressed(out ItemDrop.ItemData sword);
            // Two slot clicks pick the sword up and put it down at (1, 1), which also yields a new
            // ItemData.
            Window.Slot(0, 0);
            Window.Slot(1, 1);
            ItemDrop.ItemData moved = player.GetInventory().GetItemAt(1, 1);
            Assert.NotSame(sword, moved);
            // The open window follows the moved item rather than the old one.
            Assert.Same(moved, IllusionWindow.Target);
            AssertDressed(moved);

            Game.Enter("click Undo");
            Assert.Equal("Look change undone.", Window.Feedback);
            Assert.Equal("", Illusions.Raw(moved));
        }

        [Fact]
        public void AnUpgradeWhoseNewItemGoesMissingWarnsOnce()
        {
            Player player = Dressed(out _);
            Inventory inventory = player.GetInventory();
            // Something else takes the new item away the moment it arrives.
            inventory.m_onChanged += () =>
            {
                ItemDrop.ItemData upgraded = inventory.GetAllItems().FirstOrDefault(item => item.m_quality == 2);
                // Removing the item on the change event leaves the upgrade nothing to carry the
                // look onto.
                if (upgraded != null) inventory.RemoveItem(upgraded);
            };
            Upgrade(player);
            string log = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            // The warning must appear exactly once, not once for each inventory change.
            Assert.Single(log.Split('\n'), line => line.Contains("The upgraded SwordIron was not found, so its look and name were not carried over."));
        }
    }
}
