using System.Collections.Generic;
using UnityEngine;

namespace JallaFen;

/// <summary>
/// Makes assembled effects follow the body they are painted on.  Where the
/// body has a skin, every emitter is steered onto it.  Otherwise the layer's
/// emitters and lights are moved and scaled so the effect's reach matches
/// the body's reach along the frame's forward axis.
/// </summary>
internal static class EffectFitting
{
    /// <summary>
    /// Fits one effect layer to the model.  <paramref name="copyScale"/>
    /// additionally shrinks or grows the particles of locally scaled systems.
    /// </summary>
    internal static void Fit(GameObject layer, Transform model, Transform frame,
        bool monster, float copyScale = 1f)
    {
        if (!layer || !model || !frame) return;
        List<Light> loose = Lights(layer);
        SkinnedMeshRenderer body = BodySkin(model);
        if (body)
        {
            Skin(layer, body);
            foreach (Light light in loose)
                Place(light.transform, body.bounds.center);
            return;
        }
        List<ParticleSystem> systems = new List<ParticleSystem>();
        foreach (ParticleSystem system in
            layer.GetComponentsInChildren<ParticleSystem>(true))
            if (system.emission.enabled) systems.Add(system);
        // Without emitting systems nothing is fitted, and lights stay where they are as well.
        if (systems.Count == 0) return;
        Matrix4x4 toFrame = frame.worldToLocalMatrix;
        int side = Side(systems, layer.transform, toFrame);
        float length;
        // Both reaches must measure over 0.02, or the scale stays 1. The body is measured without
        // our nodes or unrendered renderers; the layer is measured with everything still enabled.
        float scale = Extent(model, toFrame, side, false, out length)
            && Extent(layer.transform, toFrame, side, true, out float covered)
            ? ParticleEffects.Scale(length, covered, monster) : 1f;
        // Scale factors within half a percent of 1 count as no change, so near-fits are left where
        // they are.
        bool gather = Mathf.Abs(scale - 1f) >= 0.005f;
        bool shrink = Mathf.Abs(copyScale - 1f) >= 0.005f;
        if (!gather && !shrink) return;
        bool[] carried = new bool[systems.Count];
        // Renderer-bound shapes become mesh shapes before any emitter moves. ToMesh bakes the
        // renderer's placement relative to the emitter where it stands now, so after the move the
        // mesh travels with the emitter instead of staying on the renderer.
        for (int i = 0; gather && i < systems.Count; i++)
        {
            ParticleSystem.ShapeModule shape = systems[i].shape;
            if (!shape.enabled ||
                (shape.shapeType != ParticleSystemShapeType.MeshRenderer &&
                    shape.shapeType != ParticleSystemShapeType.SkinnedMeshRenderer))
                continue;
            carried[i] = ToMesh(systems[i], shape);
        }
        // All targets are computed before anything is placed. A system or light may sit under
        // another one, and placing the parent first would shift the child's world position before
        // it is read.
        Vector3[] systemPositions = new Vector3[systems.Count];
        for (int i = 0; i < systems.Count; i++)
            systemPositions[i] = frame.TransformPoint(
                toFrame.MultiplyPoint3x4(systems[i].transform.position) * scale);
        Vector3[] lightPositions = new Vector3[loose.Count];
        for (int i = 0; i < loose.Count; i++)
            lightPositions[i] = frame.TransformPoint(
                toFrame.MultiplyPoint3x4(loose[i].transform.position) * scale);
        for (int i = 0; i < systems.Count; i++)
        {
            if (gather) Place(systems[i].transform, systemPositions[i]);
            ParticleSystem.ShapeModule shape = systems[i].shape;
            bool sizedStart = systems[i].main.scalingMode ==
                ParticleSystemScalingMode.Local;
            if (sizedStart && shrink) Shrink(systems[i], copyScale);
            // Locally scaled emitters with their own shape also take copyScale, for example 0.8 ×
            // 0.5 = 0.4. Carried or renderer-bound shapes take only the fitting scale.
            float grow = sizedStart && !carried[i] && !OnRenderer(shape)
                ? scale * copyScale : scale;
            // Factors within 0.0001 of 1 leave the shape untouched.
            if (Mathf.Abs(grow - 1f) < 0.0001f) continue;
            // The shape's placement and extent are not scaled with the
            // moved emitter, so they are scaled by hand.
            shape.position *= grow;
            shape.scale *= grow;
        }
        for (int i = 0; gather && i < loose.Count; i++)
            Place(loose[i].transform, lightPositions[i]);
    }

    /// <summary>
    /// Scales a system's particle sizes, speeds, forces, velocity limits
    /// and noise strengths by one factor.
    /// </summary>
    internal static void Shrink(ParticleSystem system, float factor)
    {
        ParticleSystem.MainModule main = system.main;
        // Per-axis start sizes have their own multipliers, and the single multiplier would leave
        // them unchanged.
        if (main.startSize3D)
        {
            main.startSizeXMultiplier *= factor;
            main.startSizeYMultiplier *= factor;
            main.startSizeZMultiplier *= factor;
        }
        else main.startSizeMultiplier *= factor;
        // Speed is scaled along with size, so distances travelled shrink or grow with the
        // particles.
        main.startSpeedMultiplier *= factor;
        ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
        if (velocity.enabled)
        {
            velocity.xMultiplier *= factor;
            velocity.yMultiplier *= factor;
            velocity.zMultiplier *= factor;
            velocity.radialMultiplier *= factor;
        }
        ParticleSystem.ForceOverLifetimeModule force = system.forceOverLifetime;
        if (force.enabled)
        {
            force.xMultiplier *= factor;
            force.yMultiplier *= factor;
            force.zMultiplier *= factor;
        }
        ParticleSystem.LimitVelocityOverLifetimeModule limit =
            system.limitVelocityOverLifetime;
        if (limit.enabled)
        {
            if (limit.separateAxes)
            {
                limit.limitXMultiplier *= factor;
                limit.limitYMultiplier *= factor;
                limit.limitZMultiplier *= factor;
            }
            else limit.limitMultiplier *= factor;
        }
        ParticleSystem.NoiseModule noise = system.noise;
        if (noise.enabled)
        {
            if (noise.separateAxes)
            {
                noise.strengthXMultiplier *= factor;
                noise.strengthYMultiplier *= factor;
                noise.strengthZMultiplier *= factor;
            }
            else noise.strengthMultiplier *= factor;
        }
    }

    /// <summary>
    /// Shapes that emit from a renderer's own geometry.
    /// </summary>
    private static bool OnRenderer(ParticleSystem.ShapeModule shape) =>
        shape.shapeType == ParticleSystemShapeType.MeshRenderer ||
        shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer ||
        shape.shapeType == ParticleSystemShapeType.SpriteRenderer;

    /// <summary>
    /// Which way the emission reaches along the frame's forward axis:
    /// -1 behind, 0 to both sides, 1 ahead — judged from the emission
    /// volumes of the active, steadily emitting systems.
    /// </summary>
    private static int Side(List<ParticleSystem> systems, Transform root,
        Matrix4x4 toFrame)
    {
        float back = float.MaxValue, forward = float.MinValue;
        foreach (ParticleSystem system in systems)
        {
            if (!Active(system.transform, root) || !Steady(system)) continue;
            Bounds box = EmissionBox(system, toFrame);
            back = Mathf.Min(back, box.min.z);
            forward = Mathf.Max(forward, box.max.z);
        }
        // With no active, steadily emitting system, back stays above forward and the emission
        // counts as ahead.
        if (back > forward) return 1;
        // It counts as both sides only when the smaller side exceeds a quarter of the span. Back
        // -2 and forward 3 give 2 > 1.25, so both sides; back -1 and forward 3 give 1, not above
        // 1, so ahead.
        if (back < 0f && forward > 0f &&
            Mathf.Min(forward, -back) > 0.25f * (forward - back)) return 0;
        // Otherwise the side reaching further wins, and a tie counts as ahead.
        return back + forward >= 0f ? 1 : -1;
    }

    /// <summary>
    /// How far the renderers under root reach along the frame's forward
    /// axis on the given side.  Unless hidden renderers count, renderers
    /// switched off from rendering and our own nodes are skipped.
    /// </summary>
    private static bool Extent(Transform root, Matrix4x4 toFrame, int side,
        bool hidden, out float length)
    {
        float back = float.MaxValue, forward = float.MinValue;
        // Inactive objects are never gathered. Disabled renderers are skipped even when hidden
        // renderers count.
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(false))
        {
            if (!renderer.enabled) continue;
            if (!hidden && (renderer.forceRenderingOff ||
                Ours(renderer.transform, root))) continue;
            Mesh mesh = MeshOf(renderer);
            if (!mesh) continue;
            Bounds box = Corners(
                toFrame * renderer.transform.localToWorldMatrix,
                mesh.bounds.min, mesh.bounds.max);
            back = Mathf.Min(back, box.min.z);
            forward = Mathf.Max(forward, box.max.z);
        }
        // With back -0.5 and forward 2, the length is 2 ahead, 0.5 behind, or 2.5 for both sides.
        // An empty result gives 0.
        length = back > forward ? 0f : side > 0 ? forward :
            side < 0 ? -back : forward - back;
        return length > 0.02f;
    }

    /// <summary>
    /// The layer's lights outside our glow nodes that carry no particle
    /// systems beneath them.
    /// </summary>
    private static List<Light> Lights(GameObject layer)
    {
        List<Light> found = new List<Light>();
        foreach (Light light in layer.GetComponentsInChildren<Light>(true))
        {
            if (InGlow(light.transform, layer.transform)) continue;
            // Lights with a particle system anywhere beneath them are left out.
            if (light.GetComponentsInChildren<ParticleSystem>(true).Length == 0)
                found.Add(light);
        }
        return found;
    }

    private static bool InGlow(Transform node, Transform root)
    {
        while (node && node != root)
        {
            if (node.name == ParticleLayers.GlowName) return true;
            node = node.parent;
        }
        return false;
    }

    /// <summary>
    /// Moves a node to a world position through a new pivot parent, so the
    /// node's own transform stays untouched.
    /// </summary>
    private static void Place(Transform node, Vector3 world)
    {
        // Every call adds a new pivot, so placing a node twice stacks two pivots. The name starts
        // with "JallaFen", so Ours skips it when measuring reach or choosing the skin.
        Transform pivot = new GameObject("JallaFen pivot").transform;
        // Under the same parent with an identity local transform, the pivot adds nothing to the
        // node's world pose.
        pivot.SetParent(node.parent, false);
        // Keeping the node's local values leaves its world pose unchanged at this step.
        node.SetParent(pivot, false);
        // The offset is applied in world space, so it holds under scaled or rotated parents.
        pivot.position += world - node.position;
    }

    /// <summary>
    /// The space a system's shape is sampled in: locally scaled systems use
    /// only their own scale, the others the full hierarchy.
    /// </summary>
    private static Matrix4x4 Emitter(ParticleSystem system)
    {
        Transform node = system.transform;
        // Locally scaled systems ignore their parents' scale, so their sampling space does too.
        return system.main.scalingMode == ParticleSystemScalingMode.Local
            ? Matrix4x4.TRS(node.position, node.rotation, node.localScale)
            : node.localToWorldMatrix;
    }

    /// <summary>
    /// Turns a renderer-bound emitter into a mesh emitter using the
    /// renderer's mesh, placed where the renderer sits relative to the
    /// emitter.  False when the renderer has no mesh.
    /// </summary>
    private static bool ToMesh(ParticleSystem system,
        ParticleSystem.ShapeModule shape)
    {
        Renderer renderer = shape.shapeType == ParticleSystemShapeType.MeshRenderer
            ? shape.meshRenderer : (Renderer)shape.skinnedMeshRenderer;
        Mesh mesh = MeshOf(renderer);
        if (!mesh) return false;
        // This maps the renderer's local space into the emitter's sampling space. Column 3 is the
        // translation, and rotation and scale are read from the same matrix.
        Matrix4x4 between = Emitter(system).inverse *
            renderer.transform.localToWorldMatrix;
        shape.shapeType = ParticleSystemShapeType.Mesh;
        shape.mesh = mesh;
        shape.position = between.GetColumn(3);
        shape.rotation = between.rotation.eulerAngles;
        shape.scale = between.lossyScale;
        return true;
    }

    /// <summary>
    /// The mesh of a skinned renderer, or of a mesh renderer's filter;
    /// null for any other renderer.
    /// </summary>
    private static Mesh MeshOf(Renderer renderer)
    {
        // These are the shared meshes, so no mesh instances are created.
        if (renderer is SkinnedMeshRenderer skin) return skin.sharedMesh;
        if (!(renderer is MeshRenderer)) return null;
        MeshFilter filter = renderer.GetComponent<MeshFilter>();
        return filter ? filter.sharedMesh : null;
    }

    /// <summary>
    /// A system that emits continuously, over time or over distance.
    /// </summary>
    private static bool Steady(ParticleSystem system)
    {
        ParticleSystem.EmissionModule emission = system.emission;
        return emission.rateOverTimeMultiplier > 0f ||
            emission.rateOverDistanceMultiplier > 0f;
    }

    /// <summary>
    /// Everything between node and the root is switched on; a node named
    /// "equiped" counts as on either way.
    /// </summary>
    private static bool Active(Transform node, Transform root)
    {
        while (node && node != root)
        {
            // A node named "equiped" never counts as switched off.
            if (!node.gameObject.activeSelf && node.name != "equiped") return false;
            node = node.parent;
        }
        return true;
    }

    /// <summary>
    /// The local footprint of a system's shape module, before the shape's
    /// own placement is applied.  False marks a shape whose extent is not
    /// derived here.
    /// </summary>
    private static bool LocalBox(ParticleSystem.ShapeModule shape,
        out Vector3 min, out Vector3 max)
    {
        float radius = shape.radius;
        min = max = Vector3.zero;
        switch (shape.shapeType)
        {
            // Sizes come out before the shape's own scale. EmissionBox applies position, rotation
            // and scale afterwards.
            case ParticleSystemShapeType.Sphere:
                min = new Vector3(-radius, -radius, -radius);
                max = new Vector3(radius, radius, radius);
                return true;
            case ParticleSystemShapeType.Hemisphere:
                min = new Vector3(-radius, -radius, 0f);
                max = new Vector3(radius, radius, radius);
                return true;
            // Only the flat base disc is counted here; the cone's length is not.
            case ParticleSystemShapeType.Cone:
            case ParticleSystemShapeType.Circle:
                min = new Vector3(-radius, -radius, 0f);
                max = new Vector3(radius, radius, 0f);
                return true;
            case ParticleSystemShapeType.ConeVolume:
                // The angle is clamped below 90 degrees to keep the tangent finite. Radius 1,
                // length 2 and angle 45 give a widening of 3.
                float widening = radius + shape.length * Mathf.Tan(
                    Mathf.Clamp(shape.angle, 0f, 89f) * Mathf.Deg2Rad);
                min = new Vector3(-widening, -widening, 0f);
                max = new Vector3(widening, widening, shape.length);
                return true;
            case ParticleSystemShapeType.Box:
            case ParticleSystemShapeType.BoxShell:
            case ParticleSystemShapeType.BoxEdge:
                // Box shapes take their size from shape.scale alone, so the local box is the unit
                // cube.
                min = new Vector3(-0.5f, -0.5f, -0.5f);
                max = new Vector3(0.5f, 0.5f, 0.5f);
                return true;
            case ParticleSystemShapeType.Rectangle:
                min = new Vector3(-0.5f, -0.5f, 0f);
                max = new Vector3(0.5f, 0.5f, 0f);
                return true;
            case ParticleSystemShapeType.SingleSidedEdge:
                min = new Vector3(-radius, 0f, 0f);
                max = new Vector3(radius, 0f, 0f);
                return true;
            case ParticleSystemShapeType.Donut:
                // The ring reaches the main radius plus the tube radius, and the tube's radius
                // sets its thickness along z.
                float ring = radius + shape.donutRadius;
                min = new Vector3(-ring, -ring, -shape.donutRadius);
                max = new Vector3(ring, ring, shape.donutRadius);
                return true;
            case ParticleSystemShapeType.Mesh:
                if (!shape.mesh) return false;
                min = shape.mesh.bounds.min;
                max = shape.mesh.bounds.max;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A system's emission volume, drawn through its own transform and
    /// shape into a frame; shapes without a known extent collapse to where
    /// they are emitted from.
    /// </summary>
    private static Bounds EmissionBox(ParticleSystem system, Matrix4x4 toFrame)
    {
        ParticleSystem.ShapeModule shape = system.shape;
        Matrix4x4 emitter = toFrame * Emitter(system);
        // A disabled shape emits from the emitter's origin, so its box is that single point.
        if (!shape.enabled)
            return new Bounds(emitter.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
        if (LocalBox(shape, out Vector3 min, out Vector3 max))
            return Corners(emitter * Matrix4x4.TRS(shape.position,
                Quaternion.Euler(shape.rotation), shape.scale), min, max);
        // Renderer-bound shapes use the renderer's own transform and mesh.
        if (shape.shapeType == ParticleSystemShapeType.MeshRenderer ||
            shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer)
        {
            Renderer renderer = shape.shapeType == ParticleSystemShapeType.MeshRenderer
                ? shape.meshRenderer : (Renderer)shape.skinnedMeshRenderer;
            Mesh mesh = renderer ? MeshOf(renderer) : null;
            if (mesh) return Corners(toFrame * renderer.transform.localToWorldMatrix,
                    mesh.bounds.min, mesh.bounds.max);
        }
        // Shapes with no known extent collapse to a point at the shape's position.
        return new Bounds(emitter.MultiplyPoint3x4(shape.position), Vector3.zero);
    }

    /// <summary>
    /// The bounds a local box occupies once transformed: its eight corners.
    /// </summary>
    private static Bounds Corners(Matrix4x4 to, Vector3 min, Vector3 max)
    {
        Bounds box = new Bounds(to.MultiplyPoint3x4(min), Vector3.zero);
        // Bit 0 picks x, bit 1 picks y and bit 2 picks z. Index 0 is min itself, which seeds the
        // box. All eight corners are needed because a rotation can move any corner outward.
        for (int i = 1; i < 8; i++)
            box.Encapsulate(to.MultiplyPoint3x4(new Vector3(
                (i & 1) != 0 ? max.x : min.x,
                (i & 2) != 0 ? max.y : min.y,
                (i & 4) != 0 ? max.z : min.z)));
        return box;
    }

    /// <summary>
    /// Our own nodes are no party to a body's reach.
    /// </summary>
    private static bool Ours(Transform node, Transform model)
    {
        while (node && node != model)
        {
            if (node.name.StartsWith("JallaFen", System.StringComparison.Ordinal))
                return true;
            node = node.parent;
        }
        return false;
    }

    internal static bool SkinnedToBody(Transform model) =>
        model && BodySkin(model);

    /// <summary>
    /// The body's own skin: the visible skinned renderer with the most
    /// vertices whose root bone lies outside the model, ignoring our own
    /// nodes.
    /// </summary>
    private static SkinnedMeshRenderer BodySkin(Transform model)
    {
        SkinnedMeshRenderer body = null;
        foreach (SkinnedMeshRenderer renderer in
            model.GetComponentsInChildren<SkinnedMeshRenderer>(false))
        {
            if (!renderer.enabled || renderer.forceRenderingOff) continue;
            if (!renderer.sharedMesh || !renderer.rootBone) continue;
            // A skin whose root bone lies inside the model is skipped.
            if (renderer.rootBone.IsChildOf(model)) continue;
            if (Ours(renderer.transform, model)) continue;
            // Only a strictly larger vertex count replaces the current pick, so ties keep the
            // first skin found.
            if (!body || renderer.sharedMesh.vertexCount >
                body.sharedMesh.vertexCount) body = renderer;
        }
        return body;
    }

    /// <summary>
    /// Makes every emitting system emit from the body's skin.  Shapes that
    /// already emitted from a skin keep their placement; the others emit
    /// from the skin's triangles with their placement reset.
    /// </summary>
    private static void Skin(GameObject layer, SkinnedMeshRenderer body)
    {
        foreach (ParticleSystem system in
            layer.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (!system.emission.enabled) continue;
            ParticleSystem.ShapeModule shape = system.shape;
            // This is read before the shape is overwritten below.
            bool onTheSkin = shape.enabled &&
                shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer;
            // Disabled shapes are switched on, so every emitting system uses the skin.
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
            shape.skinnedMeshRenderer = body;
            if (!onTheSkin)
            {
                shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
                shape.position = Vector3.zero;
                shape.rotation = Vector3.zero;
                shape.scale = Vector3.one;
            }
        }
    }

    /// <summary>
    /// Points skin-bound emitters at the body: a skin inside the layer is
    /// bound to the body's bones, any other skin is replaced by the body.
    /// </summary>
    internal static void Retarget(GameObject layer, Transform model)
    {
        SkinnedMeshRenderer body = layer && model ? BodySkin(model) : null;
        if (!body) return;
        foreach (ParticleSystem system in
            layer.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.ShapeModule shape = system.shape;
            if (shape.shapeType !=
                ParticleSystemShapeType.SkinnedMeshRenderer) continue;
            SkinnedMeshRenderer skin = shape.skinnedMeshRenderer;
            // A skin inside the layer stays as the shape's renderer but follows the body's bones.
            // It keeps updating off screen so emission follows the pose.
            if (skin && skin.transform.IsChildOf(layer.transform))
            {
                skin.rootBone = body.rootBone;
                skin.bones = body.bones;
                skin.updateWhenOffscreen = true;
            }
            else shape.skinnedMeshRenderer = body;
        }
    }
}
