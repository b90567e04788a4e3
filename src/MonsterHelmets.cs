/*
 * Builds and caches a wearable model for each monster look, keyed by prefab name and built from a
 * donor object. There are two ways to build one. Build rebuilds the donor's skinned meshes as
 * static mesh pieces, and Trophy copies the whole trophy model and strips it down. Model is the
 * entry point: it reuses a live cached object, refuses prefabs that already failed under the
 * current Plugin.VisualRevision, and otherwise builds the model and records whether that worked.
 * Wearable caches, per revision, whether a trophy donor draws anything. InvalidateTrophy clears
 * all three caches for one trophy and destroys its built object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JallaFen;

internal static class MonsterHelmets
{
    /// <summary>
    /// Built holders by prefab; an entry can hold a destroyed Unity object, which the truthiness
    /// checks treat as missing.
    /// </summary>
    private static readonly Dictionary<string, GameObject> models = new(StringComparer.Ordinal);
    /// <summary>
    /// Prefab to the VisualRevision at which building failed, so a later revision allows one retry.
    /// </summary>
    private static readonly Dictionary<string, int> failed = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, bool> wearable = new(StringComparer.Ordinal);
    /// <summary>
    /// Revision the wearable answers belong to; when VisualRevision changes, every cached answer is
    /// dropped together.
    /// </summary>
    private static int wearableRevision = -1;

    internal static void InvalidateTrophy(string prefab)
    {
        // Only trophy prefabs are evicted; rebuilt helmets stay cached.
        if (!MobLooks.IsTrophy(prefab)) return;
        // The holder is destroyed only if still alive, but the Remove calls run either way, so a
        // dead entry is dropped too.
        if (models.TryGetValue(prefab, out GameObject gear) && gear) UnityEngine.Object.Destroy(gear);
        models.Remove(prefab);
        failed.Remove(prefab);
        wearable.Remove(prefab);
    }

    internal static GameObject Model(GameObject donor)
    {
        // Null for a missing donor, an unknown donor name, or a look without the Helmet flag.
        if (!donor || !MobLooks.TryGet(donor.name, out MobLook look) || !look.Helmet) return null;
        if (models.TryGetValue(look.Prefab, out GameObject cache) && cache) return cache;
        // A failure only blocks its own revision: a failure recorded at revision 3 makes calls at
        // revision 3 return null without rebuilding, and a call at revision 4 tries again.
        if (failed.TryGetValue(look.Prefab, out int failedRevision) && failedRevision == Plugin.VisualRevision) return null;
        cache = null;
        string fault = (look.Trophy ? "Trophy helmet " : "Monster helmet ") + look.Prefab;
        // A thrown exception is reported under the fault key and leaves cache null, so it takes
        // the same failure path as a build that returned null.
        try { cache = look.Trophy ? Trophy(donor, look) : Build(donor, look); }
        catch (Exception error) { Plugin.WarnOnce(fault, error); }
        if (cache)
        {
            models[look.Prefab] = cache;
            failed.Remove(look.Prefab);
            return cache;
        }
        Plugin.WarnOnce(fault, new InvalidOperationException(
            (look.Trophy ? "No trophy model to wear" : "No helmet mesh to rebuild") +
            "; the real helmet is shown instead."));
        // Drops a destroyed holder so the stale entry is not kept beside the failure record.
        models.Remove(look.Prefab);
        failed[look.Prefab] = Plugin.VisualRevision;
        return null;
    }

    internal static bool Wearable(GameObject donor)
    {
        // Only trophy looks can be wearable.
        if (!donor || !MobLooks.TryGet(donor.name, out MobLook look) || !look.Trophy) return false;
        // Shares Model's failure record, so a trophy that failed to build is not wearable in that
        // revision.
        if (failed.TryGetValue(look.Prefab, out int failedRevision) && failedRevision == Plugin.VisualRevision) return false;
        if (wearableRevision != Plugin.VisualRevision)
        {
            wearableRevision = Plugin.VisualRevision;
            wearable.Clear();
        }
        if (wearable.TryGetValue(look.Prefab, out bool answer)) return answer;
        Transform trophy = donor.transform.Find(look.ModelPath);
        // A missing model path answers false, and false answers are cached as well as true ones.
        answer = trophy && InvalidLooks.Drawn(trophy, trophy);
        wearable[look.Prefab] = answer;
        return answer;
    }

    /// <summary>
    /// Every skinned mesh under the donor's model path becomes a MeshFilter/MeshRenderer child of
    /// one inactive holder. Each piece shares the mesh, materials and shadow settings and gets the
    /// same helmet position, rotation and uniform scale.
    /// </summary>
    private static GameObject Build(GameObject donor, MobLook look)
    {
        Transform donorModel = donor.transform.Find(look.ModelPath);
        if (!donorModel) return null;
        GameObject gear = new("attach");
        // The holder stays inactive and survives scene loads; the cache keeps it as a template.
        gear.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(gear);
        gear.layer = donorModel.gameObject.layer;
        // HelmetRotation is read as x, y, z, w, so it needs at least four entries.
        Quaternion rotation = new(look.HelmetRotation[0], look.HelmetRotation[1], look.HelmetRotation[2], look.HelmetRotation[3]);
        foreach (SkinnedMeshRenderer renderer in donorModel.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!renderer.sharedMesh) continue;
            GameObject piece = new(renderer.name,
                typeof(MeshFilter), typeof(MeshRenderer)) { layer = renderer.gameObject.layer };
            piece.transform.SetParent(gear.transform, false);
            piece.transform.localPosition = look.HelmetPosition;
            piece.transform.localRotation = rotation;
            piece.transform.localScale = Vector3.one * look.HelmetScale;
            piece.GetComponent<MeshFilter>().sharedMesh = renderer.sharedMesh;
            MeshRenderer worn = piece.GetComponent<MeshRenderer>();
            worn.sharedMaterials = renderer.sharedMaterials;
            worn.shadowCastingMode = renderer.shadowCastingMode;
            worn.receiveShadows = renderer.receiveShadows;
        }
        // If every renderer lacked a mesh, no piece was added; the empty holder is destroyed and
        // Model records a failure.
        if (gear.transform.childCount == 0)
        {
            UnityEngine.Object.Destroy(gear);
            return null;
        }
        return gear;
    }

    /// <summary>
    /// Copies the trophy model under an inactive holder, poses it, strips it, and rejects it if any
    /// behaviour remains or nothing is drawn.
    /// </summary>
    private static GameObject Trophy(GameObject donor, MobLook look)
    {
        Transform source = donor.transform.Find(look.ModelPath);
        if (!source) return null;
        GameObject gear = new("attach");
        gear.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(gear);
        gear.layer = source.gameObject.layer;
        // The flag is held true while copying so network views on the copy skip their
        // initialisation; finally restores the previous value even when an exception is thrown.
        bool suppress = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try
        {
            GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, gear.transform, false);
            copy.name = "JallaFen trophy";
            // Pose supplies the position, rotation and fit. Scale is ModelScale times fit, so
            // ModelScale (1, 1, 1) with fit 0.5 gives 0.5 on each axis.
            TrophyFits.Pose(look, out Vector3 position, out Quaternion rotation, out float fit);
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            copy.transform.localScale = look.ModelScale * fit;
            // Level-of-detail trimming, overlay stripping and the leave-out list all run before
            // the behaviour check, so whatever they remove cannot reject the trophy.
            FirstLevelOnly(copy);
            VisualOverlay.Strip(copy, false);
            LeaveOut(copy, look);
            foreach (MonoBehaviour component in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Any behaviour left on the copy, other than the ambient light
                // driver and the material notifier, rejects the trophy.
                if (component && !ParticleLayers.IsAmbientLightDriver(component) &&
                    component is not MaterialManNotifier)
                    throw new InvalidOperationException(
                        $"The trophy's {component.GetType().Name} could not be removed.");
            }
            // Effects are resized with the same fit that scaled the model.
            SizeEffects(copy, fit);
            // The copy is activated inside a still-inactive holder; the "equiped" child is
            // switched on separately.
            copy.SetActive(true);
            Transform equipped = copy.transform.Find("equiped");
            if (equipped) equipped.gameObject.SetActive(true);
            // A copy that draws nothing is destroyed and yields null instead of a blank helmet.
            if (!InvalidLooks.Drawn(copy.transform, copy.transform))
            {
                UnityEngine.Object.Destroy(gear);
                return null;
            }
            if (TrophyFits.Current(look.Prefab).Hood) TrophyHood.Add(gear);
            return gear;
        }
        catch
        {
            UnityEngine.Object.Destroy(gear);
            throw;
        }
        finally { ZNetView.m_forceDisableInit = suppress; }
    }

    /// <summary>
    /// Paths are relative to the copy. A missing path warns once per prefab and path and is
    /// skipped.
    /// </summary>
    private static void LeaveOut(GameObject copy, MobLook look)
    {
        if (look.LeftOut == null) return;
        foreach (string path in look.LeftOut)
        {
            Transform piece = copy.transform.Find(path);
            if (!piece)
            {
                Plugin.WarnOnce($"Trophy helmet {look.Prefab} {path}", new InvalidOperationException(
                    $"The trophy has no {path} to leave out; nothing was removed."));
                continue;
            }
            // DestroyImmediate removes the piece at once, so the truthiness check afterwards can
            // tell whether it really went away.
            UnityEngine.Object.DestroyImmediate(piece.gameObject);
            if (piece) throw new InvalidOperationException(
                $"The trophy's {path} could not be removed.");
        }
    }

    private static void FirstLevelOnly(GameObject copy)
    {
        // Renderers that appear only in later detail levels are switched off,
        // then the LOD group itself is removed.
        foreach (LODGroup group in copy.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] levels = group.GetLODs();
            HashSet<Renderer> keep = new();
            if (levels.Length > 0 && levels[0].renderers != null)
                foreach (Renderer renderer in levels[0].renderers)
                    if (renderer) keep.Add(renderer);
            // A renderer listed in level 0 and in later levels stays on. With A and B in level 0
            // and B and C in level 1, only C is disabled.
            for (int level = 1; level < levels.Length; level++)
                if (levels[level].renderers != null)
                    foreach (Renderer renderer in levels[level].renderers)
                        if (renderer && !keep.Contains(renderer)) renderer.enabled = false;
            // Removed immediately, so the group can no longer switch renderers back on.
            UnityEngine.Object.DestroyImmediate(group);
        }
    }

    // Scales the copied trophy's particles and lights along with its model.
    private static void SizeEffects(GameObject copy, float scale)
    {
        float multiply = MobLooks.EffectScale(scale);
        // Does nothing for a non-positive factor or one within 0.0001 of 1.
        if (multiply <= 0 || Mathf.Abs(multiply - 1) < 0.0001f) return;
        foreach (ParticleSystem system in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystemScalingMode mode = system.main.scalingMode;
            // Systems in Hierarchy scaling mode are skipped; all others are shrunk by the factor.
            if (mode == ParticleSystemScalingMode.Hierarchy) continue;
            EffectFitting.Shrink(system, multiply);
            // Only Local-mode systems also get their shape position and scale multiplied, and
            // shapes taken from a mesh, skinned mesh or sprite renderer are left unchanged.
            if (mode != ParticleSystemScalingMode.Local) continue;
            ParticleSystem.ShapeModule shape = system.shape;
            if (shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer ||
                shape.shapeType == ParticleSystemShapeType.MeshRenderer ||
                shape.shapeType == ParticleSystemShapeType.SpriteRenderer) continue;
            shape.position *= multiply;
            shape.scale *= multiply;
        }
        // Light ranges scale linearly; a range of 4 with a factor of 0.5 becomes 2.
        foreach (Light light in copy.GetComponentsInChildren<Light>(true))
            light.range *= multiply;
    }
}
