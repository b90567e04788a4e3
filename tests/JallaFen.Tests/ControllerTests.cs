/*
 * Tests the illusion and collection windows under controller and keyboard input: opening, moving
 * the focus, paging, going back and typing into the name. Each test drives the game with
 * Game.Enter and reads the result from the hierarchy, such as where the "Controller cursor" object
 * is parented, the page label and the name field. Start binds the given keys to a console command
 * "typed" that counts its runs in typedRuns, so a test can tell whether a key reached the game's
 * binds while the name was being edited. Dispose unbinds the four keys these tests use.
 */
using TMPro;
using UnityEngine;
using Xunit;

namespace JallaFen.Tests
{
    // The controller and the keyboard in the windows: focus, paging, back and typing.
    public class ControllerTests : System.IDisposable
    {
        /// <summary>
        /// Static because the console command's callback increments it; Start resets it to zero
        /// each time.
        /// </summary>
        private static int typedRuns;

        // The example's world with the pad asleep, and the given keys bound to `typed`.
        private static Player Start(string config = null, params string[] bound)
        {
            Game.Start(config);
            // The command is created only when no "typed" command exists yet, so later starts
            // reuse it rather than adding it again.
            if (!Terminal.commands.ContainsKey("typed")) new Terminal.ConsoleCommand("typed", "", args => typedRuns++);
            typedRuns = 0;
            // Binds each given key through the console's own bind command, so the key only reaches
            // the command through the game's binds.
            foreach (string key in bound) Console.instance.TryRunCommand("bind " + key + " typed");
            Game.Enter("");
            return World.Player;
        }

        // The binds outlive a test.
        public void Dispose()
        {
            // Console.instance may be null when no test started the game, hence the null check.
            foreach (string key in new[] { "T", "Minus", "Tab", "E" }) Console.instance?.TryRunCommand("unbind " + key);
        }

        // The name of the control the controller cursor is on.
        private static string Focused()
        {
            // The cursor object is placed under the focused control, so its parent's name is the
            // focus; the result is null when no cursor exists.
            foreach (Transform cursor in InventoryGui.instance.m_inventoryRoot.GetComponentsInChildren<Transform>())
                if (cursor.name == "Controller cursor") return cursor.parent.name;
            return null;
        }

        /// <summary>
        /// Takes the first GuiInputField under the illusion window's root as its name field.
        /// </summary>
        private static TMP_InputField NameField => IllusionWindow.Root.GetComponentInChildren<GUIFramework.GuiInputField>();

        [Fact]
        public void GamepadOpensWalksPagesBackAndTypesIntoTheName()
        {
            Player player = Start(null, "T");
            KeyHints hints = new GameObject("KeyHints").AddComponent<KeyHints>();
            // JoyBack opens the window on the item at (0,0) with nothing hovered, as the Target
            // check confirms.
            Game.Enter("press JoyBack");
            ItemDrop.ItemData sword = player.GetInventory().GetItemAt(0, 0);
            Assert.Same(sword, IllusionWindow.Target);
            // The game's inventory key hints are faded to alpha 0 while the window is open and
            // return to 1 once it closes.
            Assert.Equal(0f, hints.m_inventoryHints.GetComponent<CanvasGroup>().alpha);
            Assert.Equal("A Select   X Clear   LBRB Page   B Back",
                IllusionWindow.Root.Find("Controller hints/Text").GetComponent<TMP_Text>().text);
            Assert.Equal("Collection", Focused());
            // From Collection, down reaches Original look, and left then A opens the collection.
            Game.Enter("press JoyDPadDown");
            Assert.Equal("Original look", Focused());
            Game.Enter("press JoyDPadLeft", "press JoyButtonA");
            Assert.True(CollectionWindow.IsOpen);
            // B closes only the innermost window each time: first the collection, then the
            // illusion window, leaving the inventory open.
            Game.Enter("press JoyButtonB");
            Assert.False(CollectionWindow.IsOpen);
            Assert.True(IllusionWindow.IsOpen);
            Game.Enter("press JoyButtonB");
            Assert.False(IllusionWindow.IsOpen);
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal(1f, hints.m_inventoryHints.GetComponent<CanvasGroup>().alpha);

            // Unity puts each typed key into the focused field's text; Enter ends the edit.
            Game.Enter("press JoyBack", "press JoyDPadUp", "press JoyButtonA");
            NameField.text = "T";
            Game.Enter("press T");
            NameField.text = "T-";
            Game.Enter("press Minus");
            NameField.DeactivateInputField();
            Game.Enter("");
            // The name typed as "T-" is saved on deactivation, yet the window stays open.
            Assert.Equal("T-", ItemNames.Current(sword));
            Assert.True(IllusionWindow.IsOpen);
            // Neither bound key ran the command while typing, but once B leaves the field, T runs
            // it once.
            Assert.Equal(0, typedRuns);
            Game.Enter("press JoyButtonB", "press T");
            Assert.Equal(1, typedRuns);
        }

        [Theory]
        [InlineData("JoyDPadUp", "Name")] // the disabled Reset name beside it is passed over
        [InlineData("JoyDPadRight", "Collection")] // nothing that way: the focus stays
        [InlineData("JoyDPadDown JoyDPadLeft JoyDPadRight", "Original look")] // back to the entry just left, not the nearer Collection
        public void DPadMovesTheFocusByTheLayout(string presses, string focused)
        {
            // Starts without bindings, so the presses only move the focus.
            Start();
            Game.Enter("press JoyBack");
            // Each space-separated press is entered on its own line in order.
            foreach (string press in presses.Split(' ')) Game.Enter("press " + press);
            Assert.Equal(focused, Focused());
        }

        [Fact]
        public void BumpersTurnTheCollectionsPages()
        {
            Player player = Start();
            // Adds CollectionPages.Size extra swords, which together with the world's own items is
            // enough for the page label to read "2 / 2".
            for (int i = 0; i < CollectionPages.Size; i++)
            {
                // The registers are rebuilt after each new prefab, so the AddItem below can find
                // it by name.
                ObjectDB.instance.m_items.Add(World.Item("SwordTest" + i, "$item_sword_test" + i, ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords));
                ObjectDB.instance.UpdateRegisters();
                player.GetInventory().AddItem("SwordTest" + i, 1, 1, 0, 1, "Viking", new Vector2i(-1, -1));
            }
            // Opens the window, moves down then left onto Collection, opens it with A, and turns
            // to the next page with the right bumper.
            Game.Enter("press JoyBack", "press JoyDPadDown", "press JoyDPadLeft", "press JoyButtonA", "press JoyRBumper");
            TMP_Text page = InventoryGui.instance.m_inventoryRoot.Find("JallaFen Saved Appearances/Page").GetComponent<TMP_Text>();
            Assert.Equal("2 / 2", page.text);
            Game.Enter("press JoyLBumper");
            Assert.Equal("1 / 2", page.text);
        }

        [Fact]
        public void ThePressThatWakesThePadOnlyWakesIt()
        {
            Start();
            // The pad starts asleep, so this first DPadDown only wakes it and the focus stays on
            // Collection.
            Game.Enter("hover 0 0", "press T", "press JoyDPadDown");
            Assert.Equal("Collection", Focused());
            Game.Enter("press JoyDPadDown");
            Assert.Equal("Original look", Focused());
        }

        [Theory]
        [InlineData("T")]
        [InlineData("Minus")]
        [InlineData("Tab")]
        [InlineData("E")]
        public void KeysTypedIntoTheNameDoNothingElse(string key)
        {
            Player player = Start(null, key);
            ItemDrop.ItemData sword = player.GetInventory().GetItemAt(0, 0);
            ItemDrop.ItemData bronze = player.GetInventory().GetItemAt(1, 0);
            Game.Enter("press JoyBack");
            // Applies the bronze sword's look to the iron sword, so the check below can see
            // whether the key press changed the item.
            Assert.True(Illusions.ApplyAppearance(sword, AppearanceCollection.NativeLook(bronze), ItemParticleMode.Donor, out string message), message);
            NameField.Select();
            // After the key, the field must keep focus, the look must stay, the inventory must
            // stay visible and the bound command must not run.
            Game.Enter("press " + key);
            Assert.True(NameField.isFocused);
            Assert.True(Illusions.Has(sword));
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal(0, typedRuns);
        }

        [Theory]
        [InlineData("JoyButtonB")]
        [InlineData("Escape")]
        public void BackWhileTypingCancelsTheNameOnly(string back)
        {
            Player player = Start();
            Game.Enter("hover 0 0", "press T");
            NameField.Select();
            // The text is set but never confirmed, so going back must drop it.
            NameField.text = "Bob";
            Game.Enter("press " + back);
            Assert.False(NameField.isFocused);
            Assert.True(IllusionWindow.IsOpen);
            Assert.True(InventoryGui.IsVisible());
            // The item at (0,0) must not take "Bob" as its name.
            Assert.NotEqual("Bob", ItemNames.Current(player.GetInventory().GetItemAt(0, 0)));
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(2, false)]
        public void AStickOpensOnlyOnTheInventoryGrid(int group, bool opens)
        {
            // The config makes the right stick open the window.
            Start("[Controls]\nOpen illusion window (controller) = RightStick\n");
            // Group 1 is expected to open the window and group 2 not, with no message in either
            // case.
            InventoryGui.instance.Show(null, group);
            Game.Enter("press JoyRStick");
            Assert.Equal(opens, IllusionWindow.IsOpen);
            Assert.Equal("", MessageHud.instance.m_messageCenterText.text); // off the grid, not even a notice
        }
    }
}
