/*
 * Swaps the look of thrown spears and dropped items for a cloned illusion model while leaving the
 * game's own prefabs untouched. Harmony patches on projectile setup and visual update, and on drop
 * load, start and destroy, call into WorldVisuals. WorldVisuals reads the wanted look from a
 * networked tag for spears or from the item data for drops, then clones a stripped model under the
 * native visual and places it. A VisualOverlay for each object saves and switches off the native
 * renderers, lights, light drivers and emitters, and Restore later writes the saved states back
 * and destroys the clone. Each redraw runs in the order Restore, build and Hide, then Settle in a
 * finally block, so emitters stopped by the previous overlay are either rewarmed and replayed or
 * forgotten.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace JallaFen
{
    /// <summary>
    /// Swaps what a world object looks like without touching its prefab. It hides the real renderers, lights and
    /// particle emitters so the native model cannot show through, and restores them switch by switch.
    /// </summary>
    internal sealed class VisualOverlay
    {
        // Renderers, lights and particles are remembered by reference and restored by reference.
        private readonly List<RenderState> renderers = new List<RenderState>();
        /// <summary>
        /// Lights that Hide switched off, each with its enabled flag from before.
        /// </summary>
        private readonly List<LightState> lights = new List<LightState>();
        private readonly List<ParticleLightState> particleLights = new List<ParticleLightState>();
        /// <summary>
        /// Ambient light driver behaviours that Hide disabled, each with its prior enabled flag.
        /// </summary>
        private readonly List<DriverState> drivers = new List<DriverState>();
        /// <summary>
        /// Systems stopped by the current overlay. Restore hands them to settling rather than
        /// playing them straight away.
        /// </summary>
        private readonly List<ParticleSystem> stopped = new List<ParticleSystem>();
        // When each stopped system started. A system that plays again is rewarmed from this instead of
        // replaying its life from birth.
        private Dictionary<ParticleSystem, float> origins;
        // Systems stopped by an overlay that has since been restored; Settle plays them again.
        private readonly List<ParticleSystem> settling = new List<ParticleSystem>();
        /// <summary>
        /// The clone's holder, set by the caller before Hide. Hide skips everything beneath it, and
        /// Restore destroys it.
        /// </summary>
        internal GameObject Root;

        /// <summary>Switches the native model's renderers, lights and particle systems off while a clone replaces
        /// them. With Original particles, ambient effects outside a glow are left running.</summary>
        internal void Hide(GameObject realVisual, ItemParticleMode mode, GameObject sourcePrefab = null, bool neverRestored = false, Projectile shot = null)
        {
            // In Original mode, lights, drivers and emitters are hidden only when they sit under a
            // glow. Renderers are kept only when they are ambient and outside a glow. In every
            // other mode all of them are hidden.
            bool ambient = mode == ItemParticleMode.Original;

            // Root for the upward walks in InGlow and for the name paths built by ExistsOnPrefab.
            Transform own = realVisual.transform;
            // Passing true includes inactive children, so parts that switch on later are already
            // hidden.
            foreach (Renderer renderer in realVisual.GetComponentsInChildren<Renderer>(true))
            {
                // Part of the replacement itself: switching it off would switch the replacement off.
                if (Root && renderer.transform.IsChildOf(Root.transform))
                    continue;
                // With a prefab given, only parts whose name path under the root also exists on
                // the prefab are touched; anything else keeps drawing.
                if (sourcePrefab && !ExistsOnPrefab(renderer.transform, own, sourcePrefab.transform))
                    continue;
                // Trail renderers are left alone.
                if (renderer is TrailRenderer)
                    continue;
                if (ambient && ParticleLayers.IsAmbientRenderer(renderer) && !InGlow(renderer.transform, own))
                    continue;
                // Hidden keeps the previous forceRenderingOff value, so Restore leaves a renderer
                // that was already forced off still off.
                renderers.Add(new RenderState { Renderer = renderer, Hidden = renderer.forceRenderingOff });
                renderer.forceRenderingOff = true;
            }
            foreach (MonoBehaviour monoBehaviour in realVisual.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Only ambient light drivers are disabled; every other behaviour keeps running.
                if (!ParticleLayers.IsAmbientLightDriver(monoBehaviour))
                    continue;
                if (ambient && !InGlow(monoBehaviour.transform, own))
                    continue;
                if (Root && monoBehaviour.transform.IsChildOf(Root.transform))
                    continue;
                if (sourcePrefab && !ExistsOnPrefab(monoBehaviour.transform, own, sourcePrefab.transform))
                    continue;
                // The prior enabled flag is saved before the driver is disabled, so Restore
                // returns it to exactly that state.
                drivers.Add(new DriverState { Driver = monoBehaviour, Enabled = monoBehaviour.enabled });
                monoBehaviour.enabled = false;
            }
            // Lights use the same glow, clone and prefab filters as the drivers above.
            foreach (Light light in realVisual.GetComponentsInChildren<Light>(true))
            {
                if (ambient && !InGlow(light.transform, own))
                    continue;
                if (Root && light.transform.IsChildOf(Root.transform))
                    continue;
                if (sourcePrefab && !ExistsOnPrefab(light.transform, own, sourcePrefab.transform))
                    continue;
                lights.Add(new LightState { Light = light, Enabled = light.enabled });
                light.enabled = false;
            }
            // Every hidden particle system has its light module switched off.
            ParticleSystem[] systems = realVisual.GetComponentsInChildren<ParticleSystem>(true);
            // Collects the systems whose light module this call switched off; StopHidden considers
            // stopping only these.
            HashSet<ParticleSystem> hidden = new HashSet<ParticleSystem>();
            foreach (ParticleSystem particle in systems)
            {
                if (ambient && !InGlow(particle.transform, own))
                    continue;
                if (Root && particle.transform.IsChildOf(Root.transform))
                    continue;
                if (sourcePrefab && !ExistsOnPrefab(particle.transform, own, sourcePrefab.transform))
                    continue;
                // LightsModule is a struct view onto the system, so setting enabled on this copy
                // changes the system itself.
                ParticleSystem.LightsModule lightsModule = particle.lights;
                particleLights.Add(new ParticleLightState { System = particle, Enabled = lightsModule.enabled });
                lightsModule.enabled = false;
                hidden.Add(particle);
            }
            // The full list of systems goes along so StopHidden can tell which hidden systems are
            // sub-emitters or decal systems of any other system, hidden or not.
            StopHidden(systems, hidden, neverRestored, shot);
        }

        /// <summary>
        /// Stops the hidden native emitters that would otherwise keep playing behind the clone. It remembers when
        /// each one started so that it can be rewarmed later. Nothing is stopped when a projectile's hit switches
        /// its own emitters off and the overlay will be restored.
        /// </summary>
        private void StopHidden(ParticleSystem[] all, HashSet<ParticleSystem> hidden, bool neverRestored, Projectile shot)
        {
            if (hidden.Count == 0)
                return;
            bool projectile = shot;
            // The hit rule is worked out from the projectile's stop-on-hit, stay-after-hit and
            // attach settings.
            bool hitCutsEmission = projectile && WorldVisualRules.HitSwitchesOff(shot.m_stopEmittersOnHit,
                shot.m_stayAfterHitStatic, shot.m_stayAfterHitDynamic,
                shot.m_attachToRigidBody || shot.m_attachToClosestBone);
            // An overlay that will never be restored still stops its emitters, even when the hit
            // would cut them.
            if (hitCutsEmission && !neverRestored)
                return;
            try
            {
                // One pass collects every system driven by another, instead of asking each hidden emitter about
                // every other one.
                HashSet<ParticleSystem> driven = new HashSet<ParticleSystem>();
                // Walks every system, not only the hidden ones, since a visible parent can drive a
                // hidden child.
                foreach (ParticleSystem parent in all)
                {
                    ParticleSystem.SubEmittersModule subEmitters = parent.subEmitters;
                    if (subEmitters.enabled)
                        for (int i = 0; i < subEmitters.subEmittersCount; i++)
                        {
                            ParticleSystem child = subEmitters.GetSubEmitterSystem(i);
                            // Empty sub-emitter slots are skipped.
                            if (child) driven.Add(child);
                        }
                    foreach (ParticleDecal decal in parent.GetComponents<ParticleDecal>())
                        if (decal.m_decalSystem) driven.Add(decal.m_decalSystem);
                }
                foreach (ParticleSystem particle in hidden)
                {
                    // A system destroyed since Hide gathered it is skipped.
                    if (!particle)
                        continue;
                    ParticleSystem.MainModule main = particle.main;
                    // Occupied is true when the system drives another system or carries a
                    // VortexParticles or WrapParticles component. Together with simulation space
                    // and distance emission, it feeds the rewarm decision.
                    bool occupied = Drives(particle, hidden, out bool shownHere) ||
                        particle.GetComponent<VortexParticles>() || particle.GetComponent<WrapParticles>();
                    bool rewarms = WorldVisualRules.Rewarms(projectile, main.simulationSpace == ParticleSystemSimulationSpace.Local,
                        DistanceEmission(particle), hitCutsEmission, occupied);
                    // A settling system was stopped by the previous overlay and not yet replayed.
                    // It is treated as playing below, even though it is stopped.
                    bool settled = settling.Contains(particle);
                    if (WorldVisualRules.StopsWhileHidden(particle.gameObject.activeInHierarchy && (particle.isPlaying || settled), main.loop, neverRestored,
                        main.stopAction == ParticleSystemStopAction.None, driven.Contains(particle),
                        particle.lights.enabled || shownHere, rewarms))
                    {
                        if (origins == null)
                            origins = new Dictionary<ParticleSystem, float>();
                        // Only the first start is recorded. A system stopped again by a later
                        // overlay keeps its original age. Example: Now 100 s and time 7.5 s give
                        // an origin of 92.5 s.
                        if (!origins.ContainsKey(particle))
                            origins[particle] = Now(main) - particle.time;
                        // A settling system is already stopped, so it only moves from the pending
                        // replay list to this overlay's stopped list, and Settle will not play it.
                        if (settled)
                            settling.Remove(particle);
                        else
                            particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                        stopped.Add(particle);
                    }
                }
            }
            catch (Exception error)
            {
                // Errors go to Plugin.WarnOnce and do not propagate into Hide. Systems handled
                // before the error stay stopped.
                Plugin.WarnOnce("Hidden effects", error);
            }
        }

        /// <summary>True when the system drives a sub-emitter or a decal system; shown tells whether one of them
        /// is not hidden.</summary>
        private static bool Drives(ParticleSystem system, HashSet<ParticleSystem> hidden, out bool shown)
        {
            // drives reports whether any sub-emitter or decal system exists. shown reports whether
            // at least one of them is not in the hidden set. Example: two children, one hidden,
            // gives true and true.
            bool drives = false;
            shown = false;
            ParticleSystem.SubEmittersModule subEmitters = system.subEmitters;
            if (subEmitters.enabled)
                for (int i = 0; i < subEmitters.subEmittersCount; i++)
                {
                    ParticleSystem child = subEmitters.GetSubEmitterSystem(i);
                    if (child)
                    {
                        drives = true;
                        shown |= !hidden.Contains(child);
                    }
                }
            foreach (ParticleDecal decal in system.GetComponents<ParticleDecal>())
                if (decal.m_decalSystem)
                {
                    drives = true;
                    shown |= !hidden.Contains(decal.m_decalSystem);
                }
            return drives;
        }

        /// <summary>True when the system emits by distance travelled.</summary>
        private static bool DistanceEmission(ParticleSystem system)
        {
            // Only the emission rate over distance is looked at; the rate over time is not
            // considered.
            ParticleSystem.MinMaxCurve rate = system.emission.rateOverDistance;
            switch (rate.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return rate.constant != 0f;
                case ParticleSystemCurveMode.TwoConstants:
                    return rate.constantMin != 0f || rate.constantMax != 0f;
                default:
                    // For curve modes a zero multiplier scales the curve to nothing, so such a
                    // system does not emit by distance.
                    return rate.curveMultiplier != 0f;
            }
        }

        /// <summary>
        /// Uses the same clock the system runs on, so origin and later readings are comparable.
        /// </summary>
        private static float Now(ParticleSystem.MainModule main)
        {
            return main.useUnscaledTime ? Time.unscaledTime : Time.time;
        }

        /// <summary>Simulates a stopped system forward to where it would be had it kept running.</summary>
        private void Rewarm(ParticleSystem system)
        {
            // Systems with no recorded origin are played from the start without a rewarm.
            if (origins == null || !origins.TryGetValue(system, out float origin))
                return;
            try
            {
                ParticleSystem.MainModule main = system.main;
                ParticleSystem.MinMaxCurve delay = main.startDelay;
                ParticleSystem.MinMaxCurve lifetime = main.startLifetime;
                // Taking the larger of constantMax and curveMultiplier gives an upper bound for
                // both constant and curve modes of delay and lifetime. WarmTime turns these and
                // the elapsed age into the seconds to simulate.
                float warm = WorldVisualRules.WarmTime(Now(main) - origin, Mathf.Max(delay.constantMax, delay.curveMultiplier),
                    Mathf.Max(lifetime.constantMax, lifetime.curveMultiplier), main.duration, main.simulationSpeed);
                if (warm > 0f)
                    system.Simulate(warm, false, true, true);
            }
            catch (Exception error)
            {
                Plugin.WarnOnce("Hidden effects", error);
            }
        }

        /// <summary>True when the node, or a parent of it below root, is a glow.</summary>
        private static bool InGlow(Transform node, Transform root)
        {
            // Walks from node up to, but not including, root. It stops at null when node is not
            // under root.
            for (; node && node != root; node = node.parent)
                if (ParticleLayers.IsGlow(node.gameObject))
                    return true;
            return false;
        }

        /// <summary>True when the component's path under root also exists on the prefab.</summary>
        private static bool ExistsOnPrefab(Transform component, Transform root, Transform prefab)
        {
            // The root always counts as present on the prefab.
            if (component == root)
                return true;
            string path = component.name;
            Transform parent = component.parent;
            // Builds a relative path such as "a/b/c" for a component on c under root/a/b.
            for (; parent && parent != root; parent = parent.parent)
                path = parent.name + "/" + path;
            // If the walk ran out before reaching root, the component is not under root and the
            // result is false. Otherwise the path is looked up relative to the prefab.
            return parent == root && prefab.Find(path);
        }

        /// <summary>Puts back exactly what Hide switched off and destroys the replacement.</summary>
        internal void Restore()
        {
            // Each null check skips components destroyed since Hide, writing back only to those
            // still alive.
            foreach (RenderState state in renderers)
                if (state.Renderer)
                    state.Renderer.forceRenderingOff = state.Hidden;
            foreach (LightState state in lights)
                if (state.Light)
                    state.Light.enabled = state.Enabled;
            foreach (ParticleLightState state in particleLights)
                if (state.System)
                {
                    ParticleSystem.LightsModule lightsModule = state.System.lights;
                    lightsModule.enabled = state.Enabled;
                }
            foreach (DriverState state in drivers)
                if (state.Driver)
                    state.Driver.enabled = state.Enabled;
            // Stopped systems are not played here. The caller's Settle, run after any new Hide,
            // either re-stops them or replays them.
            settling.AddRange(stopped);
            renderers.Clear();
            lights.Clear();
            particleLights.Clear();
            drivers.Clear();
            stopped.Clear();
            if (Root)
            {
                // Destroy takes effect at the end of the frame, so deactivating hides the clone at
                // once.
                Root.SetActive(false);
                UnityEngine.Object.Destroy(Root);
            }
            // Cleared so the next Hide does not filter against a holder that is being destroyed.
            Root = null;
        }

        /// <summary>Plays again, rewarmed, the systems a restore handed back; the rest are forgotten.</summary>
        internal void Settle()
        {
            if (settling.Count == 0)
                return;
            foreach (ParticleSystem particle in settling)
            {
                // Replays decides from whether the system is active in the hierarchy and already
                // playing.
                if (particle && WorldVisualRules.Replays(particle.gameObject.activeInHierarchy, particle.isPlaying))
                {
                    // Rewarm runs before Play so the system resumes at the age it would have
                    // reached.
                    Rewarm(particle);
                    particle.Play(false);
                }
                else
                {
                    // Dropping the origin means a later stop records a fresh start time. Replayed
                    // systems keep theirs.
                    origins?.Remove(particle);
                }
            }
            // Every settling system has been handled once, so the list is emptied.
            settling.Clear();
        }

        /// <summary>Hides only the body of a projectile: its meshes, trails and trail particles.</summary>
        internal void HideBody(GameObject realVisual, GameObject sourcePrefab, Projectile shot)
        {
            // Unlike Hide, this call leaves lights, light drivers and particle light modules
            // alone.
            Transform own = realVisual.transform;
            HashSet<ParticleSystem> hidden = new HashSet<ParticleSystem>();
            foreach (Renderer renderer in realVisual.GetComponentsInChildren<Renderer>(true))
            {
                if (Root && renderer.transform.IsChildOf(Root.transform))
                    continue;
                if (sourcePrefab && !ExistsOnPrefab(renderer.transform, own, sourcePrefab.transform))
                    continue;
                // Only mesh, skinned mesh and trail renderers are hidden, plus particle renderers
                // on an object named "trail".
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer || renderer is TrailRenderer ||
                      renderer is ParticleSystemRenderer && renderer.gameObject.name == "trail"))
                    continue;
                renderers.Add(new RenderState { Renderer = renderer, Hidden = renderer.forceRenderingOff });
                renderer.forceRenderingOff = true;
                // A hidden particle renderer's system goes to StopHidden. Its light module is not
                // switched off and is not saved.
                if (renderer is ParticleSystemRenderer && renderer.TryGetComponent(out ParticleSystem particle))
                    hidden.Add(particle);
            }
            if (hidden.Count > 0)
                StopHidden(realVisual.GetComponentsInChildren<ParticleSystem>(true), hidden, false, shot);
        }

        /// <summary>Clones the children of source under a new inactive holder, stripped of everything but looks.</summary>
        internal static GameObject CloneChildren(GameObject source, Transform parent)
        {
            if (!source)
                return null;
            // The holder starts inactive, so the instantiated children stay inactive and their
            // components do not wake up until Strip has removed the non-visual ones.
            GameObject clone = new GameObject("JallaFen cosmetic projectile");
            clone.SetActive(false);
            clone.transform.SetParent(parent, false);
            // The previous flag value is saved and put back in finally, so an exception cannot
            // leave it set.
            bool disabledInit = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                // Only the children are copied; components on the source root itself are not.
                foreach (Transform child in source.transform)
                    UnityEngine.Object.Instantiate(child.gameObject, clone.transform, false);
                Strip(clone, false);
                clone.SetActive(true);
                return clone;
            }
            catch
            {
                // On failure the half-built holder is destroyed and the exception goes on to the
                // caller.
                UnityEngine.Object.Destroy(clone);
                throw;
            }
            finally
            {
                ZNetView.m_forceDisableInit = disabledInit;
            }
        }

        /// <summary>Removes every component that is not part of the look, and switches particle collisions and
        /// triggers off.</summary>
        internal static void Strip(GameObject clone, bool keepSound)
        {
            // Gathered once, inactive objects included; entries destroyed during the loop are
            // skipped by the null check below.
            Component[] components = clone.GetComponentsInChildren<Component>(true);
            // Walks backwards, so components listed later on an object, which may depend on
            // earlier ones, are destroyed first.
            for (int i = components.Length - 1; i >= 0; i--)
            {
                Component component = components[i];
                // Trail renderers are removed before the general Renderer keep rule can spare
                // them.
                if (component is TrailRenderer)
                {
                    UnityEngine.Object.DestroyImmediate(component);
                    continue;
                }
                // Transforms, renderers, mesh filters, particle systems, lights and LOD groups are
                // kept.
                if (!component || component is Transform || component is Renderer || component is MeshFilter ||
                    component is ParticleSystem || component is Light || component is LODGroup)
                    continue;
                if (keepSound && (component is AudioSource || component is ZSFX))
                    continue;
                // Ambient light drivers stay, so the clone's lights keep whatever animation they
                // drive.
                if (component is MonoBehaviour behaviour && ParticleLayers.IsAmbientLightDriver(behaviour))
                    continue;
                if (component is MaterialManNotifier)
                    continue;
                UnityEngine.Object.DestroyImmediate(component);
            }
            foreach (ParticleSystem particle in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.CollisionModule collision = particle.collision;
                // With sound kept, collisions stay on but send no messages; otherwise collision is
                // switched off entirely.
                if (keepSound)
                    collision.sendCollisionMessages = false;
                else
                    collision.enabled = false;
                ParticleSystem.TriggerModule trigger = particle.trigger;
                trigger.enabled = false;
            }
        }

        /// <summary>Clones source under a new holder, styled for the variant and quality, with its ambient
        /// effects following the particle mode.</summary>
        internal static GameObject CloneRenderers(GameObject source, Transform parent, int variant, int quality, ItemParticleMode mode,
            bool particlesOnly = false, bool equipEffects = false, bool keepSound = false, bool activate = true,
            bool uniformScale = false)
        {
            if (!source)
                return null;
            // The inactive holder keeps the model's behaviours from waking before Strip runs.
            GameObject holder = new GameObject("JallaFen cosmetic model");
            holder.SetActive(false);
            holder.transform.SetParent(parent, false);
            bool disabledInit = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject model = UnityEngine.Object.Instantiate(source, holder.transform, false);
                // Local position and rotation are reset; the caller positions the holder
                // afterwards.
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                if (uniformScale)
                    model.transform.localScale = Vector3.one;
                model.SetActive(true);
                // The "equiped" child is switched on only when equip effects are asked for.
                if (equipEffects)
                {
                    Transform equipped = model.transform.Find("equiped");
                    if (equipped)
                        equipped.gameObject.SetActive(true);
                }
                // Style and quality setup runs before Strip, which would otherwise destroy these
                // components first.
                foreach (ItemStyle style in model.GetComponentsInChildren<ItemStyle>(true))
                    style.Setup(variant);
                foreach (ParticleIntensityScaler scaler in model.GetComponentsInChildren<ParticleIntensityScaler>(true))
                {
                    // Original values are cached before the quality level is applied.
                    scaler.CacheOriginalValues();
                    scaler.SetQuality(quality);
                }
                // Donor mode keeps the model's ambient effects; every other mode hides them.
                if (mode != ItemParticleMode.Donor)
                    ParticleLayers.HideAmbientEffects(model);
                if (particlesOnly)
                    ParticleLayers.AmbientEffectsOnly(model);
                Strip(model, keepSound);
                // The holder stays inactive when the caller asks not to activate it.
                holder.SetActive(activate);
                return holder;
            }
            catch
            {
                UnityEngine.Object.Destroy(holder);
                throw;
            }
            finally
            {
                ZNetView.m_forceDisableInit = disabledInit;
            }
        }

        /// <summary>
        /// Each state class pairs a component with its value from before Hide, so Restore can write
        /// that value back.
        /// </summary>
        private sealed class RenderState
        {
            internal Renderer Renderer;
            internal bool Hidden;
        }

        private sealed class LightState
        {
            internal Light Light;
            internal bool Enabled;
        }

        private sealed class ParticleLightState
        {
            internal ParticleSystem System;
            internal bool Enabled;
        }

        private sealed class DriverState
        {
            internal MonoBehaviour Driver;
            internal bool Enabled;
        }
    }

    /// <summary>
    /// Holds the per-object state and the redraw logic for thrown spears and dropped items.
    /// </summary>
    internal static class WorldVisuals
    {
        /// <summary>Tags a thrown spear with its thrower's illusion so that every player can draw it.</summary>
        internal static void PublishProjectile(Projectile projectile, Character owner, ItemDrop.ItemData item)
        {
            if (!Features.Has(Feature.Spears))
                return;
            // A state is made for every projectile, spear or not. SetUp marks that setup ran
            // locally, and clearing Zdo forces the next refresh to reread the tag.
            WorldState state = Projectiles.GetOrCreateValue(projectile);
            state.SetUp = true;
            state.Zdo = null;
            // Only spears thrown by a player, with a drop prefab, that count as the thrown item
            // get tagged.
            if (!(owner is Player thrower) || item?.m_dropPrefab == null || Classification.Of(item).Kind != GearKind.Spear || !SpearModels.IsThrownItem(projectile, item))
                return;
            ZNetView view = projectile.GetComponent<ZNetView>();
            // Only the owner of the network object writes the tag.
            if (!view || !view.IsValid() || !view.IsOwner())
                return;
            string raw = Illusions.Raw(item);
            // No tag is written unless the illusion resolves for the spear's own prefab hash.
            if (!Illusions.TryResolve(raw, item.m_dropPrefab.name.GetStableHashCode(), out _, out _))
                return;
            ZDO zdo = view.GetZDO();
            // The raw look string and the thrower's id travel with the ZDO, so other clients can
            // resolve the same look.
            zdo.Set(ProjectileKey, raw);
            zdo.Set(ThrowerKey, thrower.GetPlayerID());
            if (DebugLog.On)
                DebugLog.Write("spears", item.m_dropPrefab.name + " thrown with its illusion tagged for every player");
        }

        // Every player resolves a thrown spear, not only the thrower. Spears without the tag keep their own look.

        internal static void RefreshProjectile(Projectile projectile)
        {
            if (!Features.Has(Feature.Spears))
                return;
            WorldState state = Projectiles.GetOrCreateValue(projectile);
            // The network view is looked up once and cached.
            if (!state.View)
                state.View = projectile.GetComponent<ZNetView>();
            if (!state.View || !state.View.IsValid())
                return;
            ZDO zdo = state.View.GetZDO();
            state.SetUp = WorldVisualRules.SetUpHolds(state.SetUp, zdo.IsOwner());
            // Reads from the ZDO are skipped unless Rereads allows them; otherwise the cached
            // Stored and Thrower values are reused.
            bool reread = WorldVisualRules.Rereads(ReferenceEquals(state.Zdo, zdo), state.SetUp, state.DataRevision != zdo.DataRevision);
            string raw = reread ? zdo.GetString(ProjectileKey) : state.Stored;
            long thrower = reread ? zdo.GetLong(ThrowerKey) : state.Thrower;
            state.Zdo = zdo;
            state.DataRevision = zdo.DataRevision;
            // Returns early when the tag, the thrower, the visual revision, the projectile visual
            // and the local player are all unchanged.
            if (raw == state.Stored && thrower == state.Thrower && state.Revision == Plugin.VisualRevision &&
                ReferenceEquals(state.Visual, projectile.m_visual) && ReferenceEquals(state.LocalPlayer, Player.m_localPlayer))
                return;
            state.Stored = raw;
            state.Thrower = thrower;
            state.Visual = projectile.m_visual;
            state.LocalPlayer = Player.m_localPlayer;

            bool yours = Player.m_localPlayer && thrower == Player.m_localPlayer.GetPlayerID();
            // Another player's look is used only when SeeOthers is on; otherwise the empty string
            // leaves the native look.
            string effective = yours || Plugin.SeeOthers.Value ? raw : "";
            GameObject source;
            // The cached prefab is reused while the look and the revision are unchanged.
            if (state.Raw == effective && state.Revision == Plugin.VisualRevision)
                source = state.OriginalPrefab;
            else
                source = Appearance.TryParse(effective, out Appearance appearance) && ObjectDB.instance
                    ? ObjectDB.instance.GetItemPrefab(appearance.Original)
                    : null;
            GameObject nativeVisual = SpearModels.ProjectileModel(projectile, source);
            // Returns early when the resolved look and the native visual are unchanged, even if
            // the tag or player changed.
            if (state.Raw == effective && state.Revision == Plugin.VisualRevision &&
                state.NativeVisual == nativeVisual)
                return;

            // Tear the previous swap down first, then finish any settling.
            state.Overlay?.Restore();
            try
            {
                // State is saved before the checks, so a look that fails to resolve is not retried
                // on every update until something changes.
                state.Raw = effective;
                state.Revision = Plugin.VisualRevision;
                state.NativeVisual = nativeVisual;
                state.OriginalPrefab = source;
                GameObject illusionPrefab;
                // Each return here leaves the native look showing, since the previous overlay was
                // already restored.
                if (!nativeVisual || !Appearance.TryParse(effective, out Appearance wanted) ||
                    !Illusions.TryResolve(effective, wanted.Original.GetStableHashCode(), out _, out illusionPrefab) ||
                    Classification.Of(illusionPrefab).Kind != GearKind.Spear)
                    return;

                ModelPlan plan = VisualCapabilities.Thrown(illusionPrefab);
                if (plan == null)
                {
                    Plugin.WarnOnce($"Thrown model: {illusionPrefab.name}", new InvalidOperationException("No model resolved; keeping the original projectile appearance."));
                    return;
                }
                // The thrown model uses quality 0.
                GameObject parent = VisualOverlay.CloneRenderers(plan.Source, nativeVisual.transform, wanted.Variant, 0, wanted.ParticleMode,
                    equipEffects: false, activate: true);
                if (!parent)
                    return;

                if (state.Overlay == null)
                    state.Overlay = new VisualOverlay();
                // Root must be set before Hide so the clone's own parts are not hidden.
                state.Overlay.Root = parent;
                plan.Place(parent, projectile.transform, 1f);
                GameObject own = ParticleVisuals.AttachOwn(parent.transform, wanted, 0, equipEffects: false);
                // When the look brings its own particles, None hides every native emitter instead
                // of leaving ambient ones. The projectile is passed for the hit rule, with no
                // prefab filter.
                state.Overlay.Hide(nativeVisual, own ? ItemParticleMode.None : wanted.ParticleMode, null, neverRestored: false,
                    shot: projectile);
                ParticleVisuals.Attach(parent.transform, wanted, equipEffects: false);
                if (DebugLog.On)
                    DebugLog.Write("spears", $"drew {illusionPrefab.name} on a thrown {wanted.Original} (particles {wanted.ParticleMode})");
            }
            finally
            {
                // Runs even on early returns, so systems from the torn-down overlay are always
                // replayed or forgotten.
                state.Overlay?.Settle();
            }
        }

        /// <summary>
        /// The world item wears the same look as the carried item. ItemData is synced, so this runs for everyone.
        /// Nothing is redrawn while the look and the visual revision stay the same.
        /// </summary>
        internal static void RefreshDrop(ItemDrop drop)
        {
            if (!Features.Has(Feature.Drops))
                return;
            if (!drop || drop.m_itemData?.m_dropPrefab == null)
                return;

            string raw = Illusions.Raw(drop.m_itemData);
            // A drop with no look that was never tracked needs nothing. A tracked one continues,
            // so its old look can be removed.
            if (raw.Length == 0 && !Drops.TryGetValue(drop, out _))
                return;

            WorldState state = Drops.GetOrCreateValue(drop);
            if (state.Raw == raw && state.Revision == Plugin.VisualRevision)
                return;

            // Raw and Revision are updated before the try, so a failed redraw is not repeated
            // until the look or revision changes.
            state.Overlay?.Restore();
            state.Raw = raw;
            state.Revision = Plugin.VisualRevision;
            try
            {
                // A look that does not resolve, or a hidden look, leaves the native model showing
                // and stops the drop from being redrawn on revision changes.
                if (!Illusions.TryResolve(raw, drop.m_itemData.m_dropPrefab.name.GetStableHashCode(), out Appearance appearance, out GameObject illusionPrefab) ||
                    appearance.Hidden)
                {
                    KnownDrops.Remove(drop);
                    return;
                }
                ModelPlan plan = VisualCapabilities.Dropped(illusionPrefab);
                if (plan == null)
                    return;

                // The model is cloned, never reparented, so this redraw can also put the original back when the
                // look leaves the item.
                GameObject appearanceClone = VisualOverlay.CloneRenderers(plan.Source, drop.transform, appearance.Variant, drop.m_itemData.m_quality,
                    appearance.ParticleMode, equipEffects: false, activate: true);
                if (!appearanceClone)
                    return;

                if (state.Overlay == null)
                    state.Overlay = new VisualOverlay();
                state.Overlay.Root = appearanceClone;
                // Fit returns a scale factor for the illusion against the original item, and a
                // slide distance along forward for the grip.
                float fit = MobLookVisuals.Fit(illusionPrefab, MobLookVisuals.Original(appearance.Original), out float slide);
                plan.Place(appearanceClone, drop.transform, fit);
                Transform hand = DropHand(appearanceClone.transform, illusionPrefab, plan, fit, slide);
                GameObject own = ParticleVisuals.AttachOwn(appearanceClone.transform, appearance, drop.m_itemData.m_variant,
                    equipEffects: false, hand: hand);
                // The drop prefab is the filter, so only parts that also exist on the prefab are
                // hidden.
                state.Overlay.Hide(drop.gameObject, own ? ItemParticleMode.None : appearance.ParticleMode, drop.m_itemData.m_dropPrefab);
                ParticleVisuals.Attach(appearanceClone.transform, appearance, equipEffects: false, hand: hand);
                // Only drops that finished a redraw are tracked for later revision changes.
                KnownDrops.Add(drop);
            }
            finally
            {
                state.Overlay?.Settle();
            }
        }

        /// <summary>Places the grip of a weapon look on the dropped model. The grip comes from the donor's
        /// equipped model rule and is only built when the plan uses that model and has no rule of its own.</summary>
        private static Transform DropHand(Transform model, GameObject donor, ModelPlan plan, float fit, float slide)
        {
            // Any failed check returns null, and the look is drawn without a grip.
            if (!donor || !MobLooks.IsWeaponLook(donor.name) || plan.Rule != null || fit <= 0f ||
                !Compatibility.Model(donor.name, ModelPurpose.Equipped, out Compatibility.ModelRule rule))
                return null;
            Transform source = donor.transform.Find(rule.Path);
            if (!source || plan.Source != source.gameObject)
                return null;
            Transform hand = new GameObject("JallaFen hand").transform;
            hand.SetParent(model, false);
            // The inverse of the rule's rotation undoes the equipped rotation on the model.
            Quaternion rotation = Quaternion.Inverse(Quaternion.Euler(rule.Rotation));
            hand.localRotation = rotation;
            // The grip sits at the rule offset, moved back by slide along forward, mapped through
            // the inverse rotation and negated.
            hand.localPosition = -(rotation * (rule.Offset - Vector3.forward * slide));
            // Dividing by fit cancels the model's scale. Example: fit 0.5 gives a local scale of
            // 2.
            hand.localScale = Vector3.one / fit;
            return hand;
        }

        internal static void Forget(ItemDrop drop)
        {
            KnownDrops.Remove(drop);
        }

        /// <summary>Redraws every known drop and forgets those that are gone.</summary>
        internal static void RefreshKnownDrops()
        {
            // Iterates over a copy, since RefreshDrop and the removal below change KnownDrops.
            foreach (ItemDrop drop in new List<ItemDrop>(KnownDrops))
            {
                if (drop)
                {
                    try
                    {
                        RefreshDrop(drop);
                    }
                    catch (Exception e)
                    {
                        Plugin.WarnOnce("Dropped appearance", e);
                    }
                }
                else
                {
                    // A destroyed drop is still a live key in the set, so it can be removed here.
                    KnownDrops.Remove(drop);
                }
            }
        }

        // Weak-keyed, so collected projectiles and drops release their entries.
        private static readonly ConditionalWeakTable<Projectile, WorldState> Projectiles = new ConditionalWeakTable<Projectile, WorldState>();
        private static readonly ConditionalWeakTable<ItemDrop, WorldState> Drops = new ConditionalWeakTable<ItemDrop, WorldState>();

        // Drops redrawn on version changes while they sit in the world; an entry is removed once its drop is gone.
        private static readonly HashSet<ItemDrop> KnownDrops = new HashSet<ItemDrop>();

        /// <summary>
        /// Stable hashes give every client the same ZDO keys.
        /// </summary>
        private static readonly int ProjectileKey = "gnls.JallaFen.spear.v1".GetStableHashCode();
        private static readonly int ThrowerKey = "gnls.JallaFen.thrower".GetStableHashCode();

        /// <summary>
        /// Per-object cache. Raw, Revision, NativeVisual and OriginalPrefab describe the last drawn
        /// look. View through LocalPlayer and SetUp serve the spear tag reads, and Overlay owns the
        /// current swap.
        /// </summary>
        private sealed class WorldState
        {
            internal string Raw;
            internal GameObject NativeVisual;
            internal GameObject OriginalPrefab;
            internal int Revision = -1;
            internal ZNetView View;
            internal ZDO Zdo;
            internal uint DataRevision;
            internal string Stored;
            internal long Thrower;
            internal GameObject Visual;
            internal Player LocalPlayer;
            internal bool SetUp;
            internal VisualOverlay Overlay;
        }
    }

    /// <summary>
    /// Tags a thrown spear with its illusion as soon as the projectile is set up.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup), typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData))]
    internal static class SpearSetupPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            long started = DebugLog.Begin();
            // Exceptions are caught so a failure here never breaks the game's Setup; the timing
            // always ends in finally.
            try { WorldVisuals.PublishProjectile(__instance, owner, item); return; }
            catch (Exception exception) { Plugin.WarnOnce("Spear publication", exception); return; }
            finally { DebugLog.End(DebugLog.Hook.Spears, started); }
        }
    }

    /// <summary>Keeps a thrown spear's look in step with its projectile visual.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Projectile), "UpdateVisual")]
    internal static class SpearVisualPatch
    {
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(Projectile __instance)
        {
            long work = DebugLog.Begin();
            // Runs on every visual update, so RefreshProjectile does its cheap unchanged checks
            // first.
            try { WorldVisuals.RefreshProjectile(__instance); }
            catch (Exception exception) { Plugin.WarnOnce("Spear appearance", exception); }
            finally { DebugLog.End(DebugLog.Hook.Spears, work); }
        }
    }

    /// <summary>Refreshes a drop's appearance after it loads its item.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "Load", new Type[0])]
    internal static class DropLoadPatch
    {
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(ItemDrop __instance)
        {
            // Load and Start both redraw. A repeat call with the same look and revision returns
            // early in RefreshDrop.
            try { WorldVisuals.RefreshDrop(__instance); }
            catch (Exception exception) { Plugin.WarnOnce("Dropped appearance", exception); }
        }
    }

    /// <summary>Refreshes a drop's appearance when it starts.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "Start")]
    internal static class DropStartPatch
    {
        [HarmonyLib.HarmonyPostfix]
        static void Postfix(ItemDrop __instance)
        {
            try { WorldVisuals.RefreshDrop(__instance); }
            catch (Exception exception) { Plugin.WarnOnce("Dropped appearance", exception); }
        }
    }

    /// <summary>Forgets a drop when it is destroyed.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "OnDestroy")]
    internal static class DropDestroyPatch
    {
        /// <summary>
        /// Runs before the drop is destroyed, so it stops being redrawn on revision changes.
        /// </summary>
        [HarmonyLib.HarmonyPrefix]
        static void Prefix(ItemDrop __instance) { WorldVisuals.Forget(__instance); }
    }
}
