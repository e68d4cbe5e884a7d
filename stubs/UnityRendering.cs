// Stand-in for UnityEngine's mesh and renderer types: Mesh, Renderer, SkinnedMeshRenderer (with
// BakeMesh as linear-blend skinning), MeshRenderer, MeshFilter, Material, Shader,
// MaterialPropertyBlock, the engine's Cloth and the UnityEngine.Rendering enums. Nothing is
// drawn; the renderers only keep the state that a frame would draw from.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }
    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    /// <summary>Like Unity, arrays come back as copies and are empty, never null, when unset.</summary>
    public sealed class Mesh : Object
    {
        private sealed class Shape { public string name; public float weight; public Vector3[] positions, normals, tangents; }
        private Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        private Vector4[] tangentArray = new Vector4[0];
        private Color32[] colorArray = new Color32[0];
        private BoneWeight[] weightArray = new BoneWeight[0];
        private Matrix4x4[] bindposeArray = new Matrix4x4[0];
        private readonly List<Vector4>[] uvChannels = new List<Vector4>[8];
        private readonly List<Shape> shapes = new List<Shape>();
        private readonly List<KeyValuePair<int[], MeshTopology>> subMeshes = new List<KeyValuePair<int[], MeshTopology>>();

        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Unity's isReadable is read-only and comes from the import setting; this stub lets a test
        /// assign it, and no method of this Mesh looks at it.
        /// </summary>
        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount { get { return vertexArray.Length; } }
        public Vector3[] vertices { get { return (Vector3[])vertexArray.Clone(); } set { vertexArray = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])normalArray.Clone(); } set { normalArray = (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get { return (Vector4[])tangentArray.Clone(); } set { tangentArray = (Vector4[])value.Clone(); } }
        public Color32[] colors32 { get { return (Color32[])colorArray.Clone(); } set { colorArray = (Color32[])value.Clone(); } }
        public BoneWeight[] boneWeights { get { return (BoneWeight[])weightArray.Clone(); } set { weightArray = (BoneWeight[])value.Clone(); } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])bindposeArray.Clone(); } set { bindposeArray = (Matrix4x4[])value.Clone(); } }

        public void SetVertices(Vector3[] values, int start, int length, MeshUpdateFlags flags)
        {
            vertexArray = values.Skip(start).Take(length).ToArray();
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) { RecalculateBounds(); }
        }
        /// <summary>
        /// An empty body: in Unity this is only a hint for how the mesh buffers are kept, so
        /// skipping it changes no data read back.
        /// </summary>
        public void MarkDynamic() { }

        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); if (uvChannels[channel] != null) { uvs.AddRange(uvChannels[channel].Select(v => new Vector2(v.x, v.y))); } }
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); if (uvChannels[channel] != null) { uvs.AddRange(uvChannels[channel]); } }
        public void SetUVs(int channel, List<Vector2> uvs) { uvChannels[channel] = uvs.Select(v => new Vector4(v.x, v.y, 0f, 0f)).ToList(); }
        public void SetUVs(int channel, List<Vector4> uvs) { uvChannels[channel] = new List<Vector4>(uvs); }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                while (subMeshes.Count < value) { subMeshes.Add(new KeyValuePair<int[], MeshTopology>(new int[0], MeshTopology.Triangles)); }
                subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            if (submesh >= subMeshCount) { subMeshCount = submesh + 1; }
            subMeshes[submesh] = new KeyValuePair<int[], MeshTopology>((int[])indices.Clone(), topology);
            if (calculateBounds) { RecalculateBounds(); }
        }
        public int[] GetIndices(int submesh) { return (int[])subMeshes[submesh].Key.Clone(); }
        public MeshTopology GetTopology(int submesh) { return subMeshes[submesh].Value; }

        public int blendShapeCount { get { return shapes.Count; } }
        /// <summary>
        /// Each call adds a new shape here, even when the name is already present; Unity adds the
        /// frame to the existing shape of that name instead.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            int n = vertexCount;
            shapes.Add(new Shape
            {
                name = shapeName, weight = frameWeight, positions = (Vector3[])deltaVertices.Clone(),
                normals = deltaNormals != null ? (Vector3[])deltaNormals.Clone() : new Vector3[n],
                tangents = deltaTangents != null ? (Vector3[])deltaTangents.Clone() : new Vector3[n]
            });
        }
        public string GetBlendShapeName(int index) { return shapes[index].name; }
        public int GetBlendShapeIndex(string shapeName) { return shapes.FindIndex(s => s.name == shapeName); }
        // One frame per shape is all that this stand-in keeps.
        public int GetBlendShapeFrameCount(int index) { return 1; }
        public float GetBlendShapeFrameWeight(int index, int frame) { return shapes[index].weight; }
        public void GetBlendShapeFrameVertices(int index, int frame, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            Shape s = shapes[index];
            Array.Copy(s.positions, deltaVertices, s.positions.Length);
            if (deltaNormals != null) { Array.Copy(s.normals, deltaNormals, s.normals.Length); }
            if (deltaTangents != null) { Array.Copy(s.tangents, deltaTangents, s.tangents.Length); }
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = vertexArray.Aggregate(Vector3.Min), max = vertexArray.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        /// <summary>Each triangle adds its area-weighted face normal to its three corners.</summary>
        public void RecalculateNormals()
        {
            Vector3[] sum = new Vector3[vertexArray.Length];
            foreach (KeyValuePair<int[], MeshTopology> sub in subMeshes.Where(s => s.Value == MeshTopology.Triangles))
            {
                int[] t = sub.Key;
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(vertexArray[t[i + 1]] - vertexArray[t[i]], vertexArray[t[i + 2]] - vertexArray[t[i]]);
                    sum[t[i]] += face; sum[t[i + 1]] += face; sum[t[i + 2]] += face;
                }
            }
            normalArray = sum.Select(n => n.normalized).ToArray();
        }

        /// <summary>Positions after the blend shapes, each weight given in its frame's units.</summary>
        internal Vector3[] Morphed(float[] weights)
        {
            Vector3[] result = vertices;
            for (int s = 0; s < shapes.Count && s < weights.Length; s++)
            {
                float f = weights[s] / shapes[s].weight;
                if (f == 0f) { continue; }
                for (int i = 0; i < result.Length; i++) { result[i] += shapes[s].positions[i] * f; }
            }
            return result;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        public static int PropertyToID(string property)
        {
            if (!Ids.TryGetValue(property, out int id)) { id = Ids.Count + 1; Ids.Add(property, id); }
            return id;
        }
        /// <summary>
        /// Any name gives a new Shader here, so Find never fails; Unity returns null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string shaderName) { return new Shader { name = shaderName }; }
        // The bundle stores colours by property name, since ids depend on the order of first use.
        internal static string PropertyName(int id) { return Ids.First(p => p.Value == id).Key; }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        /// <summary>
        /// True here only once a colour has been set on this material; Unity answers from the
        /// properties the shader declares, whether set or not.
        /// </summary>
        public bool HasProperty(int id) { return colors.ContainsKey(id); }
        public Color GetColor(int id) { return colors.TryGetValue(id, out Color c) ? c : new Color(0f, 0f, 0f, 0f); }
        public void SetColor(string property, Color value) { colors[Shader.PropertyToID(property)] = value; }
        internal IEnumerable<KeyValuePair<int, Color>> Colors { get { return colors; } }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(int id, Color value) { colors[id] = value; }
        public Color GetColor(int id) { return colors.TryGetValue(id, out Color c) ? c : new Color(0f, 0f, 0f, 0f); }
        public void Clear() { colors.Clear(); }
    }

    public class Renderer : Component
    {
        private Dictionary<int, Color> block = new Dictionary<int, Color>();
        private Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material sharedMaterial { get { return materials.Length > 0 ? materials[0] : null; } set { materials = new[] { value }; } }
        public Material[] sharedMaterials { get { return (Material[])materials.Clone(); } set { materials = (Material[])value.Clone(); } }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            foreach (KeyValuePair<int, Color> pair in block) { properties.colors[pair.Key] = pair.Value; }
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = new Dictionary<int, Color>(properties.colors); }
        internal override void OnCloned() { block = new Dictionary<int, Color>(block); }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private Mesh mesh;
        private Transform[] boneArray = new Transform[0];
        private float[] blendWeights = new float[0];
        public bool updateWhenOffscreen { get; set; }
        public Mesh sharedMesh
        {
            get { return mesh; }
            set { mesh = value; Array.Resize(ref blendWeights, value != null ? value.blendShapeCount : 0); }
        }
        public Transform[] bones { get { return (Transform[])boneArray.Clone(); } set { boneArray = (Transform[])value.Clone(); } }
        public float GetBlendShapeWeight(int index) { return blendWeights[index]; }
        public void SetBlendShapeWeight(int index, float value) { blendWeights[index] = value; }

        /// <summary>
        /// Linear-blend skinning of the blend-shaped mesh by the bones into this renderer's
        /// local space, plus the swing of a Cloth on the same object.
        /// </summary>
        public void BakeMesh(Mesh baked)
        {
            Vector3[] v = mesh.Morphed(blendWeights);
            BoneWeight[] w = mesh.boneWeights;
            Matrix4x4[] poses = mesh.bindposes;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Matrix4x4[] skin = boneArray.Select((b, i) => b != null ? toLocal * b.localToWorldMatrix * poses[i] : Matrix4x4.identity).ToArray();
            Cloth cloth = GetComponent<Cloth>();
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 p = v[i];
                if (i < w.Length && skin.Length > 0)
                {
                    BoneWeight bw = w[i];
                    p = skin[bw.boneIndex0].MultiplyPoint3x4(v[i]) * bw.weight0 + skin[bw.boneIndex1].MultiplyPoint3x4(v[i]) * bw.weight1
                        + skin[bw.boneIndex2].MultiplyPoint3x4(v[i]) * bw.weight2 + skin[bw.boneIndex3].MultiplyPoint3x4(v[i]) * bw.weight3;
                }
                if (cloth != null && cloth.enabled) { p += toLocal.MultiplyVector(cloth.Offset(v[i], mesh.bounds)); }
                v[i] = p;
            }
            // Only positions are written into the baked mesh; Unity's BakeMesh also fills its
            // normals, tangents and indices.
            baked.vertices = v;
        }
    }

    /// <summary>
    /// The engine's cloth, reduced to what a baked cape shows: below its top, the renderer's
    /// vertices swing against the horizontal acceleration of the mesh's middle as a damped
    /// spring, more toward the hem.
    /// </summary>
    public sealed class Cloth : Component
    {
        private Vector3 lastPoint, lastVelocity, swing, swingVelocity;
        private int samples;
        public bool enabled { get; set; } = true;

        internal void Simulate(float dt)
        {
            SkinnedMeshRenderer skin = GetComponent<SkinnedMeshRenderer>();
            if (skin == null || skin.sharedMesh == null || dt <= 0f) { return; }
            Transform[] bones = skin.bones;
            Matrix4x4 toWorld = bones.Length > 0 && bones[0] != null
                ? bones[0].localToWorldMatrix * skin.sharedMesh.bindposes[0] : transform.localToWorldMatrix;
            Vector3 point = toWorld.MultiplyPoint3x4(skin.sharedMesh.bounds.center);
            Vector3 velocity = Vector3.ProjectOnPlane((point - lastPoint) / dt, Vector3.up);
            Vector3 acceleration = samples >= 2 ? Vector3.ClampMagnitude((velocity - lastVelocity) / dt, 60f) : Vector3.zero;
            samples++;
            lastPoint = point; lastVelocity = samples >= 2 ? velocity : Vector3.zero;
            // About 1 Hz, damping ratio 0.3; the hem trails the acceleration.
            swingVelocity += (-40f * swing - 3.8f * swingVelocity - acceleration) * dt;
            swing = Vector3.ClampMagnitude(swing + swingVelocity * dt, 0.35f);
        }

        /// <summary>World offset of one vertex: none at the mesh's top, the full swing at its hem.</summary>
        internal Vector3 Offset(Vector3 vertex, Bounds meshBounds)
        {
            float height = meshBounds.size.y;
            return height > 0f ? swing * Mathf.Clamp01((meshBounds.max.y - vertex.y) / height) : Vector3.zero;
        }
    }
}
