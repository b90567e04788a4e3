/*
 * Window helpers drive the illusion window with the inputs a player uses, and IllusionWindowTests
 * checks choosing, applying, undoing and removing a look, the hide-model rule, how far undo
 * reaches, and where the window may open. Slot clicks a grid button and then runs one frame with
 * Host.Step. DropOnAppearance builds on Slot: the item must be picked up before the drop event
 * reaches the Appearance cell. Feedback and Centre read the window's feedback text and the HUD's
 * centre message, and Hand maps the right hand's mesh back to the item prefab it came from.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace JallaFen.Tests
{
    // The illusion window, driven as a player drives it: hover + T, the grid's slots, a drop on the Appearance cell,
    // the window's own buttons.
    internal static class Window
    {
        // The example's world, the mouse and keyboard in use.
        internal static Player Start() => Game.Start();

        /// <summary>
        /// The first TMP text named "Feedback" under the window root; this needs the window to have
        /// been built.
        /// </summary>
        internal static string Feedback => IllusionWindow.Root.GetComponentsInChildren<TMP_Text>().First(t => t.name == "Feedback").text;

        internal static string Centre => MessageHud.instance.m_messageCenterText.text;

        // A left click on a slot of the player's grid: picks the item up, or puts the dragged one down there.
        internal static void Slot(int x, int y)
        {
            InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>()
                .First(e => e.m_pos.x == x && e.m_pos.y == y).m_button.onClick.Invoke();
            // One frame runs so the pick-up or put-down is handled before the next input.
            Host.Step();
        }

        // Picks up the item in slot (x, y) and lets it go over the Appearance cell, as Unity sends the drop.
        internal static void DropOnAppearance(int x, int y)
        {
            Slot(x, y);
            // By child order the second AppearanceCellInput is the Appearance cell; the particle
            // tests use the third for Particles.
            GameObject cell = IllusionWindow.Root.GetComponentsInChildren<AppearanceCellInput>()[1].gameObject;
            // A drop event with default pointer data, as Unity sends when the dragged item is
            // released over the cell.
            ExecuteEvents.Execute(cell, new PointerEventData(EventSystem.current), ExecuteEvents.dropHandler);
            Host.Step();
        }

        // The item prefab whose model the right hand shows.
        internal static string Hand(Player player)
        {
            MeshFilter held = player.GetComponent<VisEquipment>().m_rightHand.GetComponentInChildren<MeshFilter>();
            // Each prefab's attach mesh is compared by reference with the held mesh; First throws
            // if none matches, and if two prefabs share a mesh the earlier one in m_items wins.
            return ObjectDB.instance.m_items.First(p => p.transform.Find("attach").GetComponent<MeshFilter>().sharedMesh == held.sharedMesh).name;
        }
    }

    public class IllusionWindowTests
    {
        [Fact]
        public void TOverASwordChoosesAppliesUndoesAndRemovesALook()
        {
            Player player = Window.Start();
            ItemDrop.ItemData sword = player.GetInventory().GetItemAt(0, 0);
            player.EquipItem(sword);
            Game.Enter("hover 0 0", "press T");
            // The window's target is the hovered sword itself, not a copy, and with nothing chosen
            // the feedback reads "No changes to apply."
            Assert.Same(sword, IllusionWindow.Target);
            Assert.Equal("No changes to apply.", Window.Feedback);

            // The items at (2, 0) and (3, 0) are refused; only the bronze sword at (1, 0) is
            // accepted, which clears the feedback.
            Window.DropOnAppearance(2, 0);
            Assert.Equal("Choose another one-handed sword.", Window.Feedback);
            Window.DropOnAppearance(3, 0);
            Assert.Equal("Choose another one-handed sword.", Window.Feedback);
            Window.DropOnAppearance(1, 0);
            Assert.Equal("", Window.Feedback);
            Game.Enter("click Apply");
            Assert.Equal("Illusion applied.", Window.Feedback);
            // The stored raw string parses back into an Appearance whose donor is the bronze
            // sword, and the right hand now shows that model.
            Assert.True(Appearance.TryParse(Illusions.Raw(sword), out Appearance worn));
            Assert.Equal("SwordBronze", worn.Donor);
            Assert.Equal("SwordBronze", Window.Hand(player));

            Game.Enter("click Undo");
            Assert.Equal("Look change undone.", Window.Feedback);
            // Undo leaves the raw string empty and puts the iron model back in the hand.
            Assert.Equal("", Illusions.Raw(sword));
            Assert.Equal("SwordIron", Window.Hand(player));

            Window.DropOnAppearance(1, 0);
            Game.Enter("click Apply", "click Remove");
            Assert.Equal("Illusion removed.", Window.Feedback);
            Assert.Equal("", Illusions.Raw(sword));
            // Minus on an item whose illusion was already removed is answered with feedback and no
            // change.
            Game.Enter("press Minus");
            Assert.Equal("This item has no illusion.", Window.Feedback);

            // Escape closes only the illusion window and leaves the inventory open.
            Game.Enter("press Escape");
            Assert.False(IllusionWindow.IsOpen);
            Assert.True(InventoryGui.IsVisible());
            Game.Enter("press JoyBack");
            Assert.Same(sword, IllusionWindow.Target);
            // After JoyBack the target is still the sword; hiding the inventory and running a
            // frame closes the illusion window with it.
            InventoryGui.instance.Hide();
            Host.Step();
            Assert.False(IllusionWindow.IsOpen);
        }

        [Theory]
        [InlineData(0, 3, true)]
        [InlineData(0, 0, false)]
        public void OnlyHelmetsAndCapesHideTheirModel(int x, int y, bool hides)
        {
            Player player = Window.Start();
            ItemDrop.ItemData item = player.GetInventory().GetItemAt(x, y);
            // (0, 3) holds a helmet and (0, 0) the sword; the toggle is searched among inactive
            // objects too, and for the sword it stays off after the click.
            Game.Enter($"hover {x} {y}", "press T", "click Hide model");
            Assert.Equal(hides, IllusionWindow.Root.GetComponentsInChildren<Toggle>(true).First(t => t.name == "Hide model").isOn);
            string message;
            if (hides) { Game.Enter("click Apply"); message = Window.Feedback; }
            else Illusions.ApplyNoLook(item, out message);
            Assert.Equal(hides ? "Illusion applied." : "Only helmets and capes can hide their model.", message);
            Assert.Equal(hides, Illusions.Hidden(item));
        }

        [Fact]
        public void UndoTakesBackOnlyTheLastChange()
        {
            Player player = Window.Start();
            ItemDrop.ItemData sword = player.GetInventory().GetItemAt(0, 0), helmet = player.GetInventory().GetItemAt(0, 3);
            Game.Enter("hover 0 0", "press T");
            Window.DropOnAppearance(1, 0);
            // The sword's look is applied first and the helmet's hidden model second, so the undo
            // that follows should reach only the helmet.
            Game.Enter("click Apply", "hover 0 3", "press T", "press T", "click Hide model", "click Apply", "click Undo");
            Assert.Equal("Look change undone.", Window.Feedback);
            Assert.False(Illusions.Hidden(helmet));
            // The sword keeps its look, and a second undo finds nothing to take back.
            Assert.NotEqual("", Illusions.Raw(sword));
            Game.Enter("click Undo");
            Assert.Equal("Nothing to undo.", Window.Feedback);
            Assert.NotEqual("", Illusions.Raw(sword));
        }

        [Theory]
        [InlineData("smelter", "JallaFen: This container is not plain storage.")]
        [InlineData("chest", "")]
        [InlineData("station", "JallaFen: Close the crafting station and open your inventory independently.")]
        [InlineData("dialog", "JallaFen: Close the inventory dialog first.")]
        public void TOpensOnlyWhereTheInventoryIsSafe(string place, string refusal)
        {
            Player player = Window.Start();
            InventoryGui gui = InventoryGui.instance;
            // The inventory is hidden first so that Show opens it again on the chosen container,
            // or on none.
            gui.Hide();
            GameObject thing = new GameObject(place);
            if (place == "smelter") thing.AddComponent<Smelter>();
            if (place == "station") player.SetCraftingStation(thing.AddComponent<CraftingStation>());
            gui.Show(place == "smelter" || place == "chest" ? thing.AddComponent<Container>() : null, 1);
            // The trophies panel stands in for an open inventory dialog.
            if (place == "dialog") gui.m_trophiesPanel.SetActive(true);
            Game.Enter("hover 0 0", "press T");
            // Only the plain chest lets T open the window; every refusal is shown as a centre
            // message and the chest leaves that message empty.
            Assert.Equal(refusal == "", IllusionWindow.IsOpen);
            Assert.Equal(refusal, Window.Centre);
        }
    }
}
