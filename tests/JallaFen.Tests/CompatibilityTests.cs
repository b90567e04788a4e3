/*
 * Tests how the mod behaves next to other mods: gear and windows registered through the static
 * Compatibility API, Epic Loot names, textures and effects, and container components. Each test
 * builds the example world with Game.Start or Start and drives it with Game.Enter input lines such
 * as "hover 5 0" or "click Apply". It then reads the outcome from item names, the illusion
 * window's state, the message hud and the held model. Each test that registers something with
 * Compatibility unregisters it in a finally block, so a failed assertion still leaves the
 * registries as they were. Argument checking runs through the Calls table: every named call must
 * throw an ArgumentException and leave Compatibility.Revision unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using EpicLoot;
using EpicLoot_UnityLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace JallaFen.Tests
{
    // Other mods: the public Compatibility API another mod calls, Epic Loot, and configuration windows.
    public class CompatibilityTests
    {
        [Fact]
        public void AnotherModsRegisteredWeaponTakesASwordsLook()
        {
            // Game.Start returns the example world's player; the two mod weapons go into free
            // cells (5,0) and (6,0).
            Player player = Game.Start();
            // Both weapons have SkillType.None, so registering them as Sword1H is what puts them
            // in one family and lets the sabre serve as a look for the blade.
            ItemDrop.ItemData blade = AddModWeapon(player, "ModBlade", 5);
            AddModWeapon(player, "ModSabre", 6);
            Compatibility.RegisterGear("ModBlade", GearKind.Sword1H);
            Compatibility.RegisterGear("ModSabre", GearKind.Sword1H);
            try
            {
                // Hovers the blade's cell at (5,0), opens the illusion window with T, then opens
                // the collection.
                Game.Enter("hover 5 0", "press T", "click Collection");
                // AddModWeapon builds the tooltip topic as "$item_" plus the lower-cased name, so
                // "ModSabre" gives "$item_modsabre".
                Choose("$item_modsabre");
                Game.Enter("click Apply");
                // The look name is checked on the blade, the item that was hovered, not on the
                // sabre whose look it took.
                Assert.Equal("[item_modsabre]", ItemNames.LookName(blade));
            }
            finally
            {
                // Both names are unregistered even when an assertion above fails.
                Compatibility.UnregisterGear("ModBlade");
                Compatibility.UnregisterGear("ModSabre");
            }
        }

        [Fact]
        public void WithEpicLootItsDisplayNameNamesTheItemAndAWornItemsDecoratedNameIsMarked()
        {
            // Epic Loot's plugin type is loaded before JallaFen, so both Epic Loot features should
            // be detected.
            Player player = Start(typeof(EpicLoot.EpicLoot));
            Assert.True(Features.Has(Feature.EpicLootNames) && Features.Has(Feature.EpicLootEffects));
            ItemDrop.ItemData sword = player.GetInventory().GetItemAt(0, 0);
            // The Epic Loot display name is stored on the item itself, so the illusion window has
            // a name from Epic Loot to show.
            sword.SaveMagicItem(new MagicItem { DisplayName = "Dragonfang" });
            Game.Enter("hover 0 0", "press T");
            Assert.Equal("Dragonfang", NamePlaceholder());
            // The decorated name is read before any look is applied and serves as the baseline for
            // the two checks below.
            string plain = sword.GetDecoratedName();
            Game.Enter("click Collection");
            Choose("$item_sword_bronze");
            Game.Enter("click Apply");
            // If MarkName returned its input unchanged, the next assertion would pass without a
            // look having any effect, so the mark must alter the name.
            Assert.NotEqual(plain, Presentation.MarkName(plain));
            Assert.Equal(Presentation.MarkName(plain), sword.GetDecoratedName());
        }

        [Fact]
        public void WithoutEpicLootItsNamesAreLeftToTheGame()
        {
            // The first start loads Epic Loot and the second does not, yet the feature flags still
            // hold, so the name shown follows the plugins loaded in this start rather than those
            // flags.
            Start(typeof(EpicLoot.EpicLoot));
            Player player = Start();
            Assert.True(Features.Has(Feature.EpicLootNames) && Features.Has(Feature.EpicLootEffects));
            player.GetInventory().GetItemAt(0, 0).SaveMagicItem(new MagicItem { DisplayName = "Dragonfang" });
            Game.Enter("hover 0 0", "press T");
            // Without Epic Loot the placeholder shows the game's own name for the sword, not the
            // stored "Dragonfang".
            Assert.Equal("Iron sword", NamePlaceholder());
        }

        // Epic Loot's texture and effect go on a magic sword's own model; a look's model takes neither, unless
        // its particles are the item's own (Original) or none (the effect then hidden).
        [Fact]
        public void WithEpicLootAMagicItemsTextureAndEffectFollowItsLook()
        {
            Player player = Start(typeof(EpicLoot.EpicLoot));
            ItemDrop.ItemData sword = player.GetInventory().GetItemAt(0, 0);
            sword.SaveMagicItem(new MagicItem { DisplayName = "Dragonfang" });
            player.EquipItem(sword);
            Game.Enter("");
            // With no look, both the texture and the effect show on the sword's own model.
            Assert.Equal((true, true), Shown(ItemParticleMode.Original, false));
            // Four cases as (texture, effect): a Donor look drops both, an Original look keeps
            // only the effect, and a None look hides the effect too.
            Assert.Equal((false, false), Shown(ItemParticleMode.Donor, true));
            Assert.Equal((false, true), Shown(ItemParticleMode.Original, true));
            Assert.Equal((false, false), Shown(ItemParticleMode.None, true));

            // The held model's Epic Loot texture, and its Epic Loot effect playing.
            (bool, bool) Shown(ItemParticleMode mode, bool look)
            {
                // Applies the bronze sword's plain look with the given particle mode and discards
                // the out message; look false leaves the sword as it is.
                if (look) Illusions.ApplyAppearance(sword, ParticleEffects.Plain("SwordBronze"), mode, out _, null);
                // Lets the change reach the held model before the right-hand instance is read.
                Game.Enter("");
                GameObject model = ParticleMotion.RightInstance(player.GetComponent<VisEquipment>());
                // Counts the texture as present when the first MeshRenderer's shared material has
                // _MainTex, and the effect only when a particle system named EpicLootFx is
                // playing, including inactive objects in the search, so a hidden effect counts as
                // not shown.
                return (model.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetTexture("_MainTex") != null,
                    Array.Exists(model.GetComponentsInChildren<ParticleSystem>(true), fx => fx.name == "EpicLootFx" && fx.isPlaying));
            }
        }

        // Another mod's window keeps the illusion window shut while it shows.
        [Theory]
        [InlineData("registered window")]
        [InlineData("configuration manager")]
        [InlineData("enchanting table")]
        public void AnotherWindowShowingKeepsTheWindowShut(string window)
        {
            // The registered callback reads the local `shown`, so Show can switch what it reports
            // without registering again.
            bool shown = false;
            Func<bool> registered = () => shown;
            // Loads both Epic Loot and the ConfigurationManager plug-in below, so all three kinds
            // of window exist in every case.
            Start(typeof(EpicLoot.EpicLoot), typeof(ConfigurationManager));
            Compatibility.RegisterBlockingWindow(registered);
            try
            {
                Show(window, true);
                Game.Enter("hover 0 0", "press T");
                Assert.False(IllusionWindow.IsOpen);
                // All three cases expect the same notice, whichever window is in the way.
                Assert.Equal("JallaFen: Close the enchanting table or configuration window first.", MessageHud.instance.m_messageCenterText.text);
                Show(window, false);
                // Once the other window is gone, the same key opens the illusion window.
                Game.Enter("press T");
                Assert.True(IllusionWindow.IsOpen);
            }
            finally { Compatibility.UnregisterBlockingWindow(registered); }

            void Show(string which, bool on)
            {
                // The configuration manager's flag is reached through Chainloader.PluginInfos by
                // its Guid; the enchanting table is shown on a new GameObject and hidden through
                // its static Hide.
                if (which == "registered window") shown = on;
                else if (which == "configuration manager") ((ConfigurationManager)Chainloader.PluginInfos[ConfigurationManager.Guid].Instance).DisplayingWindow = on;
                else if (on) EnchantingTableUI.Show(new GameObject("EnchantingTableUI"), null);
                else EnchantingTableUI.Hide();
            }
        }

        [Fact]
        public void ARegisteredProcessorsContainerRefusesTheWindowAtOnce()
        {
            Game.Start();
            // The chest carries both a Container and ModChest, so it can be told apart only by the
            // registered ModChest type.
            GameObject chest = new GameObject("ModChest");
            Container container = chest.AddComponent<Container>();
            chest.AddComponent<ModChest>();
            // While ModChest is registered only as storage, the window opens with this container
            // shown.
            Compatibility.RegisterStorageComponent(typeof(ModChest));
            try
            {
                InventoryGui.instance.Hide();
                InventoryGui.instance.Show(container, 1);
                Game.Enter("hover 0 0", "press T");
                Assert.True(IllusionWindow.IsOpen);
                // Closes the window again so the next press tests opening once more.
                Game.Enter("press T");
                // Registering the same type as a processor is accepted even though it is already
                // storage, and from then on the window is refused.
                Compatibility.RegisterProcessorComponent(typeof(ModChest));
                Game.Enter("press T");
                Assert.False(IllusionWindow.IsOpen);
                Assert.Equal("JallaFen: This container is not plain storage.", MessageHud.instance.m_messageCenterText.text);
                // Once ModChest is a processor, registering it as storage again throws
                // InvalidOperationException, not ArgumentException.
                Assert.Throws<InvalidOperationException>(() => Compatibility.RegisterStorageComponent(typeof(ModChest)));
            }
            finally
            {
                // Both registrations are removed, whichever of them took effect.
                Compatibility.UnregisterStorageComponent(typeof(ModChest));
                Compatibility.UnregisterProcessorComponent(typeof(ModChest));
            }
        }

        /// <summary>
        /// One bad call per name: a 161-character name for "long name", a scale of (1, 0, 1) for
        /// "zero scale", and a null name or window where ArgumentNullException is expected.
        /// </summary>
        private static readonly Dictionary<string, Action> Calls = new Dictionary<string, Action>
        {
            ["empty name"] = () => Compatibility.RegisterGear("", GearKind.Sword1H),
            ["blank name"] = () => Compatibility.RegisterGear("   ", GearKind.Sword1H),
            ["long name"] = () => Compatibility.RegisterGear(new string('x', 161), GearKind.Sword1H),
            ["control in name"] = () => Compatibility.RegisterModel("Mod\nBlade", ModelPurpose.Equipped, "attach"),
            ["control in moveset"] = () => Compatibility.RegisterGear("ModBlade", GearKind.Sword1H, "swing\t"),
            ["unregister bad name"] = () => Compatibility.UnregisterGear(null),
            ["unknown family"] = () => Compatibility.RegisterGear("ModBlade", GearKind.UnknownWeapon),
            ["undefined family"] = () => Compatibility.RegisterGear("ModBlade", (GearKind)999),
            ["absolute path"] = () => Compatibility.RegisterModel("ModBlade", ModelPurpose.Equipped, "/attach"),
            ["path leaves prefab"] = () => Compatibility.RegisterModel("ModBlade", ModelPurpose.Equipped, "attach/../.."),
            ["empty path segment"] = () => Compatibility.RegisterModel("ModBlade", ModelPurpose.Equipped, "attach//model"),
            ["zero scale"] = () => Compatibility.RegisterModel("ModBlade", ModelPurpose.Equipped, "attach", Vector3.zero, Vector3.zero, new Vector3(1, 0, 1)),
            ["infinite offset"] = () => Compatibility.RegisterModel("ModBlade", ModelPurpose.Equipped, "attach", Vector3.one * float.PositiveInfinity, Vector3.zero, Vector3.one),
            ["not a behaviour"] = () => Compatibility.RegisterStorageComponent(typeof(string)),
            ["bare MonoBehaviour"] = () => Compatibility.RegisterProcessorComponent(typeof(MonoBehaviour)),
            ["no window"] = () => Compatibility.RegisterBlockingWindow(null),
        };

        // Bad arguments throw ArgumentException, before anything is registered or changed.
        [Theory]
        [InlineData("empty name")]
        [InlineData("blank name")]
        [InlineData("long name")]
        [InlineData("control in name")]
        [InlineData("control in moveset")]
        [InlineData("unregister bad name")]
        [InlineData("unknown family")]
        [InlineData("undefined family")]
        [InlineData("absolute path")]
        [InlineData("path leaves prefab")]
        [InlineData("empty path segment")]
        [InlineData("zero scale")]
        [InlineData("infinite offset")]
        [InlineData("not a behaviour")]
        [InlineData("bare MonoBehaviour")]
        [InlineData("no window")]
        public void BadArgumentsThrowAndChangeNothing(string call)
        {
            // Revision is read before the call and compared after it, so even a partial
            // registration before the throw fails the test.
            int revision = Compatibility.Revision;
            // ThrowsAny also accepts subclasses such as ArgumentNullException and
            // ArgumentOutOfRangeException.
            Assert.ThrowsAny<ArgumentException>(Calls[call]);
            Assert.Equal(revision, Compatibility.Revision);
        }

        // A test mod's storage component, and a configuration manager plug-in with the window property such managers have.
        public sealed class ModChest : MonoBehaviour
        {
        }

        /// <summary>
        /// Declared as a BepInEx plugin under the Guid constant, so Chainloader.PluginInfos finds
        /// it by that key when it is passed to Start.
        /// </summary>
        [BepInPlugin(Guid, "Configuration Manager", "18.4")]
        public sealed class ConfigurationManager : BaseUnityPlugin
        {
            public const string Guid = "com.bepis.bepinex.configurationmanager";
            public bool DisplayingWindow { get; set; }
        }

        // The example's world with these mods loaded before JallaFen.
        private static Player Start(params Type[] mods) => Game.Start(null, mods);

        // A one-handed weapon with a sword's swing but no skill the game knows, in the player's inventory.
        private static ItemDrop.ItemData AddModWeapon(Player player, string name, int x)
        {
            // The display token is "$item_" plus the lower-cased name, e.g. "ModBlade" gives
            // "$item_modblade", which Choose later matches against a tooltip topic.
            GameObject prefab = World.Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.None);
            // Gives the weapon the longsword swing animation while its skill stays None.
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation = "swing_longsword";
            // The prefab is added to ObjectDB and the registers are rebuilt, so the AddItem call
            // below can find it by name.
            ObjectDB.instance.m_items.Add(prefab);
            ObjectDB.instance.UpdateRegisters();
            // Places the item at (x, 0) and returns it, so the caller can check its name later.
            return player.GetInventory().AddItem(name, 1, 1, 0, 1, "Viking", new Vector2i(x, 0));
        }

        // A click on the look of that item in the open collection window.
        private static void Choose(string item)
        {
            // Only cells under "JallaFen Saved Appearances" count, so a matching item in the
            // player's grid is never clicked; every matching cell gets a pointer click.
            foreach (InventoryElement cell in InventoryGui.instance.m_inventoryRoot.GetComponentsInChildren<InventoryElement>())
                if (cell.transform.parent.name == "JallaFen Saved Appearances" && cell.m_tooltip.m_topic == item)
                    cell.m_button.GetComponent<AppearanceCellInput>().OnPointerClick(new PointerEventData(EventSystem.current));
            // Lets the click take effect before the caller goes on.
            Game.Enter("");
        }

        // What the illusion window's name box shows when nothing is typed: the item's current name.
        private static string NamePlaceholder()
        {
            // Takes the first GuiInputField under the inventory root, which these tests treat as
            // the illusion window's name box.
            return InventoryGui.instance.m_inventoryRoot.GetComponentInChildren<GUIFramework.GuiInputField>().placeholder.GetComponent<TMP_Text>().text;
        }
    }
}
