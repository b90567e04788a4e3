/*
 * Tests what VisEquipment draws for equipped items, armor stands and other players' items that
 * wear a look. A look is written straight into an item's custom data by Wear, bypassing the window
 * in most tests. The result is read by Worn, which matches the first mesh under a joint against
 * the meshes of ObjectDB prefabs. Start builds a player body whose skinned mesh has separate hips
 * and head bones, plus hair and beard items. This lets the helmet test see a hidden head as a
 * changed body mesh and hidden hair or beard as a zero item hash read by Current through
 * reflection.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace JallaFen.Tests
{
    public class EquipmentTests
    {
        // The example's world with the leather helmet the inner hood takes its cloth from, and a player body with a head,
        // hair and a beard; the bronze helmet hides hair and beard.
        internal static Player Start(string config = null)
        {
            Player player = Game.Start(config);
            ObjectDB db = ObjectDB.instance;
            // The leather helmet is added because the inner hood takes its cloth from it.
            db.m_items.Add(World.Item("HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet, Skills.SkillType.None));
            ItemDrop.ItemData.SharedData helmet = db.GetItemPrefab("HelmetBronze").GetComponent<ItemDrop>().m_itemData.m_shared;
            // The bronze helmet now hides both hair and beard, so a look that shows them has to
            // undo this.
            helmet.m_helmetHideHair = helmet.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Hidden;
            db.UpdateRegisters();
            VisEquipment visual = player.GetComponent<VisEquipment>();
            // Head is parented under Hips, giving the skinned body two bones.
            Transform hips = new GameObject("Hips").transform, head = new GameObject("Head").transform;
            hips.SetParent(player.transform, false);
            head.SetParent(hips, false);
            // 70 vertices with two identity bind poses, one per bone.
            Mesh mesh = new Mesh { vertices = new Vector3[70], bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity } };
            // The first 40 vertices are weighted to bone 0 (hips) and the remaining 30 to bone 1
            // (head), so the head part can be cut out of the mesh by bone.
            mesh.boneWeights = Enumerable.Range(0, 70).Select(i => new BoneWeight { boneIndex0 = i < 40 ? 0 : 1, weight0 = 1 }).ToArray();
            // Indices 0 to 68 form 23 triangles.
            mesh.triangles = Enumerable.Range(0, 69).ToArray();
            SkinnedMeshRenderer body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
            body.transform.SetParent(player.transform, false);
            body.bones = new[] { hips, head };
            body.sharedMesh = mesh;
            // The body model and the player model entry share one mesh, so the helmet test can
            // compare against it to see whether the head was removed.
            visual.m_bodyModel = body;
            visual.m_models = new[] { new VisEquipment.PlayerModel { m_mesh = mesh } };
            // Hair and beard are set on Humanoid's private fields by reflection.
            AccessTools.Field(typeof(Humanoid), "m_hairItem").SetValue(player, "Hair5");
            AccessTools.Field(typeof(Humanoid), "m_beardItem").SetValue(player, "Beard3");
            return player;
        }

        internal static ItemDrop.ItemData Item(Humanoid owner, string prefab)
        {
            // First throws when the owner carries no item from that prefab.
            return owner.GetInventory().GetAllItems().First(item => item.m_dropPrefab.name == prefab);
        }

        // The stored look, as the illusion window writes it; no donor hides the model.
        internal static ItemDrop.ItemData Wear(ItemDrop.ItemData item, string donor)
        {
            string original = item.m_dropPrefab.name;
            // Either a no-look record or an appearance pointing from the item's own prefab to the
            // donor, encoded under the same key the illusion window writes.
            item.m_customData["lansaza.JallaFen.illusion.v1"] =
                (donor == null ? Appearance.NoLook(original) : new Appearance(original, donor, 0, 1, false, false)).Encode();
            return item;
        }

        // The item whose model is drawn first under the joint, "" when nothing is.
        internal static string Worn(Transform joint)
        {
            // Only the first MeshFilter under the joint counts.
            MeshFilter drawn = joint.GetComponentsInChildren<MeshFilter>().FirstOrDefault();
            if (!drawn) return "";
            // The search includes inactive children, and a drawn mesh that belongs to no ObjectDB
            // prefab reports "(no item's model)".
            GameObject prefab = ObjectDB.instance.m_items.FirstOrDefault(item =>
                item.GetComponentsInChildren<MeshFilter>(true).Any(model => model.sharedMesh == drawn.sharedMesh));
            return prefab ? prefab.name : "(no item's model)";
        }

        /// <summary>
        /// Reads a private int field of VisEquipment by name, such as the current hair or beard
        /// hash.
        /// </summary>
        static int Current(VisEquipment visual, string field) => (int)AccessTools.Field(typeof(VisEquipment), field).GetValue(visual);

        [Fact]
        public void ASwordWearingAnotherSwordsLookHoldsThatModelUntilTheIllusionIsRemoved()
        {
            Player player = Start();
            VisEquipment visual = player.GetComponent<VisEquipment>();
            player.EquipItem(Item(player, "SwordIron"));
            Game.Enter("hover 0 0", "press T");
            // With the window open, clicks the player's cell at (1,0) to take that item.
            foreach (InventoryElement element in InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>())
                if (element.m_pos.x == 1 && element.m_pos.y == 0) element.m_button.onClick.Invoke();
            AppearanceCellInput appearance = IllusionWindow.Root.GetComponentsInChildren<AppearanceCellInput>()[1];
            // Drops the taken item on the second appearance cell (index 1), which makes the bronze
            // sword the pending look.
            ExecuteEvents.Execute(appearance.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.dropHandler);
            Game.Enter("click Apply");
            Assert.Equal("SwordBronze", Worn(visual.m_rightHand));
            // Removing the illusion puts the iron sword's own model back in the hand.
            Game.Enter("click Remove");
            Assert.Equal("SwordIron", Worn(visual.m_rightHand));
        }

        /// <summary>
        /// Cases: a look follows the sword to its back joint when put away, a helmet with no donor
        /// draws nothing, a trophy look draws the trophy, and a sword's look on a helmet falls back
        /// to the helmet's own model.
        /// </summary>
        [Theory]
        [InlineData("SwordIron", "SwordBronze", false, "RightHand_Attach", "SwordBronze")]
        [InlineData("SwordIron", "SwordBronze", true, "BackOneHanded_attach", "SwordBronze")]
        [InlineData("HelmetBronze", null, false, "Helmet_attach", "")]
        [InlineData("HelmetBronze", "TrophyDeer", false, "Helmet_attach", "TrophyDeer")]
        [InlineData("HelmetBronze", "SwordBronze", false, "Helmet_attach", "HelmetBronze")]
        public void EachSlotDrawsTheLookOfTheItemIn(string item, string look, bool putAway, string joint, string drawn)
        {
            Player player = Start();
            player.EquipItem(Wear(Item(player, item), look));
            // HideHandItems moves the equipped sword to the back, which the second case checks.
            if (putAway) player.HideHandItems();
            Game.Enter("");
            Assert.Equal(drawn, Worn(player.GetComponentsInChildren<Transform>().First(child => child.name == joint)));
        }

        /// <summary>
        /// Cases: with no look nothing hides head, hair or beard; a trophy with no config hides all
        /// three; with the trophy marked for head, beard and hood, the head and beard show, hair
        /// stays hidden, and an inner hood is added.
        /// </summary>
        [Theory]
        [InlineData(null, "", true, true, true, false)]
        [InlineData("TrophyDeer", "", false, false, false, false)]
        [InlineData("TrophyDeer", "[Trophy head]\nTrophyDeer = true\n[Trophy beard]\nTrophyDeer = true\n[Trophy hood]\nTrophyDeer = true\n",
            true, false, true, true)]
        public void AHelmetsLookShowsOrHidesHeadHairAndBeardPerItsFit(string look, string config, bool head, bool hair, bool beard, bool hood)
        {
            Player player = Start(config);
            VisEquipment visual = player.GetComponent<VisEquipment>();
            Mesh whole = visual.m_bodyModel.sharedMesh;
            player.EquipItem(Wear(Item(player, "HelmetBronze"), look));
            Game.Enter("");
            // A removed head shows as a different shared mesh on the body model.
            Assert.Equal(head, visual.m_bodyModel.sharedMesh == whole);
            // A non-zero hash means that hair or beard item is drawn.
            Assert.Equal(hair, Current(visual, "m_currentHairItemHash") != 0);
            Assert.Equal(beard, Current(visual, "m_currentBeardItemHash") != 0);
            // The hood is found by its object name under the helmet instance.
            Assert.Equal(hood, visual.m_helmet.GetComponentsInChildren<Transform>().Any(child => child.name == "JallaFen inner hood"));
        }

        /// <summary>
        /// Cases: by default the other player's look shows; with seeothers off, a wearer id of 2
        /// shows the real iron sword while id 1 still shows the look.
        /// </summary>
        [Theory]
        [InlineData(true, 2L, "SwordBronze")]
        [InlineData(false, 2L, "SwordIron")]
        [InlineData(false, 1L, "SwordBronze")]
        public void AnotherPlayerIsSeenWithTheLookItPublished(bool seeOthers, long wearer, string drawn)
        {
            Start();
            Player other = new GameObject("Other player").AddComponent<Player>();
            other.SetPlayerID(wearer, "Other");
            // The wearer id is used as both the player id and the item's crafter id.
            other.GetInventory().AddItem("SwordIron", 1, 1, 0, wearer, "Other", new Vector2i(-1, -1));
            other.EquipItem(Wear(Item(other, "SwordIron"), "SwordBronze"));
            // Turns seeing other players' looks off through the console command.
            Game.Enter(seeOthers ? "" : "jallafen appearance seeothers off");
            Assert.Equal(drawn, Worn(other.GetComponent<VisEquipment>().m_rightHand));
        }

        [Fact]
        public void AnArmorStandShowsEachHeldItemsLookInItsOwnSlot()
        {
            Player player = Start();
            ObjectDB db = ObjectDB.instance;
            // Two shields and a second cape are added so each slot has an item and a donor of its
            // own kind.
            foreach (string name in new[] { "ShieldWood", "ShieldBanded" })
                db.m_items.Add(World.Item(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.None));
            db.m_items.Add(World.Item("CapeTrollHide", "$item_cape_trollhide", ItemDrop.ItemData.ItemType.Shoulder, Skills.SkillType.None));
            db.UpdateRegisters();
            // Renames the first child of both capes to "attach_skin".
            foreach (string cape in new[] { "CapeDeerHide", "CapeTrollHide" })
                db.GetItemPrefab(cape).transform.GetChild(0).name = "attach_skin";
            foreach (string name in new[] { "ShieldWood", "CapeDeerHide" })
                player.GetInventory().AddItem(name, 1, 1, 0, 1, "Viking", new Vector2i(-1, -1));
            // The stand needs a ZNetView on the same object.
            GameObject standObject = new GameObject("ArmorStand", typeof(ZNetView));
            ArmorStand stand = standObject.AddComponent<ArmorStand>();
            // Seven slots, one for each kind of item the stand takes here.
            foreach (VisSlot slot in new[] { VisSlot.Helmet, VisSlot.Chest, VisSlot.Legs, VisSlot.Shoulder, VisSlot.Utility, VisSlot.RightHand, VisSlot.Shield })
                stand.m_slots.Add(new ArmorStand.ArmorStandSlot { m_slot = slot });
            // Each UseItem hands an item that already wears a look to the stand and must succeed.
            Assert.True(stand.UseItem(player, Wear(Item(player, "HelmetBronze"), "TrophyDeer")));
            Assert.True(stand.UseItem(player, Wear(Item(player, "SwordIron"), "SwordBronze")));
            Assert.True(stand.UseItem(player, Wear(Item(player, "ShieldWood"), "ShieldBanded")));
            Assert.True(stand.UseItem(player, Wear(Item(player, "CapeDeerHide"), "CapeTrollHide")));
            Game.Enter("");
            VisEquipment visual = standObject.GetComponent<VisEquipment>();
            Assert.Equal("SwordBronze", Worn(visual.m_rightHand));
            Assert.Equal("TrophyDeer", Worn(visual.m_helmet));
            Assert.Equal("ShieldBanded", Worn(visual.m_leftHand));
            // The cape is read from the first entry of VisEquipment's private list of shoulder
            // instances, since it is not drawn under one joint field.
            Assert.Equal("CapeTrollHide", Worn(((List<GameObject>)AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances").GetValue(visual))[0].transform));
        }
    }
}
