/*
 * Builds the GameObject that shows weapon particles under a parent transform. Attach handles
 * Selected mode with the template from ParticleSources.SelectedTemplate, and AttachOwn handles
 * Original mode with the item's own prefab. Both hand off to Build, which picks the worn or
 * regular plan, clones particle renderers only, places and unposes the clone, and then either
 * retargets it at its own scale or slides and fits it. Any exception destroys the partial clone,
 * logs a one-time warning and returns null.
 */
using System;
using UnityEngine;

namespace JallaFen;

/// <summary>
/// Builds the separately selected weapon particle effect. It uses only public ObjectDB prefabs and the same
/// path overlay as other wearable cosmetics; weapons without their own standalone glow cannot receive a new one.
/// </summary>
internal static class ParticleVisuals {
	/// <summary>Attaches the separately selected particle effect.</summary>
	internal static GameObject Attach(Transform parent, Appearance appearance, bool equipEffects = true,
			bool worn = false, Transform hand = null) {
		if (!parent || appearance?.ParticleMode != ItemParticleMode.Selected) return null;
		GameObject template = ParticleSources.SelectedTemplate(appearance);
		if (!template) return null;
		// The saved variant applies only when the template is the particle donor itself; otherwise
		// variant 0 is used.
		int variant = template.name == appearance.ParticleDonor ? appearance.ParticleVariant : 0;
		return Build(parent, template, variant, appearance, equipEffects, worn, hand, "JallaFen particle effect");
	}

	/// <summary>Shows the weapon's own particles in Original mode.</summary>
	internal static GameObject AttachOwn(Transform parent, Appearance appearance, int variant, bool equipEffects = true,
			bool worn = false, Transform hand = null) {
		if (!parent || appearance?.ParticleMode != ItemParticleMode.Original || !ObjectDB.instance) return null;
		GameObject template = ObjectDB.instance.GetItemPrefab(appearance.Original);
		if (ParticleSources.Plan(template) == null) return null;
		return Build(parent, template, variant, appearance, equipEffects, worn, hand, "JallaFen original particles");
	}
	static GameObject Build(Transform parent, GameObject template, int variant, Appearance appearance,
			bool equipEffects, bool worn, Transform hand, string name) {
		GameObject clone = null;
		try {
			ModelPlan plan = ParticleSources.Plan(template,
				worn && !hand && EffectFitting.SkinnedToBody(parent));
			if (plan == null) return null;
			Transform target = hand ? hand : parent;
			// An unstandardized source keeps its own scale.
			bool unfitted = ParticleSources.Unfitted(template)
				|| ParticleSources.Unfitted(MobLookVisuals.Original(appearance.Original));
			clone = VisualOverlay.CloneRenderers(plan.Source, target, variant, 0, ItemParticleMode.Donor,
				particlesOnly: true, equipEffects: equipEffects, uniformScale: !unfitted);
			if (!clone) return null;
			clone.name = name;
			float fit = MobLookVisuals.Fit(template, MobLookVisuals.Original(appearance.Original), out float slide);
			plan.Place(clone, target, fit);
			EquipmentModels.Unpose(clone.transform, target);
			// Unfitted sources skip the slide and fitting below and are activated explicitly.
			if (unfitted) {
				EffectFitting.Retarget(clone, parent);
				clone.SetActive(true);
				return clone;
			}
			// The slide reference is the hand if given, else the parent's parent when worn, else
			// the parent.
			Transform reference = hand ? hand : worn && parent.parent ? parent.parent : parent;
			if ((worn || hand) && slide > 0f)
				clone.transform.position -= reference.TransformVector(Vector3.forward * (slide * fit));
			bool weaponDonor = MobLooks.IsWeaponLook(appearance.Donor);
			// For example, a fit of 1.004 counts as unchanged, while 1.005 counts as resized.
			bool resized = Mathf.Abs(fit - 1f) >= 0.005f;
			EffectFitting.Fit(clone, parent, reference, weaponDonor || resized, fit);
			return clone;
		} catch (Exception e) {
			// Deactivating first hides the clone right away, because Destroy takes effect only at
			// the end of the frame.
			if (clone) { clone.SetActive(false); UnityEngine.Object.Destroy(clone); }
			Plugin.WarnOnce("Particle effect", e);
			return null;
		}
	}
}
