/*
 * Reads, checks and writes the cosmetic illusion stored in an item's custom data under one fixed
 * key. The stored string is parsed into an Appearance, and TryResolve accepts it only when it
 * names this item's prefab and a donor prefab that exists and pairs with it. Each write path
 * encodes a new string and runs TryResolve on it before passing it to CosmeticChanges.Commit,
 * except Remove and ApplyNoLook. The checks run in one shared order: UI state first, then feature
 * availability, then ownership by the local player, and last the look and pairing rules.
 */
using System;
using UnityEngine;

namespace JallaFen
{
    internal static class Illusions
    {
        internal static string Raw(ItemDrop.ItemData item)
        {
            // Missing custom data or a missing key yields the empty string, never null, so callers
            // can compare it or take its length directly.
            string raw; return item?.m_customData != null && item.m_customData.TryGetValue("lansaza.JallaFen.illusion.v1", out raw) ? raw : "";
        }

        internal static bool Has(ItemDrop.ItemData item)
        {
            // True for any value that parses, even one whose donor is gone, unlike TryResolve.
            return Appearance.TryParse(Raw(item), out _);
        }

        // Returns false when the stored value does not belong to this item or its donor cannot be shown on it.
        internal static bool TryResolve(string raw, int originalHash, out Appearance appearance, out GameObject donor)
        {
            donor = null;
            // The stored original name must hash to the given prefab hash and, below, match the
            // prefab's name exactly. A value copied onto another item type, or one that only
            // collides on the hash, is rejected.
            if (!Appearance.TryParse(raw, out appearance) || appearance.Original.GetStableHashCode() != originalHash
                || !ObjectDB.instance) return false;
            GameObject original = ObjectDB.instance.GetItemPrefab(originalHash);
            donor = ObjectDB.instance.GetItemPrefab(appearance.Donor);
            if (!original || !donor || original.name != appearance.Original) return false;
            // A hiding appearance resolves only on kinds that CanHide allows. donor is reset so
            // that a false result never comes with a donor.
            if (appearance.Hidden && !CanHide(Classification.Of(original).Kind)) { donor = null; return false; }
            if (donor.GetComponent<ItemDrop>()?.m_itemData == null || !Classification.PairPrefabs(original, donor, out _, true)) { donor = null; return false; }
            return true;
        }

        internal static bool Owns(ItemDrop.ItemData item)
        {
            // Tests membership of this exact item object in the local player's inventory, and is
            // false when there is no local player.
            return Player.m_localPlayer && item != null && Player.m_localPlayer.GetInventory().ContainsItem(item);
        }

        // Apply changes one item's rendering only — never its stats, name or durability.
        internal static bool CanApply(ItemDrop.ItemData original, ItemDrop.ItemData donor, out string reason, bool noParticles = false)
        {
            if (!UiSafety.Allowed()) { reason = "Open your inventory or a plain storage container first."; return false; }
            reason = Features.ApplicationProblem();
            if (reason != null) return false;
            if (!Owns(original)) { reason = "Select gear from your inventory."; return false; }
            // With no donor, the request is valid only when particles are being switched off, and
            // then the item's own look must be eligible and renderable.
            if (donor == null)
            {
                if (!noParticles) { reason = "Choose an appearance."; return false; }
                if (!Classification.Eligible(original)) { reason = "This item type is not supported."; return false; }
                return CanRender(original, out reason);
            }
            if (!Owns(donor)) { reason = "Move this item into your inventory first."; return false; }
            if (original == donor) { reason = "Choose a different item."; return false; }
            return Classification.Pair(original, donor, out reason) && CanRender(donor, out reason);
        }

        private static bool CanRender(ItemDrop.ItemData source, out string reason)
        {
            GameObject prefab = source.m_dropPrefab;
            // If the source itself wears a resolvable illusion, its donor is what would be shown,
            // so that donor is tested instead.
            if (TryResolve(Raw(source), prefab.name.GetStableHashCode(), out _, out GameObject donor)) prefab = donor;
            if (!VisualCapabilities.Equipment(prefab, Classification.Of(prefab).Kind)) { reason = "This appearance is unavailable."; return false; }
            reason = "";
            return true;
        }

        internal static bool Apply(ItemDrop.ItemData original, ItemDrop.ItemData donor, out string message,
            bool preserveParticles = false, bool noParticles = false)
        {
            if (!CanApply(original, donor, out message, noParticles)) return false;
            ItemDrop.ItemData look = donor ?? original;
            // Quality must lie in 1..65535 and variant in 0..65535 before encoding.
            if (look.m_quality < 1 || look.m_quality > 65535 || look.m_variant < 0 || look.m_variant > 65535)
            { message = "This appearance has an unsupported quality or style value."; return false; }
            var next = new Appearance(original.m_dropPrefab.name, look.m_dropPrefab.name, look.m_variant, look.m_quality, preserveParticles, noParticles);
            // If the chosen look item already wears a visible illusion, its donor, variant and
            // quality are copied instead of the item itself, so applying from a disguised item
            // passes on what it shows. A hiding illusion is not copied.
            if (TryResolve(Raw(look), look.m_dropPrefab.name.GetStableHashCode(), out Appearance current, out _) && !current.Hidden)
                next = new Appearance(original.m_dropPrefab.name, current.Donor, current.Variant, current.Quality, preserveParticles, noParticles);
            // The donor may have changed in the step above, so pairing is checked again against
            // the final donor prefab.
            if (donor != null && !Classification.PairPrefabs(original.m_dropPrefab, ObjectDB.instance.GetItemPrefab(next.Donor), out message)) return false;
            string raw = next.Encode();
            // The encoded value is fed back through TryResolve, so nothing is committed that would
            // fail to resolve when read back.
            if (!TryResolve(raw, original.m_dropPrefab.name.GetStableHashCode(), out Appearance _, out _))
            { message = "This appearance is unavailable."; return false; }
            // An identical value counts as success without a commit. ApplyAppearance returns false
            // in the same case.
            if (Raw(original) == raw) { message = "No changes to apply."; return true; }
            return CosmeticChanges.Commit(original, raw, out message, true);
        }

        internal static bool CanApplyAppearance(ItemDrop.ItemData original, CollectedAppearance look, ItemParticleMode particles,
            out string reason, CollectedAppearance particleLook = null)
        {
            if (!UiSafety.Allowed()) { reason = "Open your inventory or a storage container first."; return false; }
            reason = Features.ApplicationProblem(); if (reason != null) return false;
            if (!Owns(original) || !Classification.Eligible(original)) { reason = "Choose the item you want to change."; return false; }
            if (look == null) { reason = "Choose an appearance."; return false; }
            if (!look.Valid) { reason = "This appearance is unavailable."; return false; }
            // Only particle modes whose numeric value lies between Donor and Selected are
            // accepted.
            if (particles < ItemParticleMode.Donor || particles > ItemParticleMode.Selected) { reason = "Choose a particle option."; return false; }
            CollectedAppearance nativeLook = AppearanceCollection.NativeLook(original);
            // changed is true when the item already shows exactly this look. It relaxes the
            // pairing check and picks the message shown when the look has left the collection.
            bool changed = TryResolve(Raw(original), original.m_dropPrefab.name.GetStableHashCode(), out Appearance resolved, out _)
                && look.Equals(AppearanceCollection.Normalize(new CollectedAppearance(resolved.Donor, resolved.Variant, resolved.Quality)));
            // The item's own look needs no collection entry, but any other look must be in the
            // player's collection.
            if (!look.Equals(nativeLook) && !AppearanceCollection.Contains(Player.m_localPlayer, look))
            {
                reason = !AppearanceCollection.AllReadable(Player.m_localPlayer) ? "Saved appearances could not be read. See BepInEx/LogOutput.log."
                    : changed ? "This look is no longer in your collection. The item keeps it until you change it."
                    : "You haven’t obtained this appearance yet."; return false;
            }
            GameObject donor = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(look.Prefab) : null;
            if (!donor) { reason = "This appearance is unavailable."; return false; }
            if (!Classification.PairPrefabs(original.m_dropPrefab, donor, out reason, changed)) return false;
            if (!VisualCapabilities.Equipment(donor, Classification.Of(donor).Kind)) { reason = "This appearance is unavailable."; return false; }
            // The particle look is checked only for Selected; in every other mode particleLook is
            // ignored.
            if (particles == ItemParticleMode.Selected && !CanSelectParticles(original, particleLook, out reason)) return false;
            reason = "";
            return true;
        }

        internal static bool CanSelectParticles(ItemDrop.ItemData original, CollectedAppearance look, out string reason)
        {
            if (!UiSafety.Allowed() || !Owns(original) || !Classification.Eligible(original)) { reason = "Choose an item in your inventory first."; return false; }
            if (look == null || !look.Valid)
            { reason = "Choose a particle effect."; return false; }
            // A current Selected value proves the player had access when it was saved.
            bool editingSelected = TryResolve(Raw(original), original.m_dropPrefab.name.GetStableHashCode(), out Appearance selected, out _)
                && selected.ParticleMode == ItemParticleMode.Selected
                && ParticleEffects.Same(look, AppearanceCollection.Normalize(selected.ParticleLook))
                && (look.Equals(AppearanceCollection.Normalize(selected.ParticleLook)) || look.Equals(ParticleEffects.Plain(look.Prefab)));
            // editingSelected means the stored Selected effect matches the chosen one, either
            // exactly or as the plain form of the same prefab. It is passed on to Compatible and
            // exempts the choice from the ownership test below.
            if (!ParticleSources.Compatible(original.m_dropPrefab, look, out reason, editingSelected)) return false;
            if (!editingSelected
                && !look.Equals(AppearanceCollection.NativeLook(original)) && !ParticleEffects.Holds(Player.m_localPlayer, look))
            { reason = "You haven’t obtained this effect yet."; return false; }
            reason = ""; return true;
        }

        internal static bool AppearanceChanged(ItemDrop.ItemData original, CollectedAppearance look,
            ItemParticleMode particles, CollectedAppearance particleLook = null)
        {
            if (original == null || look == null) return false;
            bool plain = look.Equals(AppearanceCollection.NativeLook(original));
            string raw = Raw(original);
            // Choosing the item's own look with Original or Donor particles means removing the
            // illusion, which is a change only when some value is stored.
            if (plain && (particles == ItemParticleMode.Original || particles == ItemParticleMode.Donor)) return raw.Length > 0;
            // A stored value that cannot be resolved, or one that hides the model, always differs
            // from a visible look.
            if (!TryResolve(raw, original.m_dropPrefab.name.GetStableHashCode(), out Appearance current, out _)) return true;
            if (current.Hidden) return true;
            // Otherwise it is a change when the look differs or the particle mode differs. With
            // Selected, it is also a change when the effect differs or the stored effect's
            // template can no longer be found.
            return !look.Equals(AppearanceCollection.Normalize(new CollectedAppearance(current.Donor, current.Variant, current.Quality)))
                || current.ParticleMode != particles || (particles == ItemParticleMode.Selected
                    && (!ParticleEffects.Same(particleLook, AppearanceCollection.Normalize(current.ParticleLook))
                        || ParticleSources.SelectedTemplate(current) == null));
        }

        internal static bool ApplyAppearance(ItemDrop.ItemData original, CollectedAppearance look,
            ItemParticleMode particles, out string message, CollectedAppearance particleLook = null)
        {
            if (!TryBuildAppearance(original, look, particles, out string raw, out message, particleLook)) return false;
            // Building comes first, so the caller gets the specific refusal reason before the
            // generic no-change message.
            if (!AppearanceChanged(original, look, particles, particleLook)) { message = "No changes to apply."; return false; }
            return CosmeticChanges.Commit(original, raw, out message, true);
        }

        internal static bool TryBuildAppearance(ItemDrop.ItemData original, CollectedAppearance look,
            ItemParticleMode particles, out string raw, out string message, CollectedAppearance particleLook = null)
        {
            raw = null;
            if (!CanApplyAppearance(original, look, particles, out message, particleLook)) return false;
            // The native look with Original or Donor particles succeeds with raw left null, the
            // same value Remove commits, so applying it clears the illusion.
            if (look.Equals(AppearanceCollection.NativeLook(original)) && (particles == ItemParticleMode.Original || particles == ItemParticleMode.Donor)) return true;
            // A particle look is stored only for Selected; otherwise no prefab is written, with
            // variant 0 and quality 1.
            if (particles != ItemParticleMode.Selected) particleLook = null;
            // Original keeps the item's own particles and None switches them off; these become the
            // two flags of the Appearance.
            var next = new Appearance(original.m_dropPrefab.name, look.Prefab, look.Variant, look.Quality,
                particles == ItemParticleMode.Original, particles == ItemParticleMode.None,
                particleLook?.Prefab, particleLook?.Variant ?? 0, particleLook?.Quality ?? 1);
            raw = next.Encode();
            if (!TryResolve(raw, original.m_dropPrefab.name.GetStableHashCode(), out Appearance _, out _))
            { message = "This appearance is unavailable."; return false; }
            message = "";
            return true;
        }

        internal static bool CanHide(GearKind kind)
        {
            return kind == GearKind.Helmet || kind == GearKind.Cape;
        }

        // False for a well-formed illusion whose donor no longer exists.
        internal static bool Hidden(ItemDrop.ItemData item)
        {
            // The value must resolve against this item's prefab, so a well-formed hiding value on
            // another prefab also reads as not hidden.
            return item?.m_dropPrefab != null && TryResolve(Raw(item), item.m_dropPrefab.name.GetStableHashCode(), out Appearance appearance, out _)
                && appearance.Hidden;
        }

        internal static bool CanApplyNoLook(ItemDrop.ItemData original, out string reason)
        {
            if (!UiSafety.Allowed()) { reason = "Open your inventory or a storage container first."; return false; }
            reason = Features.ApplicationProblem(); if (reason != null) return false;
            if (!Owns(original) || !Classification.Eligible(original)) { reason = "Choose the item you want to change."; return false; }
            if (!CanHide(Classification.Of(original).Kind)) { reason = "Only helmets and capes can hide their model."; return false; }
            reason = "";
            return true;
        }

        internal static bool ApplyNoLook(ItemDrop.ItemData original, out string message)
        {
            if (!CanApplyNoLook(original, out message)) return false;
            // An item that is already hidden reports no change and returns false.
            if (Hidden(original)) { message = "No changes to apply."; return false; }
            return CosmeticChanges.Commit(original, Appearance.NoLook(original.m_dropPrefab.name).Encode(), out message, true);
        }

        internal static bool Remove(ItemDrop.ItemData original, out string message)
        {
            if (!UiSafety.Allowed() || !Owns(original)) { message = "Select an item in your own inventory."; return false; }
            // The key is tested directly, not through TryResolve, so even a value that no longer
            // parses can be removed.
            if (!original.m_customData.ContainsKey("lansaza.JallaFen.illusion.v1")) { message = "This item has no illusion."; return false; }
            return CosmeticChanges.Commit(original, null, out message, true);
        }

        internal static void NotifyChanged(bool equipment = true)
        {
            // The inventory and equipment refreshes sit in separate try blocks, so a failure in
            // the first still lets the second run. Each failure is reported through WarnOnce.
            try { Native.InventoryChanged.Invoke(Player.m_localPlayer.GetInventory(), new object[] { false, false }); }
            catch (Exception exception) { Plugin.WarnOnce("Inventory refresh", exception); }
            if (!equipment) return;
            try { var player = Player.m_localPlayer; var vis = player.GetComponent<VisEquipment>();
                // The equipment refresh runs only when the Equipment feature is available and the
                // player has a VisEquipment component.
                if (Features.Has(Feature.Equipment) && vis) Native.Equipment.SetupVis.Invoke(player, new object[] { vis, false }); }
            catch (Exception exception) { Plugin.WarnOnce("Equipment refresh", exception); }
        }
    }
}
