/*
 * Changes the start lifetime and inherited velocity of particle systems on items in a player's
 * hands, scaling each by how fast the effect moves, and puts the captured values back when there
 * is nothing to adjust. Harmony postfixes feed a shared dictionary keyed by ParticleSystem:
 * AttachItem on a hand joint registers each system under the item with its current values, and the
 * hand-equip methods drop an item's systems once the hand holds a different object. A successful
 * StartAttack stamps the player's time in a weak per-player table, which Swinging reads to choose
 * the attack sliders over the normal ones. Tick measures each effect's speed from its change of
 * position over Time.deltaTime and writes the chosen fade and inertia into the system's modules.
 * Reattach restores and rebuilds the dictionary from what hands hold now, so changed settings take
 * effect on items already held.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace JallaFen
{
    // Fade and inertia for the particle effects on the weapons and torches that players hold.
    // Effects are learnt as equipment attaches them to a hand and forgotten as it takes them
    // away; every value changed here is Valheim's own again once the switch or sliders are off.
    internal static class ParticleMotion
    {
        // A swing's follow-through: how long after its attack ends a player still counts as swinging.
        internal const float FollowThrough = 0.35f;

        /// <summary>
        /// Reads VisEquipment's private hand instances; Reattach and the equip patches use these to
        /// find the object a hand holds now.
        /// </summary>
        internal static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        internal static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

        /// <summary>
        /// One registered particle system: its holder, the values captured when it was learnt, and
        /// the position and speed last measured by Tick.
        /// </summary>
        sealed class Effect
        {
            internal ParticleSystem System;
            internal Player Holder;
            // Valheim's own values, put back when nothing is adjusted.
            internal float Lifetime;
            internal bool Inherits;
            internal ParticleSystemInheritVelocityMode InheritMode;
            internal float InheritMultiplier;
            /// <summary>
            /// Set once Tick has written changed values; Restore does nothing while it is false, so
            /// a system that was never changed is not rewritten.
            /// </summary>
            internal bool Adjusted;
            /// <summary>
            /// Position at the previous Tick; Speed is derived from the distance moved since then.
            /// </summary>
            internal Vector3 Position;
            internal float Speed;
        }

        sealed class Swing
        {
            /// <summary>
            /// Negative infinity, so a player who has never been seen attacking is never within the
            /// follow-through.
            /// </summary>
            internal float Seen = float.NegativeInfinity;
        }

        /// <summary>
        /// Keyed by the system itself, so a system met by several attach calls is registered only
        /// once.
        /// </summary>
        static readonly Dictionary<ParticleSystem, Effect> effects = new Dictionary<ParticleSystem, Effect>();
        /// <summary>
        /// A weak table, so an entry does not keep its Player alive. Only Started creates entries,
        /// so players who have never started an attack have none.
        /// </summary>
        static readonly ConditionalWeakTable<Player, Swing> swings = new ConditionalWeakTable<Player, Swing>();

        /// <summary>
        /// Throws MissingMethodException or MissingFieldException when AttachItem, either
        /// hand-instance field (which must be typed GameObject) or Character.m_runSpeed is absent.
        /// It also looks up the two Humanoid methods that Swinging and the attack patch use.
        /// </summary>
        internal static void CheckContracts()
        {
            if (Native.Equipment.AttachItem == null) throw new MissingMethodException("VisEquipment.AttachItem");
            Native.Method(typeof(Humanoid), "StartAttack", typeof(Character), typeof(bool));
            Native.Method(typeof(Humanoid), "IsDrawingBow");
            foreach (string field in new[] { "m_rightItemInstance", "m_leftItemInstance" })
                if (AccessTools.Field(typeof(VisEquipment), field)?.FieldType != typeof(GameObject))
                    throw new MissingFieldException("VisEquipment." + field);
            if (AccessTools.Field(typeof(Character), "m_runSpeed") == null)
                throw new MissingFieldException("Character.m_runSpeed");
        }

        // Whether the player counts as in an attack: from the wind-up to the end of the
        // follow-through. Holding a bow drawn does not count; its shot does.
        internal static bool Swinging(Player player)
        {
            // A player with no entry has never started an attack here, so they count as not
            // swinging.
            if (!player || !swings.TryGetValue(player, out Swing swing)) return false;
            // While the attack runs, Seen is refreshed each call, so the follow-through counts
            // from the last moment of the attack. For example, if the attack is last seen at
            // t=10.0, the player is still swinging at 10.3 (0.3 ≤ 0.35) but not at 10.4.
            if (player.InAttack() && !player.IsDrawingBow())
            {
                swing.Seen = Time.time;
                return true;
            }
            return Time.time - swing.Seen <= FollowThrough;
        }

        internal static void Started(Humanoid attacker)
        {
            // Only players get an entry, and without one Swinging can never return true.
            if (attacker is Player player) swings.GetOrCreateValue(player).Seen = Time.time;
        }

        // Learns the effects under an item that equipment attached to a player's hand.
        internal static void Attached(VisEquipment visual, Transform joint, GameObject instance)
        {
            // Instances attached to any joint other than the two hands are ignored.
            if (!instance || !visual || (joint != visual.m_rightHand && joint != visual.m_leftHand)) return;
            Player holder = visual.GetComponent<Player>();
            if (!holder) return;
            // Passing true includes inactive children, so effects that are disabled at attach time
            // are learnt as well.
            foreach (ParticleSystem system in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                // A known system keeps its first captured values. Capturing again could record
                // values that Tick has already changed as if they were Valheim's.
                if (effects.ContainsKey(system)) continue;
                ParticleSystem.MainModule main = system.main;
                ParticleSystem.InheritVelocityModule inherit = system.inheritVelocity;
                // Position starts at the current spot, so the first Tick measures no jump.
                effects.Add(system, new Effect
                {
                    System = system,
                    Holder = holder,
                    Lifetime = main.startLifetimeMultiplier,
                    Inherits = inherit.enabled,
                    InheritMode = inherit.mode,
                    InheritMultiplier = inherit.curveMultiplier,
                    Position = system.transform.position
                });
            }
        }

        // Forgets the effects under an item that equipment takes away, Valheim's values restored.
        internal static void Detached(GameObject instance)
        {
            if (!instance) return;
            foreach (ParticleSystem system in instance.GetComponentsInChildren<ParticleSystem>(true))
                if (effects.TryGetValue(system, out Effect effect))
                {
                    // The values are restored before the entry is removed, because nothing would
                    // put them back afterwards.
                    Restore(effect);
                    effects.Remove(system);
                }
        }

        // Applies changed settings to the effects already held: each is restored and learnt anew.
        internal static void Reattach()
        {
            // All entries are restored before they are cleared, so the values Attached captures
            // again are the unadjusted ones.
            foreach (Effect effect in effects.Values) Restore(effect);
            effects.Clear();
            foreach (Player player in Player.GetAllPlayers())
            {
                VisEquipment visual = player ? player.GetComponent<VisEquipment>() : null;
                if (!visual) continue;
                // Attached ignores a null instance, so an empty hand adds nothing.
                Attached(visual, visual.m_rightHand, RightInstance(visual));
                Attached(visual, visual.m_leftHand, LeftInstance(visual));
            }
        }

        internal static void Tick()
        {
            if (effects.Count == 0) return;
            float delta = Time.deltaTime;
            // Dead entries are collected and removed after the loop, because removing them while
            // enumerating Values would throw.
            List<ParticleSystem> gone = null;
            foreach (Effect effect in effects.Values)
            {
                if (!effect.System || !effect.Holder)
                {
                    (gone ??= new List<ParticleSystem>()).Add(effect.System);
                    continue;
                }
                Vector3 position = effect.System.transform.position;
                // Speed is the distance moved divided by the frame time; for example, 0.1 m in
                // 0.02 s gives 5 m/s. A zero delta gives 0 instead of a division by zero.
                effect.Speed = delta > 0f ? (position - effect.Position).magnitude / delta : 0f;
                effect.Position = position;
                bool attack = Swinging(effect.Holder);
                int fade = Plugin.Adjusted(attack ? Plugin.AttackFade : Plugin.ParticleFade);
                int inertia = Plugin.Adjusted(attack ? Plugin.AttackInertia : Plugin.ParticleInertia);
                // With both sliders at zero, the entry is restored at once, so turning them off
                // gives back Valheim's values on the next Tick.
                if (fade == 0 && inertia == 0)
                {
                    Restore(effect);
                    continue;
                }
                // Uses the faster of the effect's own motion (such as an arm swinging) and the
                // holder's body velocity.
                float speed = Mathf.Max(effect.Speed, effect.Holder.GetVelocity().magnitude);
                // The floor of 0.01 keeps the division below finite when the run speed is zero or
                // negative.
                float sprint = Mathf.Max(effect.Holder.m_runSpeed, 0.01f);
                ParticleSystem.MainModule main = effect.System.main;
                // Fade scales with speed up to the run speed. For example, with Lifetime 2, fade
                // 50, speed 3 and run speed 6, the factor is 1 − 0.5 × 0.5, giving a lifetime of
                // 1.5. At or above the run speed a fade of 100 gives 0.
                main.startLifetimeMultiplier = effect.Lifetime * (1f - fade / 100f * Mathf.Clamp01(speed / sprint));
                ParticleSystem.InheritVelocityModule inherit = effect.System.inheritVelocity;
                // With inertia at zero but fade active, inheritance keeps the captured values
                // while the lifetime is still changed.
                if (inertia == 0)
                {
                    inherit.enabled = effect.Inherits;
                    inherit.mode = effect.InheritMode;
                    inherit.curveMultiplier = effect.InheritMultiplier;
                }
                else
                {
                    // Only newly born particles take the movement; they are never tied to it afterwards.
                    inherit.enabled = true;
                    inherit.mode = ParticleSystemInheritVelocityMode.Initial;
                    // The percentage becomes a multiplier, so 100 gives the full movement and 50
                    // gives half.
                    inherit.curveMultiplier = inertia / 100f;
                }
                effect.Adjusted = true;
            }
            if (gone != null)
                foreach (ParticleSystem system in gone) effects.Remove(system);
        }

        static void Restore(Effect effect)
        {
            // Entries that were never adjusted, or whose system is destroyed, are left alone.
            if (!effect.Adjusted || !effect.System) return;
            ParticleSystem.MainModule main = effect.System.main;
            main.startLifetimeMultiplier = effect.Lifetime;
            ParticleSystem.InheritVelocityModule inherit = effect.System.inheritVelocity;
            inherit.enabled = effect.Inherits;
            inherit.mode = effect.InheritMode;
            inherit.curveMultiplier = effect.InheritMultiplier;
            effect.Adjusted = false;
        }

        /// <summary>
        /// Status lines: the current settings, then one line per live effect comparing its present
        /// lifetime and inheritance with the captured values. A setting that is not bound prints as
        /// off or empty.
        /// </summary>
        internal static IEnumerable<string> Describe()
        {
            var lines = new List<string>
            {
                "particle adjustments=" + (Plugin.ParticleAdjustments != null && Plugin.ParticleAdjustments.Value ? "on" : "off")
                    + " fade=" + Plugin.ParticleFade?.Value + "% attack fade=" + Plugin.AttackFade?.Value
                    + "% inertia=" + Plugin.ParticleInertia?.Value + "% attack inertia=" + Plugin.AttackInertia?.Value + "%"
            };
            foreach (Effect effect in effects.Values)
            {
                // Dead entries are skipped here; Tick removes them.
                if (!effect.System || !effect.Holder) continue;
                ParticleSystem.MainModule main = effect.System.main;
                ParticleSystem.InheritVelocityModule inherit = effect.System.inheritVelocity;
                lines.Add("particle effect " + effect.System.name + " held by " + effect.Holder.GetPlayerName()
                    + (effect.Adjusted ? " adjusted" : " as Valheim's")
                    + ": speed " + effect.Speed.ToString("0.0") + " m/s, lifetime x" + main.startLifetimeMultiplier.ToString("0.###")
                    + " (Valheim's x" + effect.Lifetime.ToString("0.###") + "), inertia "
                    + (inherit.enabled ? inherit.mode + " x" + inherit.curveMultiplier.ToString("0.###") : "off")
                    + " (Valheim's " + (effect.Inherits ? effect.InheritMode + " x" + effect.InheritMultiplier.ToString("0.###") : "off") + ")");
            }
            return lines;
        }
    }

    // The start of an attack: from here its particles count as in an attack.
    [HarmonyPatch(typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) })]
    internal static class ParticleMotionPatch
    {
        static void Postfix(Humanoid __instance, bool __result)
        {
            // Only a start that the game accepted marks the player.
            if (__result) ParticleMotion.Started(__instance);
        }
    }

    // Equipment attaching an item to a joint: the effects of a held item are learnt.
    [HarmonyPatch(typeof(VisEquipment), "AttachItem",
        new[] { typeof(int), typeof(int), typeof(Transform), typeof(bool), typeof(bool), typeof(int) })]
    internal static class ParticleAttachStartPatch
    {
        static void Postfix(VisEquipment __instance, GameObject __result, object[] __args)
        {
            long start = DebugLog.Begin();
            // The third argument is the joint; if it is not a Transform, the cast gives null and
            // Attached ignores the call.
            ParticleMotion.Attached(__instance, __args[2] as Transform, __result);
            DebugLog.End(DebugLog.Hook.ParticleAttach, start);
        }
    }

    // Equipment changing what a hand holds: the effects of the item it takes away are forgotten.
    [HarmonyPatch]
    internal static class ParticleAttachStopPatch
    {
        /// <summary>
        /// One patch class covers both hand methods; Harmony takes its targets from this method.
        /// </summary>
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return Native.Method(typeof(VisEquipment), "SetRightHandEquipped", typeof(int), typeof(int));
            yield return Native.Method(typeof(VisEquipment), "SetLeftHandEquipped", typeof(int), typeof(int), typeof(int));
        }

        /// <summary>
        /// The method's name selects which hand's private field to read.
        /// </summary>
        static GameObject Held(VisEquipment visual, System.Reflection.MethodBase method) =>
            method.Name == "SetRightHandEquipped" ? ParticleMotion.RightInstance(visual) : ParticleMotion.LeftInstance(visual);

        static void Prefix(VisEquipment __instance, System.Reflection.MethodBase __originalMethod, out GameObject __state)
        {
            // Records what the hand holds before the call; Harmony hands __state to Postfix.
            __state = Held(__instance, __originalMethod);
        }

        static void Postfix(VisEquipment __instance, System.Reflection.MethodBase __originalMethod, GameObject __state)
        {
            long start = DebugLog.Begin();
            // Effects are forgotten only when the hand now holds a different object. If the old
            // instance is already destroyed, the check fails, and Tick later drops its entries.
            if (__state && !ReferenceEquals(Held(__instance, __originalMethod), __state)) ParticleMotion.Detached(__state);
            DebugLog.End(DebugLog.Hook.ParticleAttach, start);
        }
    }
}
