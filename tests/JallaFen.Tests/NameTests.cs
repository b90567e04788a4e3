/*
 * Naming helpers open the illusion window on the iron sword at (0, 0), can dress it in the bronze
 * sword's look, and read the localized tooltip title and text, the console's last line and named
 * window controls. NameTests check a name typed in the field or given through the console and
 * follow it to ground drops, the upgrade list, the dragged item, item stands, the radial element
 * and HUD messages. They also cover how the indicator and colour settings mark a borrowed name,
 * switching between the look's name and the item's own name with the optional real-name line, and
 * how typed text is cleaned.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace JallaFen.Tests
{
    // Names as a player sees them: the inventory tooltip, the ground, the crafting list, messages, stands.
    internal static class Naming
    {
        // The example's world, the window open on the iron sword at (0, 0).
        internal static Player Start(string config = null)
        {
            Player player = Game.Start(config);
            Game.Enter("hover 0 0", "press T");
            return player;
        }

        // The sword wears the bronze sword's look.
        internal static ItemDrop.ItemData Dress(Player player)
        {
            ItemDrop.ItemData sword = player.GetInventory().GetItemAt(0, 0);
            // The item at (1, 0) is the donor, and a failure message becomes the assertion text.
            Assert.True(Illusions.Apply(sword, player.GetInventory().GetItemAt(1, 0), out string message), message);
            // An empty line runs one frame so the tooltip and window pick up the change.
            Game.Enter("");
            return sword;
        }

        private static UITooltip Tooltip(int x, int y) => InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>()
            .First(e => e.m_pos.x == x && e.m_pos.y == y).m_tooltip;

        /// <summary>
        /// Title and Details read the tooltip of the slot at (0, 0) after localization, the form a
        /// player would see.
        /// </summary>
        internal static string Title => Localization.instance.Localize(Tooltip(0, 0).m_topic);
        internal static string Details => Localization.instance.Localize(Tooltip(0, 0).m_text);
        /// <summary>
        /// The console's most recent output line, where command replies appear.
        /// </summary>
        internal static string Said => Console.instance.m_output.text.Split('\n').Last();

        /// <summary>
        /// Searching among inactive objects as well lets the tests find controls that are currently
        /// hidden.
        /// </summary>
        internal static T Control<T>(string name) where T : Component =>
            InventoryGui.instance.m_inventoryRoot.GetComponentsInChildren<T>(true).First(c => c.name == name);
    }

    public class NameTests
    {
        /// <summary>
        /// The real-name line: the item's own game name shown in grey.
        /// </summary>
        private const string Grey = "<color=#A6A6A6>Iron sword</color>";

        [Fact]
        public void TypedInTheNameFieldTheTooltipTitleShowsIt()
        {
            Naming.Start();
            TMP_InputField field = Naming.Control<TMP_InputField>("Name");
            EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.text = "Dawn";
            // The typed name is committed when focus leaves the field, and the following frame
            // updates the tooltip and the feedback.
            EventSystem.current.SetSelectedGameObject(null);
            Game.Enter("");
            Assert.Equal("Dawn", Naming.Title);
            Assert.Equal("Renamed to Dawn.", Naming.Control<TMP_Text>("Feedback").text);

            EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.text = "Dusk";
            // Escape while editing throws away "Dusk"; both the title and the field go back to the
            // committed name.
            Game.Enter("press Escape");
            Assert.Equal("Dawn", Naming.Title);
            Assert.Equal("Dawn", field.text);

            // Reset name drops the given name, so the title shows the game's own name again.
            Game.Enter("click Reset name");
            Assert.Equal("Iron sword", Naming.Title);
        }

        [Fact]
        public void EveryPlaceValheimNamesTheItemShowsTheShownName()
        {
            Player player = Naming.Start();
            ItemDrop.ItemData sword = player.GetInventory().GetItemAt(0, 0);
            Game.Enter("jallafen name set Dawn");

            ItemDrop drop = ItemDrop.DropItem(sword, 1, Vector3.zero, Quaternion.identity);
            // The dropped sword's hover text opens with the given name on a line of its own.
            Assert.StartsWith("Dawn\n", drop.GetHoverText());
            Assert.Equal("Dawn", drop.GetHoverName());

            // Raising the maximum quality to 2 and adding a known recipe at a made-up forge makes
            // the sword upgradable, so it appears in the upgrade tab.
            sword.m_shared.m_maxQuality = 2;
            Recipe recipe = new Recipe { m_item = sword.m_dropPrefab.GetComponent<ItemDrop>() };
            ObjectDB.instance.m_recipes.Add(recipe);
            player.AddKnownRecipe(recipe);
            player.SetCraftingStation(new GameObject("forge").AddComponent<CraftingStation>());
            InventoryGui.instance.Show(null, 1);
            Game.Enter("click TabUpgrade");
            Assert.Equal("Dawn", InventoryGui.instance.m_recipeListRoot.GetComponentsInChildren<TMP_Text>().First(t => t.name == "name").text);
            Assert.Equal("Upgrade Dawn to level 2", InventoryGui.instance.m_itemCraftType.text);

            // Clicking the slot picks the sword up; the drag object, whose parent name starts with
            // "DragItem", must show the name too.
            InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>().First(e => e.m_pos.x == 0 && e.m_pos.y == 0).m_button.onClick.Invoke();
            Game.Enter("");
            Assert.Equal("Dawn", InventoryGui.instance.GetComponentsInChildren<TMP_Text>().First(t => t.name == "name" && t.transform.parent.name.StartsWith("DragItem")).text);

            GameObject standObject = new GameObject("itemstand");
            standObject.AddComponent<ZNetView>();
            // An item stand that accepts one-handed weapons takes the sword, and its hover text
            // names it in brackets.
            ItemStand stand = standObject.AddComponent<ItemStand>();
            stand.m_supportedTypes.Add(ItemDrop.ItemData.ItemType.OneHandedWeapon);
            Assert.True(stand.UseItem(player, sword));
            Game.Enter("");
            Assert.StartsWith(" ( Dawn )", stand.GetHoverText());

            Valheim.UI.ItemElement radial = new GameObject("radial").AddComponent<Valheim.UI.ItemElement>();
            radial.Init(sword);
            Assert.Equal("Dawn", radial.Name);

            // The sword is added back to the inventory before each of the last two uses.
            player.GetInventory().AddItem(sword);
            player.DropItem(player.GetInventory(), sword, 1);
            Assert.Equal("Dropped Dawn", MessageHud.instance.m_messageText.text);

            player.GetInventory().AddItem(sword);
            Game.Enter("click TabUpgrade", "click CraftButton");
            // Enough frames run for the upgrade to finish before the HUD message is read.
            for (int frame = 0; frame < 150; frame++) Host.Step();
            Assert.Equal("Dawn upgraded", MessageHud.instance.m_messageText.text);
        }

        // Indicator and colour, through the console: the name of an item that wears a look is marked.
        [Theory]
        [InlineData("purple", "namecolor", "<color=#C586F5>Dawn</color>")]
        [InlineData("gold", "marker", "<color=#F2C86D>◇</color> Dawn")]
        [InlineData("red", "both", "<color=#FF7C85>◇</color> <color=#FF7C85>Dawn</color>")]
        public void TheIndicatorSettingMarksABorrowedName(string color, string indicator, string title)
        {
            // Example: "gold" with "marker" puts a gold diamond before the plain name, while
            // "both" colours the diamond and the name alike.
            Naming.Dress(Naming.Start());
            Game.Enter("jallafen name set Dawn", "jallafen appearance namecolor " + color, "jallafen appearance indicator " + indicator);
            Assert.Equal(title, Naming.Title);
        }

        [Fact]
        public void LooksNameAndOwnNameAndTheRealNameLine()
        {
            Player player = Naming.Start();
            Game.Enter("jallafen name look");
            // With no look worn there is no borrowed name to take, so the command is refused with
            // a reason.
            Assert.Equal("Iron sword (window item): It wears no other item’s look to take the name of.", Naming.Said);

            ItemDrop.ItemData sword = Naming.Dress(player);
            Game.Enter("jallafen name look");
            // Once dressed, the title takes the bronze sword's name, coloured as the purple
            // setting would colour it although no setting was changed.
            Assert.Equal("<color=#C586F5>Bronze sword</color>", Naming.Title);
            Assert.DoesNotContain(Grey, Naming.Details);

            Game.Enter("jallafen appearance realnames on");
            // With real names on, the grey own name comes first in the tooltip text and follows
            // the borrowed name in the ground hover text.
            Assert.StartsWith(Grey + "\n", Naming.Details);
            ItemDrop drop = ItemDrop.DropItem(sword, 1, Vector3.zero, Quaternion.identity);
            Assert.StartsWith("<color=#C586F5>Bronze sword</color>\n" + Grey + "\n", drop.GetHoverText());

            Game.Enter("jallafen name own");
            // The item's own name stays coloured as a worn look, and the grey line goes away even
            // though real names are still on.
            Assert.Equal("<color=#C586F5>Iron sword</color>", Naming.Title);
            Assert.DoesNotContain(Grey, Naming.Details);
        }

        [Fact]
        public void ANameGivenWithoutAnIllusionStaysPlain()
        {
            // The config turns on both markers and real names, yet a name given without any
            // illusion stays unmarked while the grey real-name line still follows it.
            Player player = Naming.Start("[Appearance]\nIllusion indicator = Both\nShow real names = true\n");
            Game.Enter("jallafen name set Dawn");
            Assert.Equal("Dawn", Naming.Title);
            ItemDrop drop = ItemDrop.DropItem(player.GetInventory().GetItemAt(0, 0), 1, Vector3.zero, Quaternion.identity);
            Assert.StartsWith("Dawn\n" + Grey + "\n", drop.GetHoverText());
        }

        // ItemNames.Set's rule for typed text: one clean line of at most 40 characters, the game's own name is no name.
        [Theory]
        [InlineData("jallafen name set    ", "Usage: jallafen name [right|left] [set <text>|own|look]", "Iron sword")]
        [InlineData("jallafen name set <b>Dawn</b>", "Iron sword (window item): Renamed to bDawn/b. Left out: < >.", "bDawn/b")]
        [InlineData("jallafen name set A  long   name of fifty characters, cut at forty", "Iron sword (window item): Renamed to A long name of fifty characters, cut at.", "A long name of fifty characters, cut at")]
        [InlineData("jallafen name set iron SWORD", "Iron sword (window item): No changes to apply.", "Iron sword")]
        public void TypedTextIsCleanedOrRefused(string line, string reply, string title)
        {
            // Worked example: the long line has its runs of spaces collapsed, is cut to its first
            // 40 characters, "A long name of fifty characters, cut at " with a final space, and
            // that space is trimmed to leave 39. Blank text gets the usage line, "<" and ">" are
            // dropped and named in the reply, and "iron SWORD" matches the game's own name despite
            // the case, so nothing changes.
            Naming.Start();
            Game.Enter(line);
            Assert.Equal(reply, Naming.Said);
            Assert.Equal(title, Naming.Title);
        }
    }
}
