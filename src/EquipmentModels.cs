using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace JallaFen;

/// <summary>
/// Resolves the donor model for each native equipment child. Epic Loot decides
/// when Valheim asks for this list; Cosmetics selects the actual displayed
/// prefab localized for that item.
/// </summary>
internal static class EquipmentModels
{
    private sealed class Pose
    {
        internal Vector3 Offset;
        internal Quaternion Rotation;
        internal float Scale;
    }
    private static readonly ConditionalWeakTable<GameObject, Pose> Poses = new();

    /// <summary>
    /// While particles are being built this yields the original item's prefab rather than the
    /// donor. It is null when there is no context or no ObjectDB.
    /// </summary>
    private static GameObject ContextPrefab()
    {
        var context = Visuals.Current;
        if (context == null) return null;
        if (Visuals.BuildingParticles <= 0) return context.Donor;
        return ObjectDB.instance
            ? ObjectDB.instance.GetItemPrefab(context.OriginalHash)
            : null;
    }

    /// <summary>
    /// Yields a replacement only for the context prefab's own root. Any other transform, including
    /// its children, gets null.
    /// </summary>
    private static GameObject Registered(
        Transform root,
        out Compatibility.ModelRule rule)
    {
        rule = null;
        var prefab = ContextPrefab();
        // Only the owner item's registered locations may be redirected.
        if (!prefab || root != prefab.transform) return null;

        var model = VisualCapabilities.Registered(
            prefab, prefab, ModelPurpose.Equipped, out rule);
        if (!model) return null;

        var kind = Classification.Of(prefab).Kind;
        // Weapon attachment bones carry plain prop models on every current
        // compatible visual preset, including custom FashionBetter presets and
        // the stock graph. Full-body clothing attachments exist only after a
        // skinned preparation has added their skeleton, so a missing skinned
        // flag never justifies replacing static chest or leg armor.
        if (!rule.Skinned &&
            (kind == GearKind.Chest || kind == GearKind.Legs ||
             kind == GearKind.Cape))
            return null;
        return model;
    }

    private static GameObject Helmet(Transform root)
    {
        // Helmet redirection is suspended while particles are built.
        var prefab = Visuals.BuildingParticles > 0 ? null : ContextPrefab();
        return prefab && root == prefab.transform
            ? MonsterHelmets.Model(prefab)
            : null;
    }

    /// <summary>A trophy still displaying its humanoid original must contribute
    /// no real attachment lists.</summary>
    private static bool Unbuilt(Transform root)
    {
        var prefab = Visuals.BuildingParticles > 0 ? null : ContextPrefab();
        return prefab && root == prefab.transform && MobLooks.IsTrophy(prefab.name);
    }

    internal static int ChildCount(Transform root)
    {
        // A redirected root reports exactly one child, and a helmet takes precedence over a
        // registered model. Child must use the same precedence so both agree on what index 0 is.
        if (Helmet(root) || Registered(root, out _)) return 1;
        // An unbuilt trophy reports zero children, so callers never enumerate its humanoid parts.
        return Unbuilt(root) ? 0 : root.childCount;
    }

    /// <summary>Copy donor head/beard behavior only onto the exact owner trophy
    /// prefab, so unrelated clones keep their own size and hair hiding.</summary>
    internal static void TrophyHides(
        int itemHash,
        ref ItemDrop.ItemData.HelmetHairType hideHair,
        ref ItemDrop.ItemData.HelmetHairType hideBeard)
    {
        var context = Visuals.Current;
        // Any failed condition returns early and leaves both hair values exactly as the caller
        // passed them.
        if (context == null || context.OriginalHash != itemHash ||
            Visuals.BuildingParticles > 0 || !context.Donor ||
            !MobLooks.TryGet(context.Donor.name, out var mob) ||
            !mob.Trophy) return;
        var fit = TrophyFits.Current(mob.Prefab);
        // Half only when the head is shown and the mob is worn as a hat; every other combination
        // hides hair.
        hideHair = fit.ShowHead &&
            mob.Wear == TrophyWear.Hat
            ? ItemDrop.ItemData.HelmetHairType.Half
            : ItemDrop.ItemData.HelmetHairType.Hidden;
        hideBeard = fit.ShowBeard
            ? ItemDrop.ItemData.HelmetHairType.Default
            : ItemDrop.ItemData.HelmetHairType.Hidden;
    }

    internal static Transform Child(Transform root, int index)
    {
        var helmet = Helmet(root);
        if (helmet && index == 0) return helmet.transform;
        var model = Registered(root, out _);
        return model && index == 0 ? model.transform : root.GetChild(index);
    }

    /// <summary>Hide only patched replacements from the core's donor-name
    /// matching, preserving it for ordinary objects.</summary>
    internal static string ModelName(Object value)
    {
        var prefab = ContextPrefab();
        if (prefab)
        {
            var model = Registered(prefab.transform, out var rule);
            if (model &&
                (value == model || value == model.transform))
                return rule.Skinned ? "attach_skin" : "attach";
        }
        return value.name;
    }

    internal static void Place(GameObject instance)
    {
        var prefab = ContextPrefab();
        // Helmet-redirected prefabs are never posed here.
        if (!instance || !prefab || Helmet(prefab.transform) ||
            !Registered(prefab.transform, out var rule)) return;

        // Natural clothing and armor must not be upsized on their Equipped
        // rails. Only the context-owned placement object receives the donor
        // adaptation; trophies keep their distinct headgear fit.
        float slide = 0f;
        // While particles are built the fit stays 1, so only the plain rule offset and scale
        // apply.
        float fit =
            Visuals.BuildingParticles > 0 ? 1f :
            MobLookVisuals.Fit(
                prefab, MobLookVisuals.Original(Visuals.Current.OriginalHash),
                out slide);

        // The core assigns one crafting-station scale to the whole returned
        // attachment, so authored child ratios must be recorded around it and
        // compensated in Unpose. Position is authored in the owning
        // attach bone's parent-local space, not the mutable model display
        // root's local space.
        var before = instance.transform.localScale;
        // Slide moves the offset backwards along forward. Offset (0,0,0.1), slide 0.02 and fit 1.5
        // give (0,0,0.08), so the position grows by (0,0,0.12).
        var offset = rule.Offset - Vector3.forward * slide;
        instance.transform.localPosition +=
            offset * fit;
        instance.transform.localRotation *=
            Quaternion.Euler(rule.Rotation);
        instance.transform.localScale = Vector3.Scale(
            before, rule.Scale) * fit;
        // ConditionalWeakTable.Add throws on an existing key, so a re-placed instance must drop
        // its old pose first.
        Poses.Remove(instance);
        // The offset is stored divided by the pre-placement scale. Only rule.Scale.x is kept, so
        // Unpose undoes a uniform scale.
        Poses.Add(instance, new Pose
        {
            Offset = new Vector3(
                offset.x * fit / before.x,
                offset.y * fit / before.y,
                offset.z * fit / before.z),
            Rotation = Quaternion.Euler(rule.Rotation),
            Scale = rule.Scale.x * fit
        });
    }

    internal static void Unpose(Transform child, Transform model)
    {
        // Models that were never posed, or whose scale is not positive, are left untouched, which
        // also avoids dividing by zero.
        if (!child || !model || !Poses.TryGetValue(model.gameObject, out var pose) ||
            pose.Scale <= 0f) return;
        // Compensate the compact authored overrides so the core's own
        // crafting-station and gameplay decisions remain intact.
        var inverseR = Quaternion.Inverse(pose.Rotation);
        // Undo in reverse order: subtract the offset, then unrotate, then unscale. With
        // rule.Scale.x 2 and fit 1.5 the pose scale is 3, so positions shrink to a third.
        child.localPosition =
            inverseR *
            (child.localPosition - pose.Offset) *
            (1f / pose.Scale);
        child.localRotation = inverseR * child.localRotation;
        child.localScale = child.localScale * (1f / pose.Scale);
    }
}
