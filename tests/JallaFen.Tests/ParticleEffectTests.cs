/*
 * Tests of which particle systems the right-hand model shows when the sword wears the bronze
 * sword's look under each ItemParticleMode, of what an illusioned item offers when dropped on the
 * Particles cell, and of why an effect is refused. Prefab and Part put a particle system or a mesh
 * under a prefab's "attach" node, making and registering a new prefab when the example has none by
 * that name. Wield sets up three effect prefabs, gives the player the flames item and equips the
 * iron sword. Wear applies the look and runs a frame, and Shown lists what plays.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace JallaFen.Tests
{
    public class ParticleEffectTests
    {
        // An item prefab (the example's, or a new one) whose model has, if named, a particle system.
        internal static GameObject Prefab(string name, string fx, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.OneHandedWeapon,
            Skills.SkillType skill = Skills.SkillType.Swords)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (!prefab)
            {
                // A new prefab gets the display key "$item_" plus the lower-cased name and is
                // added to the item list.
                prefab = World.Item(name, "$item_" + name.ToLowerInvariant(), type, skill);
                ObjectDB.instance.m_items.Add(prefab);
            }
            // The effect goes under the prefab's attach node, so every model made from the prefab
            // later carries it.
            if (fx != null) Part(prefab.transform.Find("attach"), fx, true);
            // Registers are rebuilt so that lookups by name also find prefabs added here.
            ObjectDB.instance.UpdateRegisters();
            return prefab;
        }

        // A part of a model: a particle system, or a drawn mesh.
        internal static GameObject Part(Transform parent, string name, bool particles)
        {
            GameObject node = new GameObject(name);
            node.transform.SetParent(parent, false);
            if (particles)
            {
                node.AddComponent<ParticleSystemRenderer>();
                node.AddComponent<ParticleSystem>();
                return node;
            }
            node.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            // A drawn part gets an empty mesh and a material whose shader is named "Custom/Piece".
            node.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader { name = "Custom/Piece" });
            return node;
        }

        // The example's player wielding the Iron sword (its own "iron glow"); the Bronze sword's look has "bronze sparks"
        // and a swing trail; the player also holds the Flames effect (SwordIronFire).
        static ItemDrop.ItemData Wield(Player player)
        {
            Prefab("SwordIron", "iron glow");
            // The swing trail sits on the bronze sword's attach node, beside its sparks.
            Prefab("SwordBronze", "bronze sparks").transform.Find("attach").gameObject.AddComponent<MeleeWeaponTrail>();
            Prefab("SwordIronFire", "flames");
            player.GetInventory().AddItem("SwordIronFire", 1, 1, 0, 1, "Viking", new Vector2i(-1, -1));
            // The sword is found by its prefab name rather than by slot, since the flames item was
            // added to the same inventory.
            ItemDrop.ItemData sword = player.GetInventory().GetAllItems().First(item => item.m_dropPrefab.name == "SwordIron");
            player.EquipItem(sword);
            Game.Enter("");
            return sword;
        }

        static bool Wear(ItemDrop.ItemData sword, ItemParticleMode mode, string effect = null)
        {
            // Plain wraps a prefab name as an effect choice; a null effect means none is chosen,
            // which only Selected mode needs.
            bool applied = Illusions.ApplyAppearance(sword, ParticleEffects.Plain("SwordBronze"), mode, out _,
                effect == null ? null : ParticleEffects.Plain(effect));
            Game.Enter("");
            return applied;
        }

        // The effects shown on the model in the player's right hand.
        static List<string> Shown(Player player) =>
            ParticleMotion.RightInstance(player.GetComponent<VisEquipment>()).GetComponentsInChildren<ParticleSystem>(true)
                .Where(system => system.isPlaying && !system.GetComponent<ParticleSystemRenderer>().forceRenderingOff)
                .Select(system => system.name).ToList();

        [Fact]
        public void SelectedEffectIsWornAndNoParticlesHidesThemKeepingTheSwingTrail()
        {
            Player player = Game.Start();
            ItemDrop.ItemData sword = Wield(player);
            Assert.True(Wear(sword, ItemParticleMode.Selected, "SwordIronFire"));
            // In Selected mode only the chosen flames play; neither the iron glow nor the bronze
            // sparks do.
            Assert.Equal(new[] { "flames" }, Shown(player));

            Assert.True(Wear(sword, ItemParticleMode.None));
            Assert.Empty(Shown(player));
            GameObject model = ParticleMotion.RightInstance(player.GetComponent<VisEquipment>());
            // No particles stops every system, but the look's swing trail stays enabled.
            Assert.True(model.GetComponentInChildren<MeleeWeaponTrail>().enabled);
        }

        // Automatic wears the look's particles, Original the item's own, No particles none.
        [Theory]
        [InlineData((int)ItemParticleMode.Donor, "bronze sparks")]
        [InlineData((int)ItemParticleMode.Original, "iron glow")]
        [InlineData((int)ItemParticleMode.None, null)]
        public void EachModeShowsItsParticles(int mode, string shown)
        {
            Player player = Game.Start();
            Assert.True(Wear(Wield(player), (ItemParticleMode)mode));
            // Donor plays the bronze sparks, Original the iron sword's own glow, and None leaves
            // the list empty.
            Assert.Equal(shown == null ? new string[0] : new[] { shown }, Shown(player));
        }

        // The Bronze sword wearing the Flames look, dropped on the Iron sword's Particles cell, offers the effect it shows.
        [Theory]
        [InlineData((int)ItemParticleMode.Donor, "flames")]
        [InlineData((int)ItemParticleMode.Original, "bronze sparks")]
        public void AnIllusionedItemDroppedOnTheParticlesCellOffersTheEffectItShows(int mode, string shown)
        {
            Player player = Game.Start();
            Wield(player);
            // The bronze sword at (1, 0) first wears the flames look under the given mode, and
            // that decides what it offers.
            Assert.True(Illusions.ApplyAppearance(player.GetInventory().GetItemAt(1, 0), ParticleEffects.Plain("SwordIronFire"), (ItemParticleMode)mode, out _));
            Game.Enter("hover 0 0", "press T");
            Window.Slot(1, 0);
            AppearanceCellInput particles = IllusionWindow.Root.GetComponentsInChildren<AppearanceCellInput>()[2];
            // The third AppearanceCellInput is the Particles cell; the bronze sword is picked up
            // and dropped there.
            ExecuteEvents.Execute(particles.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.dropHandler);
            Game.Enter("click Apply");
            // Under Donor it offers the flames it wears; under Original it offers its own bronze
            // sparks.
            Assert.Equal(new[] { shown }, Shown(player));
        }

        // An effect must be chosen, held, and fit the weapon.
        [Theory]
        [InlineData(null, "Choose a particle effect.")]
        [InlineData("SwordDyrnwyn", "You haven’t obtained this effect yet.")]
        [InlineData("AxeJotunBane", "Choose another one-handed sword.")]
        [InlineData("SwordIronFire", "")]
        public void EffectsNotChosenHeldOrFittingAreRefused(string effect, string reason)
        {
            Player player = Game.Start();
            ItemDrop.ItemData sword = Wield(player);
            // Dyrnwyn is registered but never given to the player, while the axe is given but uses
            // the axe skill.
            Prefab("SwordDyrnwyn", "dyrnwyn fire");
            Prefab("AxeJotunBane", "drip", skill: Skills.SkillType.Axes);
            player.GetInventory().AddItem("AxeJotunBane", 1, 1, 0, 1, "Viking", new Vector2i(-1, -1));
            // The call must succeed exactly when no reason is expected; only the flames, held and
            // made for a sword, pass.
            Assert.Equal(reason.Length == 0, Illusions.CanSelectParticles(sword, effect == null ? null : ParticleEffects.Plain(effect), out string refused));
            Assert.Equal(reason, refused);
        }
    }
}
