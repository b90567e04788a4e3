/*
 * Works out how much to scale a monster weapon model, called a look and carried by a donor prefab,
 * when it stands in for an item, by measuring mesh bounds on the donor and on vanilla item
 * prefabs. Fit is the entry point: it classifies the original item, picks a sizing route from the
 * gear kind and the look's settings, and passes measured reaches or lengths to the MobLooks
 * scaling helpers. Measurements and finished fits are memoized in three string-keyed dictionaries,
 * which are all cleared together when Plugin.VisualRevision changes. Describe builds a readable
 * summary that follows the same routes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace JallaFen
{
    internal static class MobLookVisuals
    {
        /// <summary>
        /// Starts at -1, so the first Fit call resets the caches unless Plugin.VisualRevision also
        /// happens to be -1.
        /// </summary>
        private static int revision = -1;
        /// <summary>
        /// Shared store for every raw measurement, including reach, longest reach, reference length
        /// and family extent. Keys carry a prefix for the kind of measure, so one dictionary holds
        /// them all.
        /// </summary>
        private static readonly Dictionary<string, float> measures =
            new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Finished scale for each donor:original pair. It is written together with slides, so both
        /// always hold the same keys.
        /// </summary>
        private static readonly Dictionary<string, float> fits =
            new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Slide produced by MeleeScale for the same key as fits. It is 0 for every other route.
        /// </summary>
        private static readonly Dictionary<string, float> slides =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Returns null while ObjectDB has no instance yet. This relies on Unity's overloaded bool
        /// test on the instance.
        /// </summary>
        internal static GameObject Original(int originalHash)
        {
            return ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(originalHash) : null;
        }

        internal static GameObject Original(string original)
        {
            return ObjectDB.instance && original != null ? ObjectDB.instance.GetItemPrefab(original)
                                                         : null;
        }

        /// <summary>
        /// Overload for callers that only need the scale and throw the slide away.
        /// </summary>
        internal static float Fit(GameObject donor, GameObject original)
        {
            float slide;
            return Fit(donor, original, out slide);
        }

        /// <summary>
        /// Returns 1, meaning no scaling, when there is no donor, the donor has no look, the look
        /// is a helmet, or the look does not dress this kind. Otherwise it picks a route, caches
        /// the result per pair, and may report a slide.
        /// </summary>
        internal static float Fit(GameObject donor, GameObject original, out float slide)
        {
            slide = 0f;
            GearKind kind = original ? Classification.Of(original).Kind : GearKind.Unsupported;
            MobLook look;
            if (!donor || !MobLooks.TryGet(donor.name, out look) ||
                look.Helmet || !look.Dresses(kind)) return 1f;
            // Clears all three caches at once, so no cached fit outlives the measures it came
            // from.
            if (revision != Plugin.VisualRevision)
            {
                revision = Plugin.VisualRevision;
                measures.Clear(); fits.Clear(); slides.Clear();
            }
            string key = donor.name + ":" + original.name;
            float cached;
            // A cache hit also restores the stored slide; if none is stored, slide stays at the 0
            // set above.
            if (fits.TryGetValue(key, out cached)) { slides.TryGetValue(key, out slide); return cached; }
            float scale;
            try
            {
                // The reach-based route applies only to kinds that are neither tolerant nor
                // crossbows, and only when the look names no length reference. Everything else is
                // sized by overall length in the else branch.
                if (!(MobLooks.Tolerant(kind) || kind == GearKind.Crossbow) &&
                    MobLooks.LengthReference(look, kind) == null)
                {
                    float target = Reach(original.name);
                    GearKind reference;
                    // Only swords pass the look's guard to MeleeScale; every other kind passes 0.
                    float guard = kind == GearKind.Sword1H || kind == GearKind.Sword2H
                        ? look.Guard : 0f;
                    // A look tied to a longest-reference family is matched to that family's
                    // longest craftable reach, whatever the item is. A zero measured reach falls
                    // through to the next branches.
                    if (MobLooks.LongestReference(look, kind, out reference) && LongestReach(reference) > 0f)
                    {
                        scale = MobLooks.MatchScale(LookReach(donor, look), LongestReach(reference));
                    }
                    else if (target <= 0f)
                    {
                        // The original's reach measured 0, for example because it has no attach
                        // child or no meshes, so the look is fitted by family length instead.
                        scale = FamilyFit(donor, look, kind);
                    }
                    else if (MobLooks.ToLongest(kind))
                    {
                        // For these kinds the scale takes the donor's reach, this item's reach and
                        // the longest craftable reach of the kind.
                        scale = MobLooks.LongestScale(LookReach(donor, look), target,
                                                      LongestReach(kind));
                    }
                    else
                    {
                        // This is the only route that sets slide, apart from the reset in the
                        // catch block.
                        scale = MobLooks.MeleeScale(LookReach(donor, look), target, guard, out slide);
                    }
                }
                else
                {
                    // Crossbows are matched to their own item's length. A crossbow that measures
                    // 0, and every tolerant kind, goes to FamilyFit.
                    float peer = kind == GearKind.Crossbow ? Reference(original.name) : 0f;
                    scale = peer > 0f
                        ? MobLooks.MatchScale(LookLength(donor, look), peer)
                        : FamilyFit(donor, look, kind);
                }
            }
            catch (System.Exception ex)
            {
                // On any exception the result falls back to scale 1 and slide 0. That fallback is
                // cached below like a normal result, so it is not recomputed until the revision
                // changes.
                Plugin.WarnOnce("Monster appearance size", ex);
                scale = 1f;
                slide = 0f;
            }
            fits[key] = scale;
            slides[key] = slide;
            return scale;
        }

        // How far a look's weapon reaches along its own Z in the hand.
        private static float LookReach(GameObject donor, MobLook look)
        {
            // ModelPath is looked up under the donor's root. A missing path makes the reach 0.
            Transform weapon = donor.transform.Find(look.ModelPath);
            return weapon ? Tip(weapon, Quaternion.Euler(look.Rotation), look.Offset) : 0f;
        }

        // How far the natural version of a derived look reaches along its own Z,
        // from the vanilla prefab's attach (or attach_skin).
        private static float Reach(string prefabName)
        {
            // Misses are cached too: a prefab with no attach stores 0 and is not looked up again.
            string key = "reach:" + prefabName;
            float cached;
            if (measures.TryGetValue(key, out cached)) return cached;
            GameObject prefab = ObjectDB.instance
                ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            // Prefers the "attach" child and falls back to "attach_skin".
            Transform root = prefab ? (prefab.transform.Find("attach") ??
                                       prefab.transform.Find("attach_skin")) : null;
            // Measured with identity pose and zero offset, so the reach is in the attach
            // transform's own frame.
            cached = root ? Tip(root, Quaternion.identity, Vector3.zero) : 0f;
            measures[key] = cached;
            return cached;
        }

        /// <summary>
        /// Maximum Reach over the vanilla, craftable items in the same family, leaving out items
        /// that are themselves looks.
        /// </summary>
        private static float LongestReach(GearKind family)
        {
            string key = "longest reach:" + family;
            float cached;
            if (measures.TryGetValue(key, out cached)) return cached;
            cached = 0f;
            // Returns 0 without caching while ObjectDB is absent, so a later call measures again.
            if (!ObjectDB.instance) return cached;
            foreach (string name in AppearanceOrder.VanillaItems())
            {
                MobLook look;
                // Skips looks so that no monster weapon can set the family's bound.
                if (MobLooks.TryGet(name, out look) || !AppearanceOrder.Craftable(name)) continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab && FamilyRules.SameFamily(Classification.Of(prefab).Kind, family))
                    cached = Mathf.Max(cached, Reach(name));
            }
            measures[key] = cached;
            return cached;
        }

        // Fits a look to the length of its family's own craftable base items.
        private static float FamilyFit(GameObject donor, MobLook look, GearKind family)
        {
            // A look with no measurable model keeps scale 1.
            float length = LookLength(donor, look);
            if (length <= 0f) return 1f;
            // A named length reference takes precedence over any family range.
            string name = MobLooks.LengthReference(look, family);
            if (name != null) return MobLooks.MatchScale(length, Reference(name));
            float shortest;
            // Staff families limit the range to items compatible with the look's HeldLike item;
            // other families pass null and use the whole family.
            float reference = Extent(family, FamilyRules.Staff(family)
                     ? look.HeldLike : null, out shortest);
            // Tolerant families scale into the span between the shortest and longest bases, with a
            // flag for bows. Other families fit to the longest only.
            return MobLooks.Tolerant(family) ? MobLooks.RangeScale(length, shortest, reference,
                                                                   family == GearKind.Bow)
                                             : MobLooks.FitScale(length, reference);
        }

        /// <summary>
        /// Same lookup as LookReach, but it measures overall length, and the look's offset plays no
        /// part.
        /// </summary>
        private static float LookLength(GameObject donor, MobLook look)
        {
            Transform weapon = donor.transform.Find(look.ModelPath);
            return weapon ? Length(weapon, Quaternion.Euler(look.Rotation)) : 0f;
        }

        /// <summary>
        /// Mirrors Reach, but caches the attach model's overall length instead of its forward tip.
        /// </summary>
        private static float Reference(string prefabName)
        {
            string key = "reference:" + prefabName;
            float cached;
            if (measures.TryGetValue(key, out cached)) return cached;
            GameObject prefab = ObjectDB.instance
                ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            Transform root = prefab
                ? (prefab.transform.Find("attach") ?? prefab.transform.Find("attach_skin")) : null;
            cached = root ? Length(root, Quaternion.identity) : 0f;
            measures[key] = cached;
            return cached;
        }

        // Longest and shortest, of the craftable bases, in a family -- or, when a
        // held item is given, among the weapons of that family compatible with it.
        private static float Extent(GearKind family, string heldLike, out float shortest)
        {
            // With a null heldLike the key ends in a bare colon, for example "Bow:". The shortest
            // length is stored under the same key with a "min:" prefix.
            string key = family + ":" + heldLike;
            float cached;
            // A hit needs both entries, so the longest and shortest values are only returned as a
            // pair.
            if (measures.TryGetValue(key, out cached) &&
                measures.TryGetValue("min:" + key, out shortest)) return cached;
            cached = 0f;
            shortest = 0f;
            GearSignature held = null;
            if (heldLike != null)
            {
                GameObject weapon = ObjectDB.instance.GetItemPrefab(heldLike);
                // If the held item's prefab is not found, held stays null and no compatibility
                // filter is applied.
                if (weapon) held = Classification.Of(weapon);
            }
            foreach (string name in AppearanceOrder.VanillaItems())
            {
                MobLook look;
                if (MobLooks.TryGet(name, out look) || !AppearanceOrder.Craftable(name)) continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                if (!prefab) continue;
                GearSignature signature = Classification.Of(prefab);
                if (!FamilyRules.SameFamily(signature.Kind, family)) continue;
                if (held != null && !FamilyRules.Compatible(signature, held, false)) continue;
                Transform root = prefab.transform.Find("attach") ?? prefab.transform.Find("attach_skin");
                float length = root ? Length(root, Quaternion.identity) : 0f;
                // Items that measure 0 are skipped so they cannot pull the shortest length down to
                // 0.
                if (length <= 0f) continue;
                cached = Mathf.Max(cached, length);
                // 0 marks shortest as unset. For lengths 1.2, 0.8 and 1.5, cached ends at 1.5 and
                // shortest at 0.8.
                shortest = shortest > 0f ? Mathf.Min(shortest, length) : length;
            }
            measures[key] = cached;
            measures["min:" + key] = shortest;
            return cached;
        }

        // The extent of a transform's meshes along its own Z, from its own pivot,
        // after the given pose and offset. The root's inverse is applied to each
        // mesh's bounds, so the root's own placement comes out of the measure.
        internal static float Tip(Transform root, Quaternion pose, Vector3 offset)
        {
            // Undoes the root's world position and rotation, ignoring its scale, then applies the
            // pose and offset. Meshes are therefore measured from the root's pivot, whatever its
            // placement.
            Matrix4x4 view = Matrix4x4.TRS(offset, pose, Vector3.one)
                           * Matrix4x4.TRS(root.position, root.rotation, Vector3.one).inverse;
            Vector3 lower = Vector3.positiveInfinity, upper = Vector3.negativeInfinity;
            bool found = false;
            // Includes inactive children. A MeshFilter counts only when a MeshRenderer sits on the
            // same object.
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
                if (filter.sharedMesh && filter.GetComponent<MeshRenderer>())
                    Encapsulate(view * filter.transform.localToWorldMatrix, filter.sharedMesh.bounds,
                                ref lower, ref upper, ref found);
            // Skinned meshes use their shared mesh bounds under the renderer's own transform.
            foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer.sharedMesh)
                    Encapsulate(view * renderer.transform.localToWorldMatrix, renderer.sharedMesh.bounds,
                                ref lower, ref upper, ref found);
            // Returns the farthest point along +Z, not the span: a box from z -0.2 to 1.1 gives
            // 1.1.
            return found ? upper.z : 0f;
        }

        /// <summary>
        /// Measures like Tip but returns the longest side of the box, so it does not matter which
        /// axis the model lies along. An extent of (0.1, 0.2, 1.3) gives 1.3.
        /// </summary>
        internal static float Length(Transform root, Quaternion pose)
        {
            Matrix4x4 view = Matrix4x4.TRS(Vector3.zero, pose, Vector3.one)
                           * Matrix4x4.TRS(root.position, root.rotation, Vector3.one).inverse;
            Vector3 lower = Vector3.positiveInfinity, upper = Vector3.negativeInfinity;
            bool found = false;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
                if (filter.sharedMesh && filter.GetComponent<MeshRenderer>())
                    Encapsulate(view * filter.transform.localToWorldMatrix, filter.sharedMesh.bounds,
                                ref lower, ref upper, ref found);
            foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer.sharedMesh)
                    Encapsulate(view * renderer.transform.localToWorldMatrix, renderer.sharedMesh.bounds,
                                ref lower, ref upper, ref found);
            if (!found) return 0f;
            Vector3 extent = upper - lower;
            return Mathf.Max(extent.x, Mathf.Max(extent.y, extent.z));
        }

        /// <summary>
        /// Transforms all eight corners of a local bounds box and grows min and max around them.
        /// The three low bits of i choose the sign for each axis; for example i = 5 gives +x, -y,
        /// +z. A rotated mesh can therefore yield a box larger than the mesh itself.
        /// </summary>
        private static void Encapsulate(Matrix4x4 matrix, Bounds bounds,
            ref Vector3 min, ref Vector3 max, ref bool any)
        {
            Vector3 center = bounds.center, e = bounds.extents;
            for (int i = 0; i < 8; i++)
            {
                Vector3 world = matrix.MultiplyPoint3x4(center + new Vector3(
                    (i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z));
                min = Vector3.Min(min, world);
                max = Vector3.Max(max, world);
                any = true;
            }
        }

        /// <summary>
        /// Returns an empty string for prefabs that are not looks. The checks run in this order:
        /// recolor, then trophy, then helmet, then weapon families.
        /// </summary>
        internal static string Describe(GameObject prefab)
        {
            MobLook look;
            if (!prefab || !MobLooks.TryGet(prefab.name, out look)) return "";
            // Prints "command only" in place of the unlock list when the look can only be unlocked
            // by command.
            string how = "; unlock " + (look.CommandOnly ? "command only"
                                                         : string.Join("/", look.Unlocks));
            if (look.Recolor) return look.Source + " recolor of " + look.Original + how;
            if (look.Trophy)
                return "Trophy helmet" + how +
                       "; rigid x" + look.HelmetScale.ToString("0.###");
            if (look.Helmet)
                return "Monster helmet" + how +
                       "; rigid x" + look.HelmetScale.ToString("0.###");
            List<string> said = new List<string>();
            foreach (GearKind family in look.Families)
            {
                // Follows Fit's order of routes. The tolerant and length-reference case prints an
                // actual FamilyFit scale measured on this prefab; the other cases print the rule,
                // with the measured reach where one applies.
                string sizing = MobLooks.Tolerant(family) || MobLooks.LengthReference(look, family) != null ? " x" +
                              FamilyFit(prefab, look, family).ToString("0.###")
                    : family == GearKind.Crossbow ? " at each item's length"
                    : MobLooks.LongestReference(look, family, out GearKind reference)
                        ? " at the longest craftable " + reference +
                          "'s reach (" + LongestReach(reference).ToString("0.###") + " m), whatever the item"
                    : MobLooks.ToLongest(family)
                        ? " no longer than the longest craftable one (" +
                          LongestReach(family).ToString("0.###") + " m reach), no shorter than each item"
                    : " to each item's reach (+10%" +
                      (look.Guard > 0f && (family == GearKind.Sword1H || family == GearKind.Sword2H)
                            ? ", hand up to the guard at " + look.Guard.ToString("0.###") + " m" : "") + ")";
                said.Add(family + sizing);
            }
            // Adds the projectile, the family it applies to, and its explosion, only when the look
            // has a projectile.
            string shot = look.Projectile == null ? ""
                : "; shoots " + look.Projectile +
                  (look.ProjectileFor != null ? " on " + look.ProjectileFor : "") +
                  (look.Explosion ? ", with its explosion" : "");
            return "Monster weapon" + how + "; " + string.Join(", ", said) + shot;
        }
    }
}
