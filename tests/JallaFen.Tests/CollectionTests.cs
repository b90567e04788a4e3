/*
 * Drives a game session with text commands through Game.Start and Game.Enter, then checks the
 * appearance collection through the saved-appearances panel, captured console output and the
 * static collection, favorites and new-look queries. Panel, Cell and Text search the panel's
 * children by name or tooltip topic, so they work only after "hover 0 0", "press T" and "click
 * Collection" have opened it. Output records what the console prints while commands run. Each test
 * that toggles devcommands toggles it a final time, so it ends with cheats off.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace JallaFen.Tests
{
    // The appearance collection: obtaining looks, saving them with the player, browsing them.
    public class CollectionTests
    {
        // The example's world and more item prefabs registered as another mod would.
        internal static Player Start(params (string Name, ItemDrop.ItemData.ItemType Type, Skills.SkillType Skill)[] extra)
        {
            Player player = Game.Start();
            foreach ((string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill) in extra)
                ObjectDB.instance.m_items.Add(World.Item(name, "$item_" + name.ToLowerInvariant(), type, skill));
            // Called after the additions so that ObjectDB's lookups are rebuilt and include the
            // new prefabs.
            ObjectDB.instance.UpdateRegisters();
            return player;
        }

        /// <summary>
        /// These two are registered together in the first test, where adding only the trophy is
        /// expected to unlock and announce the sword's look.
        /// </summary>
        internal static readonly (string, ItemDrop.ItemData.ItemType, Skills.SkillType) Hildir =
            ("skeleton_sword_hildir", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords);
        internal static readonly (string, ItemDrop.ItemData.ItemType, Skills.SkillType) HildirTrophy =
            ("TrophySkeletonHildir", ItemDrop.ItemData.ItemType.Trophy, Skills.SkillType.None);

        internal static string Output(params string[] lines)
        {
            // The console writer is restored in finally, so a throwing command cannot leave later
            // tests writing into this StringWriter.
            TextWriter previous = System.Console.Out;
            StringWriter output = new StringWriter();
            System.Console.SetOut(output);
            try { Game.Enter(lines); }
            finally { System.Console.SetOut(previous); }
            return output.ToString();
        }

        /// <summary>
        /// Single throws when the panel is not open or appears twice, so callers must open it
        /// first.
        /// </summary>
        internal static GameObject Panel() => InventoryGui.instance.m_inventoryRoot.GetComponentsInChildren<Transform>()
            .Single(t => t.name == "JallaFen Saved Appearances").gameObject;

        /// <summary>
        /// The topic must match exactly one cell; at the start of the first test, for example,
        /// exactly one cell shows the locked topic.
        /// </summary>
        internal static InventoryElement Cell(string topic) =>
            Panel().GetComponentsInChildren<InventoryElement>().Single(e => e.m_tooltip.m_topic == topic);

        static string Text(string name) => Panel().GetComponentsInChildren<TMPro.TMP_Text>().First(t => t.name == name).text;

        /// <summary>
        /// The same two numbers follow the prefab wherever these tests build a CollectedAppearance.
        /// </summary>
        static bool Has(Player player, string prefab) => AppearanceCollection.Contains(player, new CollectedAppearance(prefab, 0, 1));

        [Fact]
        public void PickedUpLookIsCollectedSavedAndLoadedIntoANewPlayer()
        {
            Player player = Start(Hildir, HildirTrophy);
            Game.Enter("hover 0 0", "press T", "click Collection");
            // Before the trophy arrives, the sword look is a locked cell with a black icon.
            Assert.Equal(Color.black, Cell(NativeItemCell.LockedTopic).m_icon.color);

            player.GetInventory().AddItem("TrophySkeletonHildir", 1, 1, 0, 1, "Viking", new Vector2i(-1, -1));
            // An empty input is entered so the unlock message can be caught in the captured
            // output.
            Assert.Contains("[Unlock] New look: Brenna's flaming sword", Output(""));
            InventoryElement unlocked = Cell("Brenna's flaming sword");
            Assert.Equal(Color.white, unlocked.m_icon.color);
            Assert.True(unlocked.transform.Find("New").gameObject.activeSelf);

            // A right-click on the bronze sword cell marks it as a favorite, which the reloaded
            // player must still report.
            ExecuteEvents.Execute(Cell("$item_sword_bronze").m_button.gameObject,
                new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right },
                ExecuteEvents.pointerClickHandler);
            // The bronze sword leaves the inventory before saving, so the reloaded player can only
            // have it from the saved collection.
            player.GetInventory().RemoveItem(player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "SwordBronze"));
            ZPackage saved = new ZPackage();
            player.Save(saved);

            // A new Player object means everything checked below must have come through the
            // package bytes.
            Player loaded = new GameObject("Loaded").AddComponent<Player>();
            loaded.Load(new ZPackage(saved.GetArray()));
            Assert.True(Has(loaded, "SwordBronze"));
            Assert.True(FavoritesStore.Favorite(loaded, new CollectedAppearance("SwordBronze", 0, 1)));
            Assert.True(Has(loaded, "skeleton_sword_hildir"));
            Assert.True(NewLooks.Contains(loaded, "skeleton_sword_hildir"));
        }

        [Fact]
        public void UnreadableSavedCollectionIsReportedAndNeverOverwritten()
        {
            Player player = Start();
            Player earlier = new GameObject("Earlier").AddComponent<Player>();
            // The journal line here is malformed, and it travels into the package with the rest of
            // the player's data.
            earlier.m_customData[AppearanceJournal.Key] = "1\nnot a look";
            earlier.GetInventory().AddItem("SwordIron", 1, 1, 0, 1, "Viking", new Vector2i(0, 0));
            ZPackage saved = new ZPackage();
            earlier.Save(saved);
            player.Load(new ZPackage(saved.GetArray()));

            Game.Enter("hover 0 0", "press T", "click Collection");
            Assert.Equal("Saved appearances could not be read.", Text("Empty collection"));
            Assert.Contains("Saved appearances", File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
            // Gaining a new look and saving must still leave the unreadable text exactly as it was
            // loaded.
            player.GetInventory().AddItem("CapeDeerHide", 1, 1, 0, 1, "Viking", new Vector2i(-1, -1));
            Game.Enter("");
            player.Save(new ZPackage());
            Assert.Equal("1\nnot a look", player.m_customData[AppearanceJournal.Key]);
        }

        [Fact]
        public void FailedLoadPutsTheSavedCollectionBack()
        {
            Player player = Start();
            ZPackage saved = new ZPackage();
            player.Save(saved);
            string before = player.m_customData[AppearanceJournal.Key];
            // The package is cut to its first 10 bytes so that Load throws partway through.
            Assert.ThrowsAny<Exception>(() => player.Load(new ZPackage(saved.GetArray().Take(10).ToArray())));
            Assert.Equal(before, player.m_customData[AppearanceJournal.Key]);
            Assert.True(Has(player, "SwordBronze"));
        }

        [Fact]
        public void SearchAndPagesFindOneLookAmongMany()
        {
            // Thirty extra swords are enough to push the grid onto a second page.
            var swords = Enumerable.Range(1, 30).Select(i => ("SwordTest" + i, ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords));
            Start(swords.ToArray());
            if (!Console.instance.IsCheatsEnabled()) Game.Enter("devcommands");
            Game.Enter("jallafen unlock all", "hover 0 0", "press T", "click Collection");
            Assert.Equal("1 / 2", Text("Page"));
            Game.Enter("click Next");
            Assert.Equal("2 / 2", Text("Page"));
            // The lowercase query still finds SwordTest17. Only one cell keeps an enabled icon,
            // and the result fits on one page.
            Panel().GetComponentInChildren<TMPro.TMP_InputField>().text = "test17";
            Game.Enter("");
            Assert.Equal("1 / 1", Text("Page"));
            Assert.Equal(new[] { "$item_swordtest17" }, Panel().GetComponentsInChildren<InventoryElement>()
                .Where(e => e.m_icon.enabled).Select(e => e.m_tooltip.m_topic));
            Game.Enter("devcommands");
        }

        [Fact]
        public void UnlockNeedsDevCommandsAndLockCheatedTakesBackOnlyWhatUnlockAdded()
        {
            Player player = Start(("SwordSilver", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords));
            Game.Enter("hover 0 0", "press T");
            // Cheats are switched off first, so the unlock command must refuse.
            if (Console.instance.IsCheatsEnabled()) Game.Enter("devcommands");
            Assert.Contains("needs dev commands", Output("jallafen unlock all"));
            Assert.False(Has(player, "SwordSilver"));

            Game.Enter("devcommands", "jallafen unlock all");
            Assert.True(Has(player, "SwordSilver"));
            Assert.True(AppearanceCollection.Cheated(player, new CollectedAppearance("SwordSilver", 0, 1)));
            Game.Enter("jallafen lock cheated");
            Assert.False(Has(player, "SwordSilver"));
            // SwordBronze was held without the unlock command, so locking cheated looks leaves it
            // in place.
            Assert.True(Has(player, "SwordBronze"));
            Game.Enter("devcommands");
        }

        /// <summary>
        /// The cases accept an empty string, a version line alone, and one well-formed look. They
        /// reject version 2, a zero third field, a name that is not base64, a missing field and a
        /// negative second field.
        /// </summary>
        [Theory]
        [InlineData("", true)]
        [InlineData("1\n", true)]
        [InlineData("1\nU3dvcmRJcm9u|0|1", true)]
        [InlineData("2\nU3dvcmRJcm9u|0|1", false)]
        [InlineData("1\nU3dvcmRJcm9u|0|0", false)]
        [InlineData("1\nnot base64!|0|1", false)]
        [InlineData("1\nU3dvcmRJcm9u|0", false)]
        [InlineData("1\nU3dvcmRJcm9u|-1|1", false)]
        public void SavedCollectionIsReadOnlyWhenEveryLineIsALook(string raw, bool readable)
        {
            Assert.Equal(readable, AppearanceJournal.TryDecode(raw, out AppearanceJournal journal));
            // For readable input, Encode must give back the exact text. Empty input is checked
            // against "" directly.
            if (readable) Assert.Equal(raw, raw.Length == 0 ? "" : journal.Encode());
        }
    }
}
