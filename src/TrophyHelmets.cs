/*
 * Removes the head from the player's skinned body mesh so that a trophy helmet can sit where the
 * head was. Ready builds and caches, per VisEquipment, a set of cut copies of the player model
 * meshes, or records a failure. Set then swaps the copies in when a valid trophy attachment is
 * wanted and swaps them back otherwise. Every swap checks that the renderer still shows a mesh
 * this code owns, so another override is left alone. Forget and Stop dispose the cached state, and
 * Forget runs when the owner component is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JallaFen
{
    internal static class TrophyHeadMesh
    {
        /// <summary>
        /// A vertex counts as head when at least this fraction of its skin weight lies on the Head
        /// bone or its descendants; Cut uses it to count head vertices and WithoutHead uses it to
        /// drop faces.
        /// </summary>
        internal const float HeadWeight = 0.7f;

        /// <summary>
        /// Validates the inputs and returns a new flat index list without head faces; for example,
        /// a face whose vertex weights are 0.9, 0.8 and 0.75 is dropped, while 0.9, 0.9 and 0.5 is
        /// kept, so faces along the neck seam stay.
        /// </summary>
        internal static int[] WithoutHead(int[] triangles, float[] weights)
        {
            if (triangles == null || weights == null || triangles.Length % 3 != 0)
                throw new ArgumentException("Invalid head mesh inputs.");
            foreach (float weight in weights)
            {
                // The small margin above 1 allows for float rounding when Cut divides head weight
                // by total weight.
                if (float.IsNaN(weight) || float.IsInfinity(weight) || weight < 0 || weight > 1.0001f)
                    throw new ArgumentException("Invalid head weight.");
            }

            var result = new List<int>(triangles.Length);
            for (int index = 0; index < triangles.Length; index += 3)
            {
                int a = triangles[index], b = triangles[index + 1], c = triangles[index + 2];
                if (a < 0 || b < 0 || c < 0 || a >= weights.Length || b >= weights.Length || c >= weights.Length)
                    throw new ArgumentException("Invalid body triangle.");
                // Drop a face only when all three of its vertices belong to the head.
                if (weights[a] >= HeadWeight && weights[b] >= HeadWeight && weights[c] >= HeadWeight) continue;
                result.Add(a); result.Add(b); result.Add(c);
            }
            return result.ToArray();
        }
    }

    internal static class TrophyHeads
    {
        /// <summary>
        /// Holds one State per visual without keeping the visual alive; Owned holds the same states
        /// so that Stop can walk through all of them.
        /// </summary>
        private static readonly ConditionalWeakTable<VisEquipment, State> States =
            new ConditionalWeakTable<VisEquipment, State>();
        private static readonly HashSet<State> Owned = new HashSet<State>();
        /// <summary>
        /// Pairs the body renderer and the model array it was built from (Source) with the parallel
        /// array of cut models (Local); Revision records the Plugin.VisualRevision value it was
        /// built against.
        /// </summary>
        private sealed class State
        {
            internal VisEquipment Visual;
            internal SkinnedMeshRenderer Body;
            internal VisEquipment.PlayerModel[] Source;
            internal VisEquipment.PlayerModel[] Local;
            /// <summary>
            /// Maps each original mesh to its cut copy, so a mesh shared by several model slots is
            /// cut only once.
            /// </summary>
            internal readonly Dictionary<Mesh, Mesh> Copies = new Dictionary<Mesh, Mesh>();
            /// <summary>
            /// Failed, together with FailedMesh and Revision, stops Ready from rebuilding over and
            /// over while the inputs stay the same.
            /// </summary>
            internal bool Active, Failed;
            internal int Revision;
            internal Mesh FailedMesh;
            internal GameObject Attachment;
            /// <summary>
            /// Caches whether Attachment has a "JallaFen trophy" child, so the lookup runs only
            /// when the attachment object changes.
            /// </summary>
            internal bool AttachmentValid;

            /// <summary>
            /// True when the visual still uses this body and either already shows Local, or still
            /// shows Source and each Local slot holds that slot's cut copy with the same material.
            /// </summary>
            internal bool Matches()
            {
                if (Body != Visual.m_bodyModel) return false;
                var current = Visual.m_models;
                if (Local != null && current == Local) return true;
                if (current != Source || Source == null || Local == null || Source.Length != Local.Length)
                    return false;
                for (int index = 0; index < Source.Length; index++)
                {
                    Mesh copy;
                    if (Source[index] == null || !Source[index].m_mesh ||
                        !Copies.TryGetValue(Source[index].m_mesh, out copy) ||
                        copy != Local[index].m_mesh || Source[index].m_baseMaterial != Local[index].m_baseMaterial)
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Undoes Apply only where the visual and renderer still show this state's objects, and
            /// clears the attachment cache so the next Set checks again.
            /// </summary>
            internal void Restore()
            {
                if (Visual && Visual.m_models == Local) Visual.m_models = Source;
                if (Body)
                {
                    // Never overwrite a newer renderer override owned by
                    // another mod.
                    foreach (var pair in Copies)
                    {
                        if (Body.sharedMesh != pair.Value) continue;
                        Body.sharedMesh = pair.Key;
                        break;
                    }
                }
                Active = false;
                Attachment = null;
                AttachmentValid = false;
            }

            /// <summary>
            /// Restores first so that no renderer or model array points at a copy before it is
            /// destroyed.
            /// </summary>
            internal void Dispose()
            {
                Restore();
                foreach (var mesh in Copies.Values) if (mesh) UnityEngine.Object.Destroy(mesh);
                Copies.Clear();
                Local = null;
            }

            /// <summary>
            /// Applies only when the renderer shows an original or a cut copy; any other mesh means
            /// an outside override, and everything is restored instead.
            /// </summary>
            internal void Apply()
            {
                if (!Body || Local == null) return;
                Mesh mesh;
                // If the renderer already shows a copy, the mesh is left as it is and only the
                // model array is switched.
                if (Copies.TryGetValue(Body.sharedMesh, out mesh)) Body.sharedMesh = mesh;
                else if (!Copies.ContainsValue(Body.sharedMesh))
                {
                    Restore(); // never overwrite another mod's body override
                    return;
                }
                Visual.m_models = Local;
                Active = true;
            }
        }

        /// <summary>
        /// Returns whether the head cut is ready for this visual, creating the state on first use;
        /// non-player visuals get false.
        /// </summary>
        internal static bool Ready(VisEquipment visual)
        {
            if (!visual || !visual.m_isPlayer) return false;
            // Armor stands skip the cut entirely, and Set ignores them as well.
            if (visual.m_isArmorStand) return true;
            State state;
            if (!States.TryGetValue(visual, out state))
            {
                state = new State { Visual = visual };
                States.Add(visual, state); Owned.Add(state);
                // The owner component ties state cleanup to the lifetime of the game object.
                var owner = visual.GetComponent<TrophyHeadOwner>();
                if (!owner) owner = visual.gameObject.AddComponent<TrophyHeadOwner>();
                owner.Visual = visual;
            }
            // Fast path: the state is unchanged and the renderer shows an original or a copy, so
            // nothing is rebuilt.
            if (!state.Failed && state.Matches() && state.Body && state.Body.sharedMesh &&
                (state.Copies.ContainsKey(state.Body.sharedMesh) || state.Copies.ContainsValue(state.Body.sharedMesh)))
                return true;
            // A cached failure is returned while the body, models, revision and renderer mesh are
            // the same as when it failed, which avoids repeated rebuilds and warnings.
            if (state.Failed && state.Body == visual.m_bodyModel && state.Source == visual.m_models &&
                state.Revision == Plugin.VisualRevision &&
                (!state.Body || state.Body.sharedMesh == state.FailedMesh)) return false;
            // Rebuilding starts from a clean state, so copies from an older model array are
            // destroyed first.
            state.Dispose();
            state.Body = visual.m_bodyModel; state.Source = visual.m_models;
            state.Revision = Plugin.VisualRevision; state.Failed = false;
            try
            {
                if (!state.Body || state.Source == null || state.Source.Length == 0)
                    throw new InvalidOperationException("No player body models are available.");
                var bones = state.Body.bones;
                Transform head = Array.Find(bones, delegate(Transform bone) { return bone && bone.name == "Head"; });
                if (!head) throw new InvalidOperationException("The body has no Head bone.");
                // Built parallel to the bones array, so it can be indexed by BoneWeight bone
                // indices; any child transform of Head also counts.
                bool[] headBones = Array.ConvertAll(bones, delegate(Transform bone)
                { return bone && (bone == head || bone.IsChildOf(head)); });
                state.Local = new VisEquipment.PlayerModel[state.Source.Length];
                for (int index = 0; index < state.Source.Length; index++)
                {
                    var source = state.Source[index];
                    if (source == null || !source.m_mesh) throw new InvalidOperationException("A player model is missing its mesh.");
                    Mesh copy;
                    if (!state.Copies.TryGetValue(source.m_mesh, out copy))
                    {
                        copy = Cut(source.m_mesh, headBones);
                        state.Copies.Add(source.m_mesh, copy);
                    }
                    state.Local[index] = new VisEquipment.PlayerModel
                    { m_mesh = copy, m_baseMaterial = source.m_baseMaterial };
                }
                // The renderer must currently show one of the originals, or this body is treated
                // as overridden by something else.
                if (!state.Copies.ContainsKey(state.Body.sharedMesh))
                    throw new InvalidOperationException("Another body renderer override is active.");
                return true;
            }
            catch (Exception error)
            {
                // On any error, the partly built copies are destroyed and the renderer mesh at
                // failure time is kept for the retry check.
                state.Dispose(); state.Failed = true;
                state.FailedMesh = state.Body ? state.Body.sharedMesh : null;
                Plugin.WarnOnce("Trophy head replacement", error);
                return false;
            }
        }

        /// <summary>
        /// Makes an instantiated copy of a readable, fully skinned mesh whose submeshes have their
        /// head faces removed.
        /// </summary>
        private static Mesh Cut(Mesh original, bool[] headBones)
        {
            if (!original.isReadable) throw new InvalidOperationException("The player mesh is not readable.");
            BoneWeight[] bonesByVertex = original.boneWeights;
            if (bonesByVertex.Length != original.vertexCount ||
                original.bindposes.Length == 0)
                throw new InvalidOperationException("The player mesh has no complete skin weights.");

            float[] weights = new float[bonesByVertex.Length];
            int headVertices = 0;
            for (int vertex = 0; vertex < bonesByVertex.Length; vertex++)
            {
                BoneWeight weight = bonesByVertex[vertex];
                float total = weight.weight0 + weight.weight1 + weight.weight2 + weight.weight3;
                // Head share of a vertex, for example 0.6 on Head and 0.4 on a neck bone gives 0.6
                // / 1.0 = 0.6, which is below 0.7 and so is not a head vertex.
                float head = OnHead(weight.boneIndex0, weight.weight0, headBones) +
                    OnHead(weight.boneIndex1, weight.weight1, headBones) +
                    OnHead(weight.boneIndex2, weight.weight2, headBones) +
                    OnHead(weight.boneIndex3, weight.weight3, headBones);
                if (total <= 0) throw new InvalidOperationException("An unweighted body vertex cannot be classified.");
                weights[vertex] = head / total;
                if (weights[vertex] >= TrophyHeadMesh.HeadWeight) headVertices++;
            }
            // Sanity check on the head region: a body with 1000 vertices needs between 20 and 499
            // head vertices.
            if (headVertices < 20 || headVertices >= bonesByVertex.Length / 2)
                throw new InvalidOperationException("The body does not have the expected human head region.");

            var replacementTriangles = new int[original.subMeshCount][];
            int removedTriangles = 0, keptTriangles = 0;
            for (int index = 0; index < replacementTriangles.Length; index++)
            {
                if (original.GetTopology(index) != MeshTopology.Triangles)
                    throw new InvalidOperationException("A player submesh does not contain triangles.");
                int[] triangles = original.GetTriangles(index);
                replacementTriangles[index] = TrophyHeadMesh.WithoutHead(triangles, weights);
                removedTriangles += triangles.Length - replacementTriangles[index].Length;
                keptTriangles += replacementTriangles[index].Length;
            }
            if (removedTriangles == 0 || keptTriangles == 0)
                throw new InvalidOperationException("The head could not be separated from the body.");

            // The copy keeps every vertex attribute; only the triangle lists change, and passing
            // false to SetTriangles keeps the original bounds.
            var result = UnityEngine.Object.Instantiate(original);
            try
            {
                result.name = original.name + " (JallaFen trophy head)";
                for (int index = 0; index < replacementTriangles.Length; index++)
                    result.SetTriangles(replacementTriangles[index], index, false);
                return result;
            }
            catch
            {
                UnityEngine.Object.Destroy(result);
                throw;
            }
        }

        private static float OnHead(int index, float weight, bool[] headBones)
        {
            // Zero-weight slots return before the index check, so an unused influence with any
            // index is accepted.
            if (weight <= 0) return 0;
            if (index < 0 || index >= headBones.Length) throw new InvalidOperationException("Invalid body bone index.");
            if (!headBones[index]) return 0;
            return weight;
        }

        /// <summary>
        /// Applies the cut only when it is wanted, the attachment has a trophy child, and the state
        /// is healthy and still matches; in every other case it restores.
        /// </summary>
        internal static void Set(VisEquipment visual, GameObject attachment, bool wanted)
        {
            State state;
            if (!visual || visual.m_isArmorStand ||
                !States.TryGetValue(visual, out state)) return;
            if (!wanted || !attachment || state.Failed || !state.Matches())
            { state.Restore(); return; }
            if (state.Attachment != attachment)
            {
                state.Attachment = attachment;
                state.AttachmentValid = attachment.transform.Find("JallaFen trophy") != null;
            }
            if (state.AttachmentValid) state.Apply(); else state.Restore();
        }

        /// <summary>
        /// ReferenceEquals is used instead of the Unity null check, so a visual that is already
        /// destroyed can still be found and removed.
        /// </summary>
        internal static void Forget(VisEquipment visual)
        {
            State state;
            if (ReferenceEquals(visual, null) || !States.TryGetValue(visual, out state)) return;
            state.Dispose(); States.Remove(visual); Owned.Remove(state);
        }

        /// <summary>
        /// Disposes every state, although the TrophyHeadOwner components stay in place; their later
        /// Forget calls then find nothing.
        /// </summary>
        internal static void Stop()
        {
            foreach (State state in Owned)
            {
                state.Dispose(); States.Remove(state.Visual);
            }
            Owned.Clear();
        }
    }

    /// <summary>
    /// Calls Forget for its visual when its game object is destroyed.
    /// </summary>
    internal sealed class TrophyHeadOwner : MonoBehaviour
    {
        internal VisEquipment Visual;
        private void OnDestroy() { TrophyHeads.Forget(Visual); }
    }
}
