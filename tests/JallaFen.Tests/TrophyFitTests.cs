/*
 * Tests the trophy fit page of the illusion window. A trophy worn over a helmet is resized and
 * turned, previewed on the worn model, saved into the .cfg as seven comma-separated numbers and
 * read back on the next start. Start builds a world with a modded trophy beside Valheim's deer
 * trophy, and Choose selects a trophy the way a click on its cell does. Whether the page opens
 * depends on the vanilla and modded fitting switches. TrophyFit.With keeps values to their bounds
 * and steps, and TrophyFits gives each trophy its tuned default.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JallaFen.Tests
{
    public class TrophyFitTests
    {
        const string Modded = "TrophyFrostling";

        // EquipmentTests' world on Valheim's own ObjectDB (AxeStone among its items when it wakes), then another mod's
        // trophy registered; the player holds it and the deer trophy, and opens the window on the bronze helmet.
        static Player Start(string config = null)
        {
            Player player = EquipmentTests.Start(config);
            ObjectDB example = ObjectDB.instance;
            GameObject holder = new GameObject("ObjectDB");
            // The holder stays inactive until its items are in, so the new ObjectDB wakes with
            // Valheim's items and AxeStone already listed.
            holder.SetActive(false);
            ObjectDB db = holder.AddComponent<ObjectDB>();
            db.m_items.AddRange(example.m_items);
            db.m_items.Add(World.Item("AxeStone", "$item_axe_stone", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes));
            holder.SetActive(true);
            // The example's database is destroyed, so only the new one is left in the scene.
            Object.Destroy(example.gameObject);
            GameObject trophy = World.Item(Modded, "$item_trophy_frostling", ItemDrop.ItemData.ItemType.Trophy, Skills.SkillType.None);
            Transform model = trophy.transform.Find("attach");
            // Setting these vertices gives the modded trophy a mesh from (-.1, 0, -.1) to (.1, .2,
            // .1), which is 0.2 across on each axis.
            model.GetComponent<MeshFilter>().sharedMesh.vertices = new[] { new Vector3(-.1f, 0f, -.1f), new Vector3(.1f, .2f, .1f) };
            db.m_items.Add(trophy);
            // Registers again so the trophy added after the database woke is among its items.
            db.UpdateRegisters();
            foreach (string name in new[] { Modded, "TrophyDeer" })
                player.GetInventory().AddItem(name, 1, 1, 0, 1, "Viking", new Vector2i(-1, -1));
            player.EquipItem(EquipmentTests.Item(player, "HelmetBronze"));
            Game.Enter("hover 0 3", "press T");
            return player;
        }

        // The look chosen in the collection window, as a click on its cell chooses it.
        static void Choose(string trophy)
        {
            IllusionWindow.SelectAppearance(AppearanceCollection.Normalize(new CollectedAppearance(trophy, 0, 1)));
            Game.Enter("");
        }

        /// <summary>
        /// Returns null when no part has that name, which is how the tests tell that the fit page
        /// is closed.
        /// </summary>
        static T Find<T>(string name) where T : Component =>
            IllusionWindow.Root.GetComponentsInChildren<T>().FirstOrDefault(part => part.name == name);

        static Transform Worn(Player player) =>
            player.GetComponent<VisEquipment>().m_helmet.GetComponentsInChildren<Transform>().FirstOrDefault(part => part.name == "JallaFen trophy");

        [Fact]
        public void AFitChangedOnThePagePreviewsOnTheWornTrophyAndIsSavedForTheNextStart()
        {
            Player player = Start();
            Choose(Modded);
            Game.Enter("click Apply", "click Trophy fit page");
            Vector3 size = Worn(player).localScale;
            Game.Enter("click Increase Size", "click Increase Size");
            Find<Slider>("Yaw slider").value = 30f;
            Game.Enter("", "", "");
            // Two Increase Size clicks move the size from 100 to 102 percent, so the worn scale
            // grows by 1.02.
            Assert.Equal(size.x * 1.02f, Worn(player).localScale.x, 4);
            Assert.Equal(30f, Worn(player).localRotation.eulerAngles.y, 3);
            Assert.Equal("Previewing changes. Save fit to keep them.", Find<TMP_Text>("Fit status").text);
            Game.Enter("click Save trophy fit");
            string config = File.ReadAllText(Game.ConfigFile);
            // The values are saved in order: size 102, then zeros with yaw 30 in sixth place
            // (index 5), then a final 0.
            Assert.Contains(Modded + " = 102, 0, 0, 0, 0, 30, 0", config);
            // Reset puts the page back on the default fit; Revert then brings back the saved 102.
            Game.Enter("click Reset trophy fit", "", "", "");
            Assert.Equal(size.x, Worn(player).localScale.x, 4);
            Game.Enter("click Revert trophy fit", "", "", "");
            Assert.Equal(size.x * 1.02f, Worn(player).localScale.x, 4);
            Assert.Equal("Saved fit restored.", Find<TMP_Text>("Fit status").text);

            // The saved file's text starts a new game, and the page reads the fit back from it.
            Start(config);
            Choose(Modded);
            Game.Enter("click Trophy fit page");
            Assert.Equal("102%", Find<TMP_Text>("Value").text);
            Assert.Equal(30f, Find<Slider>("Yaw slider").value);
        }

        [Theory]
        [InlineData("TrophyDeer", "", false)]
        [InlineData("TrophyDeer", "[Illusion window]\nVanilla trophy fitting = true\n", true)]
        [InlineData(Modded, "", true)]
        [InlineData(Modded, "[Illusion window]\nModded trophy fitting = false\n", false)]
        public void TheFitPageOpensOnlyWhileFittingIsOnForThatTrophy(string trophy, string config, bool opens)
        {
            Start(config);
            Choose(trophy);
            Game.Enter("click Trophy fit page");
            // The deer is Valheim's trophy, so its page opens only with vanilla fitting switched
            // on; the modded trophy's page opens unless modded fitting is off.
            Assert.Equal(opens, Find<Transform>("Trophy fitting page") != null);
        }

        [Fact]
        public void TurningFittingOffClosesThePageAndDropsTheUnsavedPreview()
        {
            Player player = Start();
            Choose(Modded);
            Game.Enter("click Apply", "click Trophy fit page");
            Vector3 saved = Worn(player).localScale;
            Game.Enter("click Increase Size", "", "", "");
            // Switching modded fitting off while the page shows an unsaved size closes the page
            // and restores the saved scale.
            Plugin.ModdedTrophyFitting.Value = false;
            Game.Enter("", "", "");
            Assert.Null(Find<Transform>("Trophy fitting page"));
            Assert.Equal(saved.x, Worn(player).localScale.x, 4);
        }

        [Fact]
        public void AHandBrokenSavedFitCannotBeReadUntilSaveFitReplacesIt()
        {
            // The line has six values instead of seven, so the saved fit cannot be parsed.
            Start("[Trophy fitting]\n" + Modded + " = 102, 0, 0, 0, 0, 30\n");
            Choose(Modded);
            Game.Enter("click Trophy fit page");
            Assert.Equal("The saved fit could not be read. Save fit will replace it.", Find<TMP_Text>("Fit status").text);
            Game.Enter("click Save trophy fit");
            // The page held the default fit, so saving writes 100 and six zeros over the broken
            // line.
            Assert.Contains(Modded + " = 100, 0, 0, 0, 0, 0, 0", File.ReadAllText(Game.ConfigFile));
        }

        [Theory]
        [InlineData(0, 300f, 250f)]
        [InlineData(0, 10f, 25f)]
        [InlineData(1, .3f, .5f)]
        [InlineData(3, -31f, -30f)]
        [InlineData(5, 180.4f, 180f)]
        [InlineData(6, -200f, -180f)]
        public void EachFitValueStaysWithinItsBoundsOnItsStep(int index, float value, float kept)
        {
            // Worked cases: at index 0, 300 clamps to 250 and 10 rises to 25; at index 1, 0.3
            // lands on 0.5; at index 3, -31 becomes -30; at index 5, 180.4 snaps to 180; at index
            // 6, -200 clamps to -180.
            Assert.Equal(kept, TrophyFit.Default.With(index, value)[index]);
        }

        [Theory]
        [InlineData("TrophyNeck", "85, 0, -15, 0, -60, 0, 0", false, false)]
        [InlineData("TrophyDeer", "100, 0, 0, 0, 0, 0, 0", false, false)]
        [InlineData("TrophyGreydwarfShaman", "200, 0, 0, 0, 0, 0, 0", true, false)]
        [InlineData("TrophyGoblinShaman", "95, 0, -6, 22, -56, 0, 0", false, true)]
        [InlineData(Modded, "100, 0, 0, 0, 0, 0, 0", false, false)]
        public void ADefaultFitIsTheTrophysTunedPoseWithItsHoodAndHead(string trophy, string values, bool hood, bool head)
        {
            Start();
            TrophyFit fit = TrophyFits.DefaultFor(trophy);
            Assert.Equal(values, fit.Encode());
            // The beard is compared with the head's flag, so in every listed case the beard shows
            // exactly when the head does.
            Assert.Equal((hood, head, head), (fit.Hood, fit.ShowHead, fit.ShowBeard));
        }
    }
}
