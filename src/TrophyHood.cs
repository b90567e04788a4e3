/*
 * Adds a dark, opaque inner-hood mesh as a child of a given object. The mesh and the material are
 * built once, on first use, and are then shared by every hood. The mesh comes from the flat arrays
 * returned by TrophyHoodShape.Build, and the material is cloned from a leather helmet material and
 * then overridden.
 */
using System;
using UnityEngine;

namespace JallaFen
{
    internal static class TrophyHood
    {
        private static Mesh mesh;
        private static Material material;

        /// <summary>
        /// Rebuilds the cached mesh or material if it has been destroyed; the child uses the root's
        /// layer and casts and receives shadows.
        /// </summary>
        internal static void Add(GameObject root)
        {
            if (!mesh) mesh = MakeMesh();
            if (!material) material = MakeMaterial();

            var backing = new GameObject("JallaFen inner hood", typeof(MeshFilter), typeof(MeshRenderer));
            backing.layer = root.layer;
            // Passing false keeps the local transform at identity, so the backing lines up with
            // the root's own space.
            backing.transform.SetParent(root.transform, false);
            backing.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = backing.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
        }

        /// <summary>
        /// Unpacks xyz triples and uv pairs, which assumes packedUvs has two floats for every three
        /// in packedVertices.
        /// </summary>
        private static Mesh MakeMesh()
        {
            TrophyHoodShape.Build(out float[] packedVertices, out int[] triangleIndices, out float[] packedUvs);
            var vertices = new Vector3[packedVertices.Length / 3];
            var uvs = new Vector2[vertices.Length];
            for (int index = 0; index < vertices.Length; index++)
            {
                vertices[index] = new Vector3(
                    packedVertices[index * 3], packedVertices[index * 3 + 1], packedVertices[index * 3 + 2]);
                uvs[index] = new Vector2(packedUvs[index * 2], packedUvs[index * 2 + 1]);
            }
            var result = new Mesh { name = "JallaFen head backing" };
            try
            {
                result.vertices = vertices;
                result.uv = uvs;
                result.triangles = triangleIndices;
                result.RecalculateNormals();
                result.RecalculateBounds();
                UnityEngine.Object.DontDestroyOnLoad(result);
                return result;
            }
            catch
            {
                UnityEngine.Object.Destroy(result);
                throw;
            }
        }

        /// <summary>
        /// Throws when the HelmetLeather prefab or a material using the Custom/Creature shader on
        /// its attach child cannot be found, for example before ObjectDB exists.
        /// </summary>
        private static Material MakeMaterial()
        {
            GameObject helmet = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("HelmetLeather") : null;
            Transform attachment = helmet ? helmet.transform.Find("attach") : null;
            Material source = null;
            if (attachment)
            {
                foreach (var renderer in attachment.GetComponentsInChildren<MeshRenderer>(true))
                foreach (var candidate in renderer.sharedMaterials)
                {
                    if (!source && candidate && candidate.shader && candidate.shader.name == "Custom/Creature")
                    {
                        source = candidate;
                        // The break exits only the inner loop; the !source test stops later
                        // renderers from replacing the first match.
                        break;
                    }
                }
            }
            if (!source) throw new InvalidOperationException("The inner hood's native leather material is unavailable.");

            var result = new Material(source)
            {
                name = "JallaFen opaque charcoal cloth"
            };
            try
            {
                // Clears the texture, normal map, emission, gloss and style effects of the cloned
                // material, leaving the flat charcoal colour.
                result.SetTexture("_MainTex", Texture2D.whiteTexture);
                result.SetTexture("_BumpMap", null);
                result.SetFloat("_BumpScale", 0f);
                result.SetColor("_Color", new Color(0.18f, 0.17f, 0.15f, 1f));
                result.SetColor("_EmissionColor", Color.black);
                result.SetFloat("_Metallic", 0f);
                result.SetFloat("_Glossiness", 0.05f);
                result.SetFloat("_GlossMapScale", 0f);
                result.SetFloat("_UseStyles", 0f);
                result.SetFloat("_NoiseGlowEnabled", 0f);
                result.SetFloat("_Cutoff", 0f);
                // Culls back faces.
                result.SetFloat("_Cull", 2f);
                result.SetFloat("_Mode", 0f); // opaque
                // One/Zero blending with depth writes makes the cloth fully opaque.
                result.SetFloat("_SrcBlend", 1f);
                result.SetFloat("_DstBlend", 0f);
                result.SetFloat("_ZWrite", 1f);
                result.DisableKeyword("_ALPHATEST_ON");
                result.DisableKeyword("_ALPHABLEND_ON");
                result.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                // Draws in the standard opaque geometry queue.
                result.renderQueue = 2000;
                UnityEngine.Object.DontDestroyOnLoad(result);
                return result;
            }
            catch
            {
                UnityEngine.Object.Destroy(result);
                throw;
            }
        }
    }
}
