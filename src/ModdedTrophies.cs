/*
 * Scans the ObjectDB items for non-vanilla trophies and registers each usable one as a modded
 * trophy look. Looks that are already registered as modded are bound to TrophyFits again. A trophy
 * is used only if its name works as a config key, its attach or attach_skin model is drawn, every
 * skinned bone stays inside that model, and its mesh bounds give a finite starting pose.
 * Definitions are invalidated once, after the scan, if anything was added.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace JallaFen
{
    internal static class ModdedTrophies
    {
        // Registers a trophy look for each installed trophy item that is not vanilla.
        internal static void Discover(ObjectDB database)
        {
            // The vanilla snapshot is required, because without it vanilla items cannot be told
            // apart from modded ones.
            if (!database || database.m_items == null || !AppearanceOrder.HasVanillaSnapshot) return;
            bool changed = false;
            foreach (GameObject prefab in database.m_items)
            {
                if (!prefab || AppearanceOrder.IsVanilla(prefab.name)) continue;
                // Each item gets its own try block, so a failing prefab only produces a warning
                // and the scan continues.
                try
                {
                    MobLook existing;
                    // Names that are already registered are never added twice; modded ones are
                    // only bound again.
                    if (MobLooks.TryGet(prefab.name, out existing))
                    {
                        if (existing.Modded) TrophyFits.BindLook(existing);
                        continue;
                    }
                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    ItemDrop.ItemData.SharedData shared = drop != null && drop.m_itemData != null
                        ? drop.m_itemData.m_shared : null;
                    if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                    // A name that cannot be a config key fails here and is skipped.
                    new ConfigDefinition("Trophy fitting", prefab.name);
                    Transform attach = prefab.transform.Find("attach");
                    // Falls back to attach_skin when attach is missing or not drawn.
                    if (!attach || !InvalidLooks.Drawn(attach, attach))
                        attach = prefab.transform.Find("attach_skin");
                    Vector3 position;
                    float scale;
                    if (!attach || !InvalidLooks.Drawn(attach, attach) ||
                        !SelfContained(attach) || !StartingPose(attach, out position, out scale))
                        continue;
                    // The rotation is passed to the look as x, y, z, w.
                    Quaternion pose = attach.localRotation;
                    // Uses the localized item name when Localization exists, and the prefab name
                    // when the result is empty.
                    string name = Localization.instance == null
                        ? shared.m_name : Localization.instance.Localize(shared.m_name);
                    if (string.IsNullOrEmpty(name)) name = prefab.name;
                    MobLook look = new MobLook(prefab.name, name, 0, position,
                        new[] { pose.x, pose.y, pose.z, pose.w }, scale, true, attach.name)
                    { ModelScale = attach.localScale };
                    // When AddModdedTrophy refuses the look, nothing is bound and the changed flag
                    // is left alone.
                    if (!MobLooks.AddModdedTrophy(look)) continue;
                    changed = true;
                    TrophyFits.BindLook(look);
                }
                catch (Exception ex) { Plugin.WarnOnce("Modded trophy " + prefab.name, ex); }
            }
            if (changed) Plugin.InvalidateDefinitions();
        }

        /// <summary>
        /// Rejects the model if any skinned renderer's root bone or bones lie outside its subtree.
        /// Null bones are ignored.
        /// </summary>
        private static bool SelfContained(Transform model)
        {
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.rootBone && !renderer.rootBone.IsChildOf(model)) return false;
                foreach (Transform bone in renderer.bones)
                    if (bone && !bone.IsChildOf(model)) return false;
            }
            return true;
        }

        private static bool StartingPose(Transform model, out Vector3 position, out float scale)
        {
            position = Vector3.zero;
            scale = 1f;
            Vector3 lower = Vector3.zero, upper = Vector3.zero;
            bool found = false;
            // Maps world space into the model's local frame, then applies the model's local
            // rotation and scale again. Bounds come out as seen from its parent, minus its local
            // position.
            Matrix4x4 view = Matrix4x4.TRS(Vector3.zero, model.localRotation, model.localScale)
                * model.worldToLocalMatrix;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                // Skips disabled renderers and any renderer under a hidden branch.
                if (!renderer.enabled || !DrawnBranch(renderer.transform, model)) continue;
                Mesh mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh
                    : renderer is MeshRenderer ? renderer.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (!mesh) continue;
                Bounds bounds = mesh.bounds;
                Matrix4x4 matrix = view * renderer.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 point = matrix.MultiplyPoint3x4(bounds.center + new Vector3(
                        (i & 1) == 0 ? -bounds.extents.x : bounds.extents.x,
                        (i & 2) == 0 ? -bounds.extents.y : bounds.extents.y,
                        (i & 4) == 0 ? -bounds.extents.z : bounds.extents.z));
                    // A single non-finite corner rejects the whole trophy.
                    if (!Finite(point.x) || !Finite(point.y) || !Finite(point.z)) return false;
                    // The first corner seeds the box, so it never starts from infinities.
                    if (!found) { lower = upper = point; found = true; }
                    else { lower = Vector3.Min(lower, point); upper = Vector3.Max(upper, point); }
                }
            }
            return found && TrophyFitBounds.Normalize(lower, upper, out position, out scale);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Walks up from node to model. It fails on an inactive node, unless that node is named
        /// "equiped" and is a direct child of the model. It also fails on reaching null, which
        /// means node was not under the model at all.
        /// </summary>
        private static bool DrawnBranch(Transform node, Transform model)
        {
            for (; node != model; node = node.parent)
                if (!node || !node.gameObject.activeSelf &&
                    (node.name != "equiped" || node.parent != model)) return false;
            return true;
        }
    }
}
