/*
 * Tracks which particle source an item shows, separately from its appearance. There are three
 * modes: following the donor (the default), the item's own Original particles, or an explicitly
 * Selected look, and a Hidden flag overrides all three. The selected look is also kept in
 * previous, so turning Original off can return to it, while Clear forgets it. Restore rebuilds
 * this state from a saved Appearance, and Look turns the state into the look to render.
 */
namespace JallaFen;

/// <summary>Runtime state for a particle source chosen independently from appearance.</summary>
internal sealed class ParticleSelection {
	CollectedAppearance previous;
	ItemParticleMode choice;

	internal CollectedAppearance Source { get; private set; }
	internal bool Hidden { get; private set; }
	internal ItemParticleMode Mode => Hidden ? ItemParticleMode.None : choice;
	internal bool Automatic => !Hidden && choice == ItemParticleMode.Donor;
	internal bool IsOriginal => choice == ItemParticleMode.Original;
	/// <summary>
	/// Selected mode also counts as original when its source matches the original under
	/// ParticleEffects.Same.
	/// </summary>
	internal bool UsesOriginal(CollectedAppearance original) => IsOriginal
		|| choice == ItemParticleMode.Selected && ParticleEffects.Same(Source, original);

	internal void Clear() {
		choice = ItemParticleMode.Donor;
		Source = previous = null;
		Hidden = false;
	}
	internal void UseOriginal() {
		choice = ItemParticleMode.Original;
		Source = null;
		Hidden = false;
	}
	/// <summary>
	/// Turning Original off returns to the last selected source. If there is none, or it matches
	/// the original, the state falls back to donor mode.
	/// </summary>
	internal void SetOriginal(bool enabled, CollectedAppearance original = null) {
		if (enabled)
			UseOriginal();
		else if (previous != null && !ParticleEffects.Same(previous, original))
			Select(previous);
		else
			Clear();
	}
	internal void Select(CollectedAppearance source) {
		if (source == null)
			Clear();
		else {
			choice = ItemParticleMode.Selected;
			Source = previous = source;
			Hidden = false;
		}
	}
	/// <summary>
	/// A source equal to the original is stored as Original mode, not Selected, so it keeps
	/// tracking the item's own particles.
	/// </summary>
	internal void Select(CollectedAppearance source, CollectedAppearance original) {
		if (ParticleEffects.Same(source, original))
			UseOriginal();
		else
			Select(source);
	}

	internal void Follow(ItemDrop.ItemData item, CollectedAppearance donor, CollectedAppearance source) {
		CollectedAppearance native = AppearanceCollection.NativeLook(item);
		// With no donor, or a donor equal to the item's native look, the current state is left
		// untouched.
		if (donor == null || donor.Equals(native))
			return;
		if (source != null && Illusions.CanSelectParticles(item, source, out _))
			Select(source, native);
		else
			Clear();
	}
	internal CollectedAppearance SlotLook(CollectedAppearance original) => choice == ItemParticleMode.Selected ? Source : original;
	internal bool Dimmed(CollectedAppearance original) => Hidden || choice != ItemParticleMode.Selected
		|| Source == null || ParticleEffects.Same(Source, original);
	internal void SetHidden(bool hidden) => Hidden = hidden;
	internal void Show(CollectedAppearance look) {
		// Swaps in an equivalent look instance only while Selected and when it matches the current
		// source; the mode does not change.
		if (choice == ItemParticleMode.Selected && look != null && ParticleEffects.Same(look, Source))
			Source = previous = look;
	}
	internal void Restore(Appearance saved) {
		// Clear resets Hidden and previous first, so a null save leaves plain donor mode.
		Clear();
		if (saved == null) return;
		if (saved.PreserveParticles)
			UseOriginal();
		else if (saved.ParticleLook != null)
			Select(AppearanceCollection.Normalize(saved.ParticleLook));
		// Applied after the mode, so NoParticles hides either Original or Selected without losing
		// the choice.
		Hidden = saved.NoParticles;
	}

	internal CollectedAppearance Look(ItemDrop.ItemData original, CollectedAppearance model) =>
		Hidden ? null
		: choice == ItemParticleMode.Selected ? Source
		: choice == ItemParticleMode.Original ? AppearanceCollection.NativeLook(original)
		: model;
}
