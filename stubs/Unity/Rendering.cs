// Stand-in for Unity (UnityEngine), written for JallaFen: renderers, meshes, materials, shaders, lights and cameras, kept as data. Not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_Materials = new Material[0];
        private ShadowCastingMode m_ShadowCastingMode = ShadowCastingMode.On;
        private bool m_ReceiveShadows = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool forceRenderingOff { get; set; }

        public ShadowCastingMode shadowCastingMode
        {
            get { return m_ShadowCastingMode; }
            set { m_ShadowCastingMode = value; }
        }

        public bool receiveShadows
        {
            get { return m_ReceiveShadows; }
            set { m_ReceiveShadows = value; }
        }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        // The renderer's own bounds in its local space: its mesh's, or an empty box.
        internal virtual Bounds LocalBounds()
        {
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        // The world-space box around the local bounds.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    world.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : base.LocalBounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Mesh m_Mesh;
        private Transform[] m_Bones = new Transform[0];
        private Transform m_RootBone;
        private bool m_UpdateWhenOffscreen;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; }
        }

        public Transform[] bones
        {
            get { return (Transform[])m_Bones.Clone(); }
            set { m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        }

        public Transform rootBone
        {
            get { return m_RootBone; }
            set { m_RootBone = value; }
        }

        public bool updateWhenOffscreen
        {
            get { return m_UpdateWhenOffscreen; }
            set { m_UpdateWhenOffscreen = value; }
        }

        internal override Bounds LocalBounds()
        {
            return m_Mesh != null ? m_Mesh.bounds : base.LocalBounds();
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; }
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private List<MeshTopology> m_Topologies = new List<MeshTopology> { MeshTopology.Triangles };
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        private Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        private Bounds m_Bounds;

        public Mesh()
        {
        }

        // Meshes made or copied at runtime are readable; the game's assets are too, here.
        public bool isReadable
        {
            // Unity gives false for a mesh asset imported without Read/Write enabled; this stub
            // never does.
            get { return true; }
        }

        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])m_BoneWeights.Clone(); }
            set { m_BoneWeights = value == null ? new BoneWeight[0] : (BoneWeight[])value.Clone(); }
        }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])m_Bindposes.Clone(); }
            set { m_Bindposes = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        }

        public MeshTopology GetTopology(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Failed getting topology. Submesh index is out of bounds.");
            return m_Topologies[submesh];
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set
            {
                // Assigning vertices recalculates the bounds here, while Unity leaves the bounds
                // unchanged until they are recalculated.
                m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])m_UV.Clone(); }
            set { m_UV = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        }

        public int vertexCount
        {
            get { return m_Vertices.Length; }
        }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
        }

        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] sub in m_SubMeshes) all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                // Unlike Unity, assigning triangles here does not recalculate the bounds. It also
                // does not check that every index is within the vertex array or that the count is
                // a multiple of three, both of which Unity rejects.
                m_SubMeshes = new List<int[]> { value == null ? new int[0] : (int[])value.Clone() };
                m_Topologies = new List<MeshTopology> { MeshTopology.Triangles };
            }
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            return (int[])m_SubMeshes[submesh].Clone();
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            // Unity also rejects indices that point past the vertex array; this stub accepts them
            // after adding baseVertex.
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            int[] copy = triangles == null ? new int[0] : (int[])triangles.Clone();
            for (int i = 0; i < copy.Length; i++) copy[i] += baseVertex;
            m_SubMeshes[submesh] = copy;
            m_Topologies[submesh] = MeshTopology.Triangles;
            if (calculateBounds) RecalculateBounds();
        }

        public Bounds bounds
        {
            get { return m_Bounds; }
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Bounds b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }

        // There are no normals kept here to recalculate.
        public void RecalculateNormals()
        {
        }
    }

    public enum MeshTopology
    {
        Triangles = 0
    }

    [Serializable]
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        private float m_Weight0;
        private float m_Weight1;
        private float m_Weight2;
        private float m_Weight3;
        private int m_BoneIndex0;
        private int m_BoneIndex1;
        private int m_BoneIndex2;
        private int m_BoneIndex3;

        public float weight0 { get { return m_Weight0; } set { m_Weight0 = value; } }
        /// <summary>
        /// Weights 1 to 3 and bone indices 1 to 3 have no setters here and stay zero, unlike Unity,
        /// where all eight can be set. Only weight0 and boneIndex0 can be written.
        /// </summary>
        public float weight1 { get { return m_Weight1; } }
        public float weight2 { get { return m_Weight2; } }
        public float weight3 { get { return m_Weight3; } }
        public int boneIndex0 { get { return m_BoneIndex0; } set { m_BoneIndex0 = value; } }
        public int boneIndex1 { get { return m_BoneIndex1; } }
        public int boneIndex2 { get { return m_BoneIndex2; } }
        public int boneIndex3 { get { return m_BoneIndex3; } }

        public bool Equals(BoneWeight other)
        {
            return m_BoneIndex0 == other.m_BoneIndex0 && m_BoneIndex1 == other.m_BoneIndex1 && m_BoneIndex2 == other.m_BoneIndex2 && m_BoneIndex3 == other.m_BoneIndex3
                && m_Weight0 == other.m_Weight0 && m_Weight1 == other.m_Weight1 && m_Weight2 == other.m_Weight2 && m_Weight3 == other.m_Weight3;
        }

        public override bool Equals(object other) { return other is BoneWeight b && Equals(b); }
        public override int GetHashCode() { return m_BoneIndex0.GetHashCode() ^ (m_BoneIndex1.GetHashCode() << 2) ^ m_Weight0.GetHashCode(); }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> idNames = new List<string>();
        private static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        public static int globalMaximumLOD { get; set; } = int.MaxValue;

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = idNames.Count + 1;
                ids[name] = id;
                idNames.Add(name);
            }
            return id;
        }
        public static void SetGlobalFloat(int nameID, float value) { globals[nameID] = value; }
        public static float GetGlobalFloat(int nameID) { return globals.TryGetValue(nameID, out object v) && v is float f ? f : 0f; }
        public static void SetGlobalColor(int nameID, Color value) { globals[nameID] = (Vector4)value; }
        public static Color GetGlobalColor(int nameID) { return globals.TryGetValue(nameID, out object v) && v is Vector4 c ? (Color)c : Color.clear; }
        public static void SetGlobalVector(int nameID, Vector4 value) { globals[nameID] = value; }
        public static Vector4 GetGlobalVector(int nameID) { return globals.TryGetValue(nameID, out object v) && v is Vector4 c ? c : new Vector4(0f, 0f, 0f, 0f); }

        // Nothing here enables a global shader keyword.
        public static bool IsKeywordEnabled(string keyword) { return false; }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        private Dictionary<int, object> m_Properties = new Dictionary<int, object>();
        private HashSet<string> m_Keywords = new HashSet<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            m_Shader = shader;
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            m_Properties = new Dictionary<int, object>(source.m_Properties);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_RenderQueue = source.m_RenderQueue;
            name = source.name;
        }

        public Shader shader
        {
            get { return m_Shader; }
        }

        public int renderQueue
        {
            // A material with no queue of its own reports 2000 here whatever its shader, whereas
            // Unity reports the shader's render queue.
            get { return m_RenderQueue < 0 ? 2000 : m_RenderQueue; }
            set { m_RenderQueue = value; }
        }

        public string[] shaderKeywords
        {
            get { return new List<string>(m_Keywords).ToArray(); }
        }
        /// <summary>
        /// This is true only for properties already set on this material. Unity answers by whether
        /// the shader declares the property, whether or not it has been set.
        /// </summary>
        public bool HasProperty(int nameID) { return m_Properties.ContainsKey(nameID); }

        public void SetFloat(string name, float value) { m_Properties[Shader.PropertyToID(name)] = value; }
        public void SetColor(string name, Color value) { m_Properties[Shader.PropertyToID(name)] = (Vector4)value; }
        public Color GetColor(int nameID) { return m_Properties.TryGetValue(nameID, out object v) && v is Vector4 c ? (Color)c : Color.clear; }
        public void SetTexture(string name, Texture value) { m_Properties[Shader.PropertyToID(name)] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return m_Properties.TryGetValue(nameID, out object v) ? v as Texture : null; }
        public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }
    }

    public enum LightType
    {
        Directional = 1,
        Point = 2
    }

    public sealed class Light : Behaviour
    {
        private LightType m_Type = LightType.Point;
        private Color m_Color = Color.white;
        private float m_Intensity = 1f;
        private float m_Range = 10f;

        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public int cullingMask { get; set; } = -1;

        public LightType type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public float intensity
        {
            get { return m_Intensity; }
            set { m_Intensity = value; }
        }

        public float range
        {
            get { return m_Range; }
            set { m_Range = value; }
        }

    }



    public sealed class TrailRenderer : Renderer
    {
    }

    [Serializable]
    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] m_LODs = new LOD[0];
        private int m_ForcedLOD = -1;

        public LOD[] GetLODs()
        {
            return (LOD[])m_LODs.Clone();
        }

        // -1 gives the choice back to distance; the stand-in keeps the forced level as data.
        public void ForceLOD(int index)
        {
            m_ForcedLOD = index;
        }
    }

    public enum LightShadows
    {
        None = 0
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    // Render() draws nothing; the camera keeps its settings and the target texture stays blank.
    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        private float m_Aspect = -1f;

        public float aspect
        {
            get
            {
                if (m_Aspect > 0f) return m_Aspect;
                if (targetTexture != null) return (float)targetTexture.width / targetTexture.height;
                return (float)Screen.width / Screen.height;
            }
            set { m_Aspect = value; }
        }

        // Draws nothing but the clear: a solid-colour camera leaves its background colour in the target.
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor)
            {
                targetTexture.Blank = backgroundColor;
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float w = targetTexture != null ? targetTexture.width : Screen.width;
            float h = targetTexture != null ? targetTexture.height : Screen.height;
            if (orthographic)
            {
                return new Vector3((local.x / (orthographicSize * aspect) + 1f) * 0.5f * w, (local.y / orthographicSize + 1f) * 0.5f * h, local.z);
            }
            float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z == 0f ? 1E-6f : local.z;
            return new Vector3((local.x * f / aspect / z + 1f) * 0.5f * w, (local.y * f / z + 1f) * 0.5f * h, local.z);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum AmbientMode
    {
        Skybox = 0,
        Flat = 3
    }
}
