/*
 * Tests that a look's icon can replace an item's own icon in the inventory slot and the hotkey
 * bar, that the donor-icons choice is kept, and that monster look icons are cached on disk. The
 * slot tests drive a fresh world through Game and the CollectionTests helpers and read sprites
 * back from the grid and the bar. The cache tests call IconDiskCache directly on temporary
 * folders. NextStart fakes a later session: it clears the icons in memory, puts a saved file back
 * with a fixed write time, and returns that time, which shows whether the collection reused the
 * file or wrote it again.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace JallaFen.Tests
{
    // Icons: a look's icon on the item wearing it, and monster look icons cached on disk.
    public class IconTests
    {
        /// <summary>
        /// The sprite that the prefab's own ItemData reports; Assert.Same compares references, so a
        /// slot passes only if it shows this very sprite object.
        /// </summary>
        static Sprite Icon(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.GetIcon();

        /// <summary>
        /// The toggle is found by object name under the inventory root, and Single throws unless
        /// exactly one exists, so the window must have built it.
        /// </summary>
        static Toggle DonorIcons() => InventoryGui.instance.m_inventoryRoot.GetComponentsInChildren<Toggle>().Single(t => t.name == "Use donor icons");

        /// <summary>
        /// The path the cache uses for this look in the diagonal layout, taken from
        /// IconDiskCache.FileName so the test follows whatever naming that method applies.
        /// </summary>
        static string IconFile => Path.Combine(MobLookIcons.CacheFolder, IconDiskCache.FileName("skeleton_sword_hildir", IconLayout.Diagonal));

        [Fact]
        public void ItemWearingALookShowsItsIconWhileDonorIconsAreOnAndTheChoiceIsKept()
        {
            CollectionTests.Start();
            // A hotkey bar is added to the scene so the test can check that its icon follows the
            // look as well as the grid slot does.
            HotkeyBar bar = new GameObject("HotkeyBar").AddComponent<HotkeyBar>();
            Game.Enter("hover 0 0", "press T", "click Collection");
            // A left click is sent to the bronze sword's collection cell through Unity's event
            // system, as a real click would be, and chooses that look for the iron sword at (0,
            // 0).
            ExecuteEvents.Execute(CollectionTests.Cell("$item_sword_bronze").m_button.gameObject, new PointerEventData(EventSystem.current)
                { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);
            Game.Enter("click Apply");
            Image slot = InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>()
                .Single(e => e.m_pos.x == 0 && e.m_pos.y == 0).m_icon;
            Image hotkey = bar.GetComponentsInChildren<Image>().First(i => i.name == "icon");
            // At this point the item wears the bronze look but still shows the iron sword's own
            // icon in both places.
            Assert.Same(Icon("SwordIron"), slot.sprite);
            Assert.Same(Icon("SwordIron"), hotkey.sprite);

            // Turning the toggle on switches both the slot and the hotkey bar to the bronze
            // sword's icon at once.
            Game.Enter("click Use donor icons");
            Assert.Same(Icon("SwordBronze"), slot.sprite);
            Assert.Same(Icon("SwordBronze"), hotkey.sprite);

            // Restart keeps the folder, so the toggle state saved in the first session must be
            // read back when the window is opened again.
            Game.Restart();
            Game.Enter("hover 0 0", "press T");
            Assert.True(DonorIcons().isOn);
        }

        [Fact]
        public void MonsterIconIsSavedLoadedOnTheNextStartAndCleared()
        {
            CollectionTests.Start(CollectionTests.Hildir);
            // The cache is cleared first so that opening the collection has to render the monster
            // look and write its file.
            Game.Enter("jallafen icons clear", "hover 0 0", "press T", "click Collection");
            Assert.True(File.Exists(IconFile));
            Assert.Contains("Monster icons: 1 saved", CollectionTests.Output("jallafen icons"));
            byte[] saved = File.ReadAllBytes(IconFile);

            // The empty action leaves the model as it was, so the restored file should be accepted
            // as it is and keep its stamped time.
            Assert.Equal(Written, NextStart(saved, () => { }));
            Assert.Contains("1 made or loaded this session", CollectionTests.Output("jallafen icons"));

            Assert.Contains("Deleted 1 saved monster icon", CollectionTests.Output("jallafen icons clear"));
            Assert.False(File.Exists(IconFile));
        }

        /// <summary>
        /// A fixed UTC time is stamped on the restored file; a rewrite gives the file the current
        /// time, so a different value read back means the icon was rendered again.
        /// </summary>
        static readonly DateTime Written = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // A later session: the icon file an earlier one saved is in the cache folder when the collection opens.
        static DateTime NextStart(byte[] saved, Action change)
        {
            CollectionTests.Start(CollectionTests.Hildir);
            Game.Enter("jallafen icons clear"); // a new session has no icons in memory
            Directory.CreateDirectory(MobLookIcons.CacheFolder);
            File.WriteAllBytes(IconFile, saved);
            // The stamp is set after the bytes are written, because writing would otherwise set
            // the time to now.
            File.SetLastWriteTimeUtc(IconFile, Written);
            // This runs after the file is in place but before the collection opens, so any model
            // change is what the cache compares the file against.
            change();
            Game.Enter("hover 0 0", "press T", "click Collection");
            return File.GetLastWriteTimeUtc(IconFile);
        }

        [Fact]
        public void SavedIconOfAModelThatChangedSinceIsRenderedAgain()
        {
            CollectionTests.Start(CollectionTests.Hildir);
            Game.Enter("jallafen icons clear", "hover 0 0", "press T", "click Collection");
            byte[] saved = File.ReadAllBytes(IconFile);
            // Doubling the scale of the sword prefab's attach node changes the model, so the file
            // saved for the old model must be rendered again and its time moves away from Written.
            Assert.NotEqual(Written, NextStart(saved, () =>
                ObjectDB.instance.GetItemPrefab("skeleton_sword_hildir").transform.Find("attach").localScale = new Vector3(2f, 2f, 2f)));
        }

        [Theory]
        [InlineData("fine")]
        [InlineData("truncated")]
        [InlineData("pixel")]
        [InlineData("key")]
        [InlineData("size")]
        [InlineData("magic")]
        public void CachedIconIsUsedOnlyWhenWholeAndMadeForTheSameKey(string damage)
        {
            // Each run uses a fresh folder, so no file left by an earlier run can be read.
            string path = Path.Combine(Path.GetTempPath(), "jallafen-tests", Guid.NewGuid().ToString("N"), "look_0.icon");
            // A 2 by 2 image at 4 bytes per pixel needs 16 bytes; the values 0 to 15 are all
            // different, so a misplaced byte would show in the comparison.
            byte[] pixels = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            Assert.True(IconDiskCache.Save(path, "key", 2, 2, pixels, out _));
            byte[] file = File.ReadAllBytes(path);
            // Truncated drops the last byte, pixel flips the low bit of the last byte, and magic
            // flips the low bit of the first byte.
            if (damage == "truncated") file = file.Take(file.Length - 1).ToArray();
            if (damage == "pixel") file[file.Length - 1] ^= 1;
            if (damage == "magic") file[0] ^= 1;
            File.WriteAllBytes(path, file);
            byte[] read = new byte[16];
            // The key and size cases keep the file intact but ask for a different key or a width
            // of 1 instead of 2.
            bool used = IconDiskCache.TryLoad(path, damage == "key" ? "other" : "key",
                damage == "size" ? 1 : 2, 2, read, out _);
            // Only the undamaged file with the matching key and size is used, and then the pixels
            // read must equal those saved.
            Assert.Equal(damage == "fine", used);
            if (used) Assert.Equal(pixels, read);
        }

        [Theory]
        [InlineData("skeleton_bow", "skeleton_bow2", 1, "skeleton_bow_1.icon")]
        [InlineData("a/b", "a:b", 0, "a_b_")]
        [InlineData("GoblinShaman_Staff_Feathers_and_more", "GoblinShaman_Staff_Feathers_and_less", 2, "GoblinShaman_Staff_Feathers_and_")]
        public void IconFileNameIsTheLookCleanedWithAHashWhenChanged(string look, string twin, int layout, string start)
        {
            // Example: "a/b" and "a:b" both clean to "a_b", so only the hash after "a_b_" tells
            // them apart, and the name still ends in "_0.icon".
            string name = IconDiskCache.FileName(look, (IconLayout)layout);
            Assert.StartsWith(start, name);
            Assert.EndsWith("_" + layout + ".icon", name);
            // If start is a whole file name, such as "skeleton_bow_1.icon", the result must equal
            // it exactly with no hash added; if start is only a prefix, the result must be longer.
            Assert.Equal(name.Length == start.Length, start.EndsWith(".icon"));
            // The two long looks share their first 32 characters, and the names must still differ.
            Assert.NotEqual(name, IconDiskCache.FileName(twin, (IconLayout)layout));
        }

        [Fact]
        public void ClearRemovesOnlyTheCacheOwnIconFiles()
        {
            string root = Path.Combine(Path.GetTempPath(), "jallafen-tests", Guid.NewGuid().ToString("N"), "JallaFen", "icons");
            // Two icon files, one in the "current" subfolder and one in an "older" subfolder, are
            // the cache's own.
            string[] own = { Path.Combine(root, "current", "a_0.icon"), Path.Combine(root, "older", "b_0.icon") };
            // A non-icon file inside "current" and an icon file lying directly in the root are
            // both expected to survive.
            string[] kept = { Path.Combine(root, "current", "notes.txt"), Path.Combine(root, "c_0.icon") };
            foreach (string file in own.Concat(kept))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "");
            }
            // The parent folder, which ends in "JallaFen" and not "icons", is refused: nothing is
            // deleted and the refusal comes back as an exception.
            Assert.Equal(0, IconDiskCache.Clear(Path.GetDirectoryName(root), "current", out Exception refused));
            Assert.NotNull(refused);
            Assert.Equal(2, IconDiskCache.Clear(root, "current", out Exception error));
            Assert.Null(error);
            Assert.All(own, file => Assert.False(File.Exists(file)));
            Assert.All(kept, file => Assert.True(File.Exists(file)));
            // The "older" folder is removed once its icon is gone, while "current" stays because
            // its text file remains.
            Assert.False(Directory.Exists(Path.Combine(root, "older")));
        }

        [Fact]
        public void OldDonorIconsSettingIsMigratedOnce()
        {
            Game.Start("[Appearance]\nUse donor icons = true\n");
            Assert.True(UiPreferences.UseDonorIcons);
            // The old entry is read into UiPreferences and then taken out of the .cfg file.
            Assert.DoesNotContain("Use donor icons", File.ReadAllText(Game.ConfigFile));

            // A later file with the old entry set to false leaves the preference true, so the old
            // entry is taken only once.
            Game.Restart("[Appearance]\nUse donor icons = false\n");
            Assert.True(UiPreferences.UseDonorIcons);
        }
    }
}
