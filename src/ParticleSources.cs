/*
 * Decides which items may carry or lend weapon particles and where those particles sit on a
 * prefab. Inspect scans a prefab once per Plugin.VisualRevision and caches the result per
 * GameObject. It records whether an enabled, emitting particle system exists under the equipped
 * model and under a skinned "attach_skin" child, along with a ModelPlan for each. Weapon gates
 * every plan lookup. The Plan overloads choose the regular or the worn plan, and Compatible,
 * SelectedTemplate and VisibleLook build on them for pickers, attaching and display.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JallaFen;

/// <summary>
/// Particle visuals usually live on sockets or child roots of weapon models. Enablement is the semantic test; particle
/// names describe generated child roots and would miss perfectly useful sources.
/// </summary>
internal static class ParticleSources {
	/// <summary>
	/// Entries are keyed weakly, so they live only as long as the prefab object itself.
	/// </summary>
	static readonly ConditionalWeakTable<GameObject, Cached> Sources = new();
	sealed class Cached { internal ModelPlan Plan, WornPlan; internal bool HasParticles, WornParticles, Worn; internal int Revision = -1; }

	static Cached Inspect(GameObject prefab) {
		if (!prefab) return null;
		Cached cached = Sources.GetOrCreateValue(prefab);
		// A matching revision returns the cache. Otherwise every field is reset before rescanning,
		// so no plan from an older revision survives.
		if (cached.Revision == Plugin.VisualRevision) return cached;
		cached.Revision = Plugin.VisualRevision;
		cached.Plan = cached.WornPlan = null;
		cached.HasParticles = cached.WornParticles = cached.Worn = false;
		Transform[] leftOut = LeftOut(prefab);
		// Worn becomes true if any direct child named "attach" or starting with "attach_" shows
		// particles, even when no model is found below.
		foreach (Transform child in prefab.transform)
			if ((child.name is "attach" || child.name.StartsWith("attach_", StringComparison.Ordinal))
					&& Shows(child, child, leftOut)) {
				cached.Worn = true;
				break;
			}
		// A registered equipped model wins. Otherwise the attach object is taken from the "attach"
		// or "attach_skin" child.
		GameObject model = VisualCapabilities.Registered(prefab, prefab, ModelPurpose.Equipped, out Compatibility.ModelRule rule);
		if (!model) {
			Transform attach = prefab.transform.Find("attach") ?? prefab.transform.Find("attach_skin");
			if (attach) model = ItemStand.GetAttachGameObject(attach.gameObject);
		}
		// The model must be a strict descendant of the prefab. Otherwise the cache returns with no
		// plans, though Worn may already be true.
		if (!model || model == prefab || !model.transform.IsChildOf(prefab.transform)) return cached;
		cached.Plan = cached.WornPlan = new ModelPlan { Source = model, Rule = rule, Description = "weapon particles" };
		cached.HasParticles = cached.WornParticles = Shows(model.transform, model.transform, leftOut);
		// attach_skin is the skinned carry position: keep it apart and use it only on a body model.
		Transform skin = rule != null ? null : FirstWorn(prefab.transform);
		if (skin && skin.gameObject != model && skin.name == "attach_skin") {
			cached.WornPlan = new ModelPlan { Source = skin.gameObject, Description = "worn weapon particles" };
			cached.WornParticles = Shows(skin, skin, leftOut);
		}
		cached.Worn |= cached.HasParticles || cached.WornParticles;
		return cached;
	}
	static Transform FirstWorn(Transform prefab) {
		foreach (Transform child in prefab)
			if (child.name is "attach" or "attach_skin") return child;
		return null;
	}
	static bool Shows(Transform node, Transform root, Transform[] leftOut) {
		GameObject go = node.gameObject;
		// Inactive non-root nodes are pruned along with their subtree. The exception is a direct
		// child of root named "equiped", which is searched even when disabled.
		if (node != root && !go.activeSelf && !(node.parent == root && node.name == "equiped")) return false;
		// Nodes a registered look leaves out never count; leaf names are never trusted.
		if (leftOut != null && Array.IndexOf(leftOut, node) >= 0) return false;
			// The hit-effect scaler is a semantic marker, never the emitter.
			if (go.GetComponent<ParticleIntensityScaler>()) return false;
			ParticleSystem system = go.GetComponent<ParticleSystem>();
			ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
		// A system without a renderer component still counts as visible.
		if (system != null && Emits(system) && (renderer == null || renderer.enabled)) return true;
		// Depth-first search that stops at the first emitting node.
		foreach (Transform child in node) if (Shows(child, root, leftOut)) return true;
		return false;
	}
		// A mob weapon look can also carry the mob's own particles. Resolve the nodes its registered look
		// leaves out, so other weapons keep their full search.
		static Transform[] LeftOut(GameObject prefab) {
			// Names that Find cannot resolve become null entries. These match no real node, so
			// they exclude nothing.
			if (!MobLooks.TryGet(prefab.name, out MobLook look) || look.LeftOut == null) return null;
			Transform model = prefab.transform.Find(look.ModelPath);
			if (!model) return null;
			var nodes = new Transform[look.LeftOut.Length];
			for (int i = 0; i < nodes.Length; i++) nodes[i] = model.Find(look.LeftOut[i]);
			return nodes;
		}
		static bool Emits(ParticleSystem system) {
		ParticleSystem.EmissionModule emission = system.emission;
		// For example, a rate over time of 0 with no bursts but a rate over distance of 2 still
		// counts as emitting.
		if (!emission.enabled || system.main.maxParticles <= 0) return false;
		return emission.rateOverTimeMultiplier > 0f || emission.rateOverDistanceMultiplier > 0f || emission.burstCount > 0;
	}
		internal static bool Worn(GameObject prefab) => Inspect(prefab)?.Worn ?? false;
	/// <summary>
	/// Only an exact weapon may carry character particles.
	/// </summary>
	static bool Weapon(GameObject prefab) {
			// Excluded looks are rejected unless ParticleEffects.LendsDespiteLook allows the
			// prefab name.
			if (InvalidLooks.Excluded(prefab) && !ParticleEffects.LendsDespiteLook(prefab ? prefab.name : null)) return false;
		if (prefab && MobLooks.IsWeaponLook(prefab.name)) return true;
		ItemDrop.ItemData.SharedData shared = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
		// Requires item data with a max stack size of 1; a missing ItemDrop or shared data is
		// rejected.
		if (shared is not { m_maxStackSize: 1 }) return false;
		switch (shared.m_itemType) {
			case ItemDrop.ItemData.ItemType.OneHandedWeapon:
			case ItemDrop.ItemData.ItemType.Bow:
			case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
			case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
				return true;
		}
		// Other item types defer to Classification.
		return Classification.Of(prefab).IsWeapon;
	}
	internal static bool TakesEffects(GameObject prefab) => Weapon(prefab);
	/// <summary>Particles of a weapon's own look, on any model.</summary>
	internal static ModelPlan Plan(GameObject prefab) {
		Cached inspection = Weapon(prefab) ? Inspect(prefab) : null;
		if (inspection == null) return null;
		// Prefers the model plan; the worn plan is used only when the model itself emits nothing.
		if (inspection.HasParticles) return inspection.Plan;
		return inspection.WornParticles ? inspection.WornPlan : null;
	}
	internal static bool Unfitted(GameObject prefab) => prefab && Classification.Of(prefab).Kind == GearKind.Fists;
	/// <summary>On a skinned body, the worn particle root is preferred.</summary>
	internal static ModelPlan Plan(GameObject prefab, bool skinned) {
		Cached inspection = Weapon(prefab) ? Inspect(prefab) : null;
		if (inspection == null) return null;
		if (skinned && inspection.WornParticles) return inspection.WornPlan;
		// On a skinned body, fists-kind gear yields no plan unless it has worn particles.
		if (skinned && Unfitted(prefab)) return null;
		if (!inspection.HasParticles) return null;
		return inspection.Plan;
	}
	internal static ModelPlan Plan(CollectedAppearance look) => look is not { Valid: true } || !ObjectDB.instance ? null : Plan(ObjectDB.instance.GetItemPrefab(look.Prefab));
	internal static bool Available(CollectedAppearance look) => Plan(look) != null;
	/// <summary>Rule-aware predicate for pickers and slots.</summary>
	internal static bool Compatible(GameObject original, CollectedAppearance look, out string reason, bool savedAppearance = false) {
		GameObject donor = look is { Valid: true } && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(look.Prefab) : null;
		if (!original || !donor) { reason = "These particles are unavailable."; return false; }
		if (!Weapon(original)) { reason = "Only weapons can take particle effects."; return false; }
		if (Plan(donor) == null) { reason = "This item shows no particle effect."; return false; }
		// The donor is judged by the prefab it pairs as. If ParticleEffects.Mixes accepts the
		// pair, the reason from PairPrefabs is replaced by an empty string. Otherwise that reason
		// is returned with false.
		GameObject displayed = ParticleEffects.PairsAs(donor);
		if (Classification.PairPrefabs(original, displayed, out reason, savedAppearance)) return true;
		if (ParticleEffects.Mixes(original, displayed)) { reason = ""; return true; }
		return false;
	}
	internal static GameObject SelectedTemplate(Appearance appearance) {
		if (appearance?.ParticleMode != ItemParticleMode.Selected || !ObjectDB.instance) return null;
		// Checked as a saved appearance, then resolved to a template that must itself still have a
		// plan.
		if (!Compatible(ObjectDB.instance.GetItemPrefab(appearance.Original), appearance.ParticleLook, out _, true)) return null;
		string template = ParticleEffects.Template(appearance);
		GameObject prefab = template == null ? null : ObjectDB.instance.GetItemPrefab(template);
		return Plan(prefab) == null ? null : prefab;
	}
	internal static ModelPlan SelectedPlan(Appearance appearance) => Plan(SelectedTemplate(appearance));
	/// <summary>The particle source currently shown for an item.</summary>
	internal static CollectedAppearance VisibleLook(ItemDrop.ItemData item) {
		if (item?.m_dropPrefab == null) return null;
		if (Illusions.TryResolve(Illusions.Raw(item), item.m_dropPrefab.name.GetStableHashCode(),
				out Appearance appearance, out _)) {
			// None hides particles. Selected shows only if its template still resolves. Donor
			// shows the donor look.
			if (appearance.ParticleMode == ItemParticleMode.None) return null;
			if (appearance.ParticleMode == ItemParticleMode.Selected)
				return SelectedPlan(appearance) == null ? null : AppearanceCollection.Normalize(appearance.ParticleLook);
			if (appearance.ParticleMode == ItemParticleMode.Donor)
				return AppearanceCollection.Normalize(new CollectedAppearance(appearance.Donor, appearance.Variant, appearance.Quality));
		}
		// Original mode, or an item whose illusion does not resolve, shows the item's native look.
		return AppearanceCollection.NativeLook(item);
	}
}
