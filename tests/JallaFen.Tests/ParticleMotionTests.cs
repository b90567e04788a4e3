/*
 * Checks how a held item's particle effect is reshaped while the player moves fast or attacks: its
 * lifetime is scaled down and its particles take on part of the player's velocity. HoldFireSword
 * equips a sword carrying a "fire" effect and returns that effect. Body gives the player a
 * Rigidbody, and the tests set its velocity to run speed. Sliders are changed through the console,
 * and the effect's main and inheritVelocity modules are read after the game has stepped.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace JallaFen.Tests
{
    public class ParticleMotionTests
    {
        // A one-handed sword whose model carries a fire effect, held in the player's right hand.
        internal static ParticleSystem HoldFireSword(Player player)
        {
            ParticleEffectTests.Prefab("SwordIronFire", "fire");
            player.EquipItem(player.GetInventory().AddItem("SwordIronFire", 1, 1, 0, 1, "Viking", new Vector2i(-1, -1)));
            Game.Enter("");
            return ParticleMotion.RightInstance(player.GetComponent<VisEquipment>()).GetComponentInChildren<ParticleSystem>();
        }

        static Rigidbody Body(Player player)
        {
            Rigidbody body = player.gameObject.AddComponent<Rigidbody>();
            // Character keeps its body in the private m_body, so writing the new Rigidbody there
            // makes the velocity set on it the player's own.
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body")(player) = body;
            return body;
        }

        [Fact]
        public void HeldEffectFadesAndKeepsInertiaAtSpeedAndInAttacksThenIsValheimsAgain()
        {
            Player player = Game.Start();
            ParticleSystem fire = HoldFireSword(player);
            // The unscaled lifetime, read before any slider changes, is the base that every later
            // value is compared with.
            float lifetime = fire.main.startLifetimeMultiplier;
            Game.Enter("jallafen appearance attackfade 40", "jallafen appearance attackinertia 60");
            Body(player).velocity = new Vector3(player.m_runSpeed, 0f, 0f);
            Game.Enter("");
            // Only attackfade and attackinertia were changed, and outside an attack only the other
            // sliders apply. At run speed, their untouched values cut the lifetime to a quarter
            // and give a 0.15 multiplier on the initial velocity.
            Assert.Equal(lifetime * 0.25f, fire.main.startLifetimeMultiplier, 4);
            Assert.True(fire.inheritVelocity.enabled);
            Assert.Equal(ParticleSystemInheritVelocityMode.Initial, fire.inheritVelocity.mode);
            Assert.Equal(0.15f, fire.inheritVelocity.curveMultiplier, 4);

            Assert.True(player.StartAttack(null, false));
            Host.Step();
            // In the attack, attackfade 40 leaves 1 - 0.40 = 0.6 of the lifetime, and
            // attackinertia 60 gives a 0.6 multiplier.
            Assert.Equal(lifetime * 0.6f, fire.main.startLifetimeMultiplier, 4);
            Assert.Equal(0.6f, fire.inheritVelocity.curveMultiplier, 4);

            // With particles off, the effect is back to its prefab's own values: the full
            // lifetime, inheritance disabled and a multiplier of 0.
            Game.Enter("jallafen appearance particles off", "", "");
            Assert.Equal(lifetime, fire.main.startLifetimeMultiplier);
            Assert.False(fire.inheritVelocity.enabled);
            Assert.Equal(0f, fire.inheritVelocity.curveMultiplier);
            Assert.Contains(ParticleMotion.Describe(), line => line.Contains(" as Valheim's"));
        }

        // In an attack (its follow-through included) only the in-attack sliders apply, outside only the
        // others; holding a bow drawn is no attack.
        [Fact]
        public void InAttackAndOutsideAttackValuesNeverAdd()
        {
            Player player = Game.Start();
            ParticleSystem fire = HoldFireSword(player);
            float lifetime = fire.main.startLifetimeMultiplier;
            // Fade and inertia outside attacks are both 0, so running leaves the effect exactly as
            // it was.
            Game.Enter("jallafen appearance fade 0", "jallafen appearance inertia 0", "jallafen appearance attackfade 50");
            Body(player).velocity = new Vector3(player.m_runSpeed, 0f, 0f);
            Game.Enter("");
            Assert.Equal(lifetime, fire.main.startLifetimeMultiplier);
            Assert.False(fire.inheritVelocity.enabled);

            player.StartAttack(null, false);
            Host.Step();
            Assert.True(ParticleMotion.Swinging(player));
            // attackfade 50 halves the lifetime, while the attack inertia left at its own value
            // gives 0.15.
            Assert.Equal(lifetime * 0.5f, fire.main.startLifetimeMultiplier, 4);
            Assert.Equal(0.15f, fire.inheritVelocity.curveMultiplier, 4);

            while (player.InAttack()) Host.Step();
            // The follow-through after InAttack turns false still counts as swinging; thirty more
            // steps end it.
            Assert.True(ParticleMotion.Swinging(player));
            for (int i = 0; i < 30; i++) Host.Step();
            Assert.False(ParticleMotion.Swinging(player));
            Assert.Equal(lifetime, fire.main.startLifetimeMultiplier);
            Assert.False(fire.inheritVelocity.enabled);

            // A bow-draw attack with a draw time set stays InAttack while held, yet it is never a
            // swing.
            player.GetCurrentWeapon().m_shared.m_attack.m_bowDraw = true;
            AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime")(player) = 1f;
            player.StartAttack(null, false);
            for (int i = 0; i < 30; i++) Host.Step();
            Assert.True(player.InAttack());
            Assert.False(ParticleMotion.Swinging(player));
        }
    }
}
