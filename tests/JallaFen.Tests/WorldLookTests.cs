using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace JallaFen.Tests
{
    // Marks the objects made from the prefabs built here.
    public class Made : MonoBehaviour
    {
        /// <summary>
        /// Static across tests, so Start and Fire clear it; entries may be destroyed, hence the
        /// Unity null checks wherever it is read.
        /// </summary>
        internal static readonly List<GameObject> All = new List<GameObject>();
        /// <summary>
        /// Awake runs only on active objects, and the prefabs stay inactive, so only spawned copies
        /// are listed.
        /// </summary>
        void Awake() => All.Add(gameObject);
    }

    public class WorldLookTests
    {
        static GameObject Networked(string name)
        {
            GameObject made = new GameObject(name);
            // Inactive, so neither ZNetView nor Made wakes on the prefab itself.
            made.SetActive(false);
            made.AddComponent<ZNetView>();
            made.AddComponent<Made>();
            return made;
        }

        // A projectile prefab: a body (a mesh), an optional element effect, an optional networked hit effect.
        static GameObject Shot(string name, string body, string fx = null, GameObject hit = null)
        {
            GameObject shot = Networked(name);
            Projectile projectile = shot.AddComponent<Projectile>();
            ParticleEffectTests.Part(shot.transform, body, false);
            if (fx != null) ParticleEffectTests.Part(shot.transform, fx, true);
            // Unity's bool test on the prefab: no hit effect is set when none is given.
            if (hit) projectile.m_hitEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = hit } };
            return shot;
        }

        static GameObject Cloud(string name, string fx)
        {
            GameObject cloud = Networked(name);
            ParticleEffectTests.Part(cloud.transform, fx, true);
            return cloud;
        }

        static GameObject Shooter(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, GameObject shot, bool thrown = false)
        {
            GameObject prefab = ParticleEffectTests.Prefab(name, null, type, skill);
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Thrown spears fire from the secondary attack, everything else from the primary.
            Attack attack = thrown ? shared.m_secondaryAttack : shared.m_attack;
            attack.m_attackType = Attack.AttackType.Projectile;
            attack.m_attackProjectile = shot;
            attack.m_attackAnimation = "attack";
            if (skill == Skills.SkillType.ElementalMagic) shared.m_animationState = ItemDrop.ItemData.AnimationState.Staves;
            return prefab;
        }

        // The example's world with what the job needs: the swords' models, two spears, the bow, its fire arrows and
        // the Charred bow, the Staff of Embers and the Fuling shaman staff with their fireballs and explosions; the
        // player holds the Bronze sword, a Flint spear, the fire arrows in the quiver and (by dev command) the monster looks.
        static Player Start()
        {
            Player player = Game.Start();
            Made.All.Clear();
            GameObject scene = new GameObject("ZNetScene");
            // Kept inactive until its prefabs are added, so the scene's Awake registers both
            // explosions.
            scene.SetActive(false);
            ZNetScene znet = scene.AddComponent<ZNetScene>();
            GameObject embers = Cloud("fx_fireball_staff_explosion", "embers burst");
            GameObject green = Cloud("fx_goblinshaman_fireball_explode", "green burst");
            znet.m_prefabs.AddRange(new[] { embers, green });
            scene.SetActive(true);

            ParticleEffectTests.Part(ParticleEffectTests.Prefab("SwordBronze", null).transform.Find("attach"), "bronze blade", false);
            var spears = Skills.SkillType.Spears;
            var oneHanded = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            Shooter("SpearBronze", oneHanded, spears, Shot("bronzespear_projectile", "spear"), thrown: true);
            GameObject flint = Shot("spear_flint_projectile", "spear");
            // The flint head hangs under the spear body, so a flint spear shows both parts.
            ParticleEffectTests.Part(flint.transform.Find("spear"), "flint head", false);
            Shooter("SpearFlint", oneHanded, spears, flint, thrown: true);
            // The bow has no shot of its own: it shoots the fire arrows from the quiver.
            foreach (GameObject archery in new[] { Shooter("Bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, null),
                Shooter("ArrowFire", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.Bows, Shot("bow_projectile_fire", "arrow", "fire")) })
                archery.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "$ammo_arrows";
            Shooter("charred_bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, Shot("charred_bow_projectile", "charred arrow"));
            var twoHanded = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            var magic = Skills.SkillType.ElementalMagic;
            Shooter("StaffFireball", twoHanded, magic, Shot("staff_fireball_projectile", "fireball", "flames", embers));
            Shooter("GoblinShaman_Staff_Bones", twoHanded, magic, Shot("GoblinShaman_projectile_fireball", "green ball", "green flames", green))
                .transform.Find("attach").name = "attach_L_Hand";
            foreach (string item in new[] { "SpearBronze", "SpearFlint", "StaffFireball", "ArrowFire" })
                player.GetInventory().AddItem(item, 1, 1, 0, 1, "Viking", new Vector2i(-1, -1));
            player.EquipItem(Item(player, "ArrowFire"));
            // devcommands toggles, so it is entered only while cheats are off.
            if (!Console.instance.IsCheatsEnabled()) Game.Enter("devcommands");
            Game.Enter("jallafen unlock charred_bow", "jallafen unlock GoblinShaman_Staff_Bones");
            return player;
        }

        static ItemDrop.ItemData Item(Player player, string name) => player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == name);

        static ItemDrop.ItemData Wear(Player player, string item, string look)
        {
            ItemDrop.ItemData worn = Item(player, item);
            Assert.True(Illusions.ApplyAppearance(worn, ParticleEffects.Plain(look), ItemParticleMode.Donor, out string message), message);
            Game.Enter("");
            return worn;
        }

        // The shot an attack makes once it triggers.
        static GameObject Fire(Player player, ItemDrop.ItemData weapon, bool secondary = false)
        {
            while (player.InAttack()) Host.Step();
            player.EquipItem(weapon);
            Game.Enter("");
            // Cleared so only this attack's spawns are searched.
            Made.All.Clear();
            Assert.True(player.StartAttack(null, secondary));
            // Twenty frames carry the attack past its trigger, so the shot exists.
            for (int i = 0; i < 20; i++) Host.Step();
            return Made.All.Single(made => made && made.GetComponent<Projectile>());
        }

        // The parts drawn under an object: those shown, by name without "(Clone)".
        static List<string> Shown(GameObject root) =>
            root.GetComponentsInChildren<Renderer>(true)
                .Where(renderer => !renderer.forceRenderingOff && renderer.gameObject.activeInHierarchy
                    && (!(renderer is ParticleSystemRenderer) || renderer.GetComponent<ParticleSystem>().isPlaying))
                .Select(renderer => renderer.name.Replace("(Clone)", "")).OrderBy(name => name).ToList();

        [Fact]
        public void DropsSpearsShotsAndExplosionsWearTheLook()
        {
            Player player = Start();
            ItemDrop.ItemData sword = Wear(player, "SwordIron", "SwordBronze");
            player.DropItem(player.GetInventory(), sword, 1);
            Game.Enter("");
            // s_instances is private, so Harmony reads it; the one dropped sword must be the only
            // drop.
            ItemDrop drop = HarmonyLib.AccessTools.StaticFieldRefAccess<List<ItemDrop>>(typeof(ItemDrop), "s_instances").Single();
            Assert.Equal(new[] { "attach", "bronze blade" }, Shown(drop.gameObject));

            GameObject spear = Fire(player, Wear(player, "SpearBronze", "SpearFlint"), secondary: true);
            Assert.Equal(new[] { "flint head", "spear" }, Shown(spear));

            GameObject arrow = Fire(player, Wear(player, "Bow", "charred_bow"));
            Assert.Equal(new[] { "charred arrow", "fire" }, Shown(arrow));

            GameObject fireball = Fire(player, Wear(player, "StaffFireball", "GoblinShaman_Staff_Bones"));
            Assert.Equal(new[] { "green ball", "green flames" }, Shown(fireball));
            // A hit with no collider still spawns the hit effects, here the networked explosion.
            fireball.GetComponent<Projectile>().OnHit(null, Vector3.zero, false, Vector3.up);
            GameObject explosion = Made.All.Single(made => made && made.name.StartsWith("fx_fireball_staff_explosion"));
            Assert.Equal(new[] { "green burst" }, Shown(explosion));
            // Another client spawns the explosion from its ZDO and dresses it the same.
            GameObject seen = ZNetScene.instance.CreateObject(explosion.GetComponent<ZNetView>().GetZDO());
            Assert.Equal(new[] { "green burst" }, Shown(seen));

            // With projectiles off, new shots and explosions keep their own look.
            Game.Enter("jallafen appearance projectiles off");
            Assert.Equal(new[] { "arrow", "fire" }, Shown(Fire(player, Item(player, "Bow"))));
            fireball = Fire(player, Item(player, "StaffFireball"));
            Assert.Equal(new[] { "fireball", "flames" }, Shown(fireball));
            fireball.GetComponent<Projectile>().OnHit(null, Vector3.zero, false, Vector3.up);
            Assert.Equal(new[] { "embers burst" }, Shown(Made.All.Last(made => made && made.name.StartsWith("fx_fireball_staff_explosion"))));
        }

        static ParticleSystem Effect(GameObject root, string path) => root.transform.Find(path).GetComponent<ParticleSystem>();

        // The world rules, each case a fault a drop or a shot would show. An effect hidden under a look stops (else it
        // runs on unseen) where it can be played again as it would be, and comes back in step when the look goes.
        [Fact]
        public void HiddenEffectsStopAndComeBackByTheWorldRules()
        {
            Player player = Start();
            // With other players' looks hidden, a spear handed over must show its own spear.
            Game.Enter("jallafen appearance seeothers off");
            GameObject arrows = Item(player, "ArrowFire").m_shared.m_attack.m_attackProjectile;
            // The arrow's trail is in local space; the fire's trail and the sword's sparks are set
            // to world space.
            ParticleEffectTests.Part(arrows.transform.Find("arrow"), "trail", true);
            foreach (GameObject part in new[] { ParticleEffectTests.Part(arrows.transform.Find("fire"), "trail", true),
                ParticleEffectTests.Part(ObjectDB.instance.GetItemPrefab("SwordIron").transform.Find("attach"), "sparks", true) })
            {
                ParticleSystem.MainModule space = part.GetComponent<ParticleSystem>().main;
                space.simulationSpace = ParticleSystemSimulationSpace.World;
            }
            ParticleSystem.MainModule burst = Effect(ZNetScene.instance.GetPrefab("fx_fireball_staff_explosion"), "embers burst").main;
            // A burst that does not loop can only be played once, which is the one-shot case.
            burst.loop = false;

            // A drop lies still, so even its world-space sparks can stop.
            player.DropItem(player.GetInventory(), Wear(player, "SwordIron", "SwordBronze"), 1);
            Game.Enter("");
            Assert.False(Effect(HarmonyLib.AccessTools.StaticFieldRefAccess<List<ItemDrop>>(typeof(ItemDrop), "s_instances").Single().gameObject, "attach/sparks").isPlaying);

            // A spear that became another player's is read again when its data moves: theirs hidden, it shows its own look.
            GameObject spear = Fire(player, Wear(player, "SpearBronze", "SpearFlint"), secondary: true);
            Assert.Contains("flint head", Shown(spear));
            ZDO zdo = spear.GetComponent<ZNetView>().GetZDO();
            // Another owner and thrower are set on the spear's ZDO; the frame after lets the
            // changed data be read again.
            zdo.SetOwner(42L);
            zdo.Set("gnls.JallaFen.thrower".GetStableHashCode(), 2L);
            Game.Enter("");
            Assert.Equal(new[] { "spear" }, Shown(spear));

            // An explosion's look stays for good, so even its one-shot burst stops.
            GameObject fireball = Fire(player, Wear(player, "StaffFireball", "GoblinShaman_Staff_Bones"));
            fireball.GetComponent<Projectile>().OnHit(null, Vector3.zero, false, Vector3.up);
            Assert.False(Effect(Made.All.Single(made => made && made.name.StartsWith("fx_fireball_staff_explosion")), "embers burst").isPlaying);

            // A flying shot's trail stops in local space, not in world space, nor on a shot whose hit switches its effects
            // off; with the look gone it plays on in step with the fire.
            GameObject shot = Fire(player, Wear(player, "Bow", "charred_bow"));
            Assert.False(Effect(shot, "arrow/trail").isPlaying);
            Assert.True(Effect(shot, "fire/trail").isPlaying);
            // From here shots stay after a static hit, the case whose hit switches effects off, so
            // the trail keeps playing.
            arrows.GetComponent<Projectile>().m_stayAfterHitStatic = true;
            Assert.True(Effect(Fire(player, Item(player, "Bow")), "arrow/trail").isPlaying);
            Game.Enter("jallafen appearance projectiles off");
            // Turning the look off brings the hidden trail back on the shot already flying.
            Assert.True(Effect(shot, "arrow/trail").isPlaying);
            // The restored trail must be at the same time as the fire, to three places, not
            // restarted.
            Assert.Equal(Effect(shot, "fire").time, Effect(shot, "arrow/trail").time, 3);
        }

        // The shaman's look changes only the Staff of Embers' shot; another player's shot (its ZDO theirs, re-read
        // when its data moves) wears it only while "See illusions on other players" is on.
        [Theory]
        [InlineData("StaffIceShards", false, true, "ice shard")]
        [InlineData("StaffFireball", true, false, "fireball")]
        [InlineData("StaffFireball", true, true, "green ball")]
        public void ShotsWearTheLookOnlyFromTheirWeaponAndFromOthersWhenShown(string staff, bool another, bool seeOthers, string body)
        {
            Player player = Start();
            Shooter("StaffIceShards", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic, Shot("staff_iceshard_projectile", "ice shard"));
            player.GetInventory().AddItem("StaffIceShards", 1, 1, 0, 1, "Viking", new Vector2i(-1, -1));
            Game.Enter("jallafen appearance seeothers " + (seeOthers ? "on" : "off"));
            GameObject shot = Fire(player, Wear(player, staff, "GoblinShaman_Staff_Bones"));
            // Handing the ZDO to another owner and thrower makes the shot another player's, read
            // again on the next frame.
            if (another)
            {
                ZDO zdo = shot.GetComponent<ZNetView>().GetZDO();
                zdo.SetOwner(42L);
                zdo.Set("lansaza.JallaFen.thrower".GetStableHashCode(), 2L);
                Game.Enter("");
            }
            Assert.Contains(body, Shown(shot));
        }
    }
}
