using UnityEngine;

namespace JallaFen
{
    /// Switches the parts of a donor's instance on and off: ambient particles, glows, lights and
    /// swing trails.
    internal static class ParticleLayers
    {
        /// <summary>
        /// Every glow found by DropGlow gets this same name.
        /// </summary>
        internal const string GlowName = "JallaFen glow";

        /// A renderer belongs to the ambience rather than the weapon's display when it is a particle
        /// renderer.
        internal static bool IsAmbientRenderer(Renderer renderer) => renderer is ParticleSystemRenderer;

        internal static bool IsAmbientLightDriver(MonoBehaviour behaviour) =>
            behaviour is LightLod or LightFlicker;

        /// The name of the original swing trail.
        internal const string SwingTrailName = "JallaFen original swing trail";

        /// Whether a node carries an intensity-scaled glow.
        internal static bool IsGlow(GameObject node) => node.GetComponent<ParticleIntensityScaler>() != null;

        /// Stops and clears every particle system under root and switches off its particle renderers,
        /// light drivers and lights; glows and everything beneath them are left alone.
        internal static void HideAmbientEffects(GameObject root)
        {
            Hide(root.transform);
        }

        private static void Hide(Transform node)
        {
            var go = node.gameObject;
            // A glow returns before its own components are touched and before the walk reaches its
            // children, so nothing at or below a glow changes.
            if (IsGlow(go))
                return;
            var ps = go.GetComponent<ParticleSystem>();
            if (ps != null)
            {
                var main = ps.main;
                // With playOnAwake and emission off, the system stays silent even if it is woken
                // or enabled again later; Stop alone would not keep it quiet.
                main.playOnAwake = false;
                var emission = ps.emission;
                emission.enabled = false;
                var lights = ps.lights;
                lights.enabled = false;
                var trails = ps.trails;
                trails.enabled = false;
                // StopEmittingAndClear also removes particles already alive, and true applies the
                // stop to child systems as well.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            var psr = go.GetComponent<ParticleSystemRenderer>();
            // forceRenderingOff hides the renderer but leaves the component enabled.
            if (psr != null)
                psr.forceRenderingOff = true;
            var lod = go.GetComponent<LightLod>();
            if (lod != null)
                lod.enabled = false;
            var flicker = go.GetComponent<LightFlicker>();
            if (flicker != null)
                flicker.enabled = false;
            var light = go.GetComponent<Light>();
            if (light != null)
                light.enabled = false;
            foreach (Transform child in node)
                Hide(child);
        }

        /// Keeps only the ambient particles and their light drivers: other renderers, colliders,
        /// behaviours, sounds and particle collision go off, and glows are dropped.
        internal static void AmbientEffectsOnly(GameObject root)
        {
            // The true argument includes inactive objects, so components under disabled children
            // are switched as well.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                if (!IsAmbientRenderer(renderer))
                    renderer.forceRenderingOff = true;
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Intensity scalers and light drivers stay enabled here; glows are silenced
                // separately by DropGlow at the end.
                if (behaviour is ParticleIntensityScaler || IsAmbientLightDriver(behaviour))
                    continue;
                behaviour.enabled = false;
            }
            foreach (var source in root.GetComponentsInChildren<AudioSource>(true))
            {
                source.Stop();
                source.enabled = false;
            }
            foreach (var particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var collision = particles.collision;
                collision.enabled = false;
                var trigger = particles.trigger;
                trigger.enabled = false;
            }
            // The walk starts outside any glow. The flag turns on at the first glow and is passed
            // to every descendant, so a whole glow subtree goes quiet.
            DropGlow(root.transform, false);
        }

        /// Names each glow and silences it, together with everything beneath it: particles stop and
        /// clear, their renderers, light drivers and lights go off.
        private static void DropGlow(Transform node, bool glow)
        {
            var go = node.gameObject;
            if (IsGlow(go))
            {
                // Once set, glow stays true for all nodes below, whether or not they carry a
                // scaler.
                glow = true;
                go.name = GlowName;
            }
            if (glow)
            {
                var ps = go.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    var main = ps.main;
                    main.playOnAwake = false;
                    var emission = ps.emission;
                    emission.enabled = false;
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                var psr = go.GetComponent<ParticleSystemRenderer>();
                if (psr != null)
                    psr.forceRenderingOff = true;
                var lod = go.GetComponent<LightLod>();
                if (lod != null)
                    lod.enabled = false;
                var flicker = go.GetComponent<LightFlicker>();
                if (flicker != null)
                    flicker.enabled = false;
                var light = go.GetComponent<Light>();
                if (light != null)
                    light.enabled = false;
            }
            foreach (Transform child in node)
                DropGlow(child, glow);
        }

        /// Keeps only the swing trail: every renderer is hidden, particles stop, lights, colliders and
        /// sounds mute, and only trail scripts remain enabled.
        internal static void SwingTrailOnly(GameObject root)
        {
            // Every renderer goes off, the trail's included; the MeleeWeaponTrail behaviours are
            // the only components left enabled.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                renderer.forceRenderingOff = true;
            foreach (var particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission = particles.emission;
                emission.enabled = false;
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            foreach (var light in root.GetComponentsInChildren<Light>(true))
                light.enabled = false;
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            foreach (var source in root.GetComponentsInChildren<AudioSource>(true))
            {
                source.Stop();
                source.enabled = false;
            }
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Everything else is disabled, including ParticleIntensityScaler and the light
                // drivers that AmbientEffectsOnly keeps.
                if (behaviour is MeleeWeaponTrail)
                    continue;
                behaviour.enabled = false;
            }
        }
    }
}
