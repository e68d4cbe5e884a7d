// Stand-in for UnityEngine.AssetBundle, reading a plain binary format of the stubs' own that
// PlaceholderArt writes: "SWB1", the asset count, then per asset its lower-case path and objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// This AssetBundle reads only the stubs' own format. As in Unity, a missing file or one it
    /// cannot read gives null instead of throwing.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly List<string> names = new List<string>();
        private readonly List<Object> assets = new List<Object>();
        private List<Object> loaded = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { return null; }
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                if (r.BaseStream.Length < 8 || Encoding.ASCII.GetString(r.ReadBytes(4)) != "SWB1") { return null; }
                // Objects built while loading are not in the scene; Instantiate puts clones there.
                bool was = Frames.Loading; Frames.Loading = true;
                try
                {
                    BundleCodec io = new BundleCodec { r = r };
                    AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path), loaded = io.seen };
                    for (int n = r.ReadInt32(); n > 0; n--) { bundle.names.Add(io.S(null)); bundle.assets.Add(io.Asset(null)); }
                    return bundle;
                }
                finally { Frames.Loading = was; }
            }
        }

        internal static void Write(string path, string assetPath, GameObject root)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("SWB1")); w.Write(1);
                BundleCodec io = new BundleCodec { w = w }; io.S(assetPath.ToLowerInvariant()); io.Asset(root);
            }
        }

        public string[] GetAllAssetNames() { return names.ToArray(); }
        public T LoadAsset<T>(string name) where T : Object
        {
            // This matches only the full stored path, ignoring case. Unity also finds an asset by
            // its file name alone, so a short name such as the prefab's own name gives null here
            // but an asset in Unity.
            int i = names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? null : assets[i] as T;
        }
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) { foreach (Object o in loaded) { Destroy(o); } }
            names.Clear(); assets.Clear(); loaded = new List<Object>();
        }
    }

    // Walks the objects both ways, so writer and reader cannot drift apart: writing, each helper
    // writes its value and returns it; reading (w null), it returns the value read.
    internal sealed class BundleCodec
    {
        /// <summary>
        /// Only these five object types can be stored. A Unity bundle can also hold textures,
        /// shaders, audio and any other asset type.
        /// </summary>
        private static readonly Type[] Kinds = { typeof(GameObject), typeof(Mesh), typeof(Material), typeof(RuntimeAnimatorController), typeof(AnimationClip) };
        internal BinaryWriter w;
        internal BinaryReader r;
        internal readonly List<Object> seen = new List<Object>();
        private readonly List<GameObject> tree = new List<GameObject>();

        private int I(int v) { if (w == null) { return r.ReadInt32(); } w.Write(v); return v; }
        private float F(float v) { if (w == null) { return r.ReadSingle(); } w.Write(v); return v; }
        internal string S(string v) { if (w == null) { return r.ReadString(); } w.Write(v ?? ""); return v; }
        private bool B(bool v) { return I(v ? 1 : 0) != 0; }
        private Vector3 V3(Vector3 v) { return new Vector3(F(v.x), F(v.y), F(v.z)); }
        private Vector4 V4(Vector4 v) { return new Vector4(F(v.x), F(v.y), F(v.z), F(v.w)); }
        private Quaternion Q(Quaternion q) { return new Quaternion(F(q.x), F(q.y), F(q.z), F(q.w)); }
        private Color C(Color c) { return new Color(F(c.r), F(c.g), F(c.b), F(c.a)); }
        private Color32 C32(Color32 c) { return new Color32((byte)I(c.r), (byte)I(c.g), (byte)I(c.b), (byte)I(c.a)); }
        private Matrix4x4 M(Matrix4x4 m) { for (int i = 0; i < 16; i++) { m[i] = F(m[i]); } return m; }
        private BoneWeight BW(BoneWeight b)
        {
            b.boneIndex0 = I(b.boneIndex0); b.boneIndex1 = I(b.boneIndex1); b.boneIndex2 = I(b.boneIndex2); b.boneIndex3 = I(b.boneIndex3);
            b.weight0 = F(b.weight0); b.weight1 = F(b.weight1); b.weight2 = F(b.weight2); b.weight3 = F(b.weight3); return b;
        }
        // Reading ignores the array passed in; only its items' helpers run.
        private T[] A<T>(T[] a, Func<T, T> item)
        {
            T[] b = new T[I(a == null ? 0 : a.Length)];
            for (int i = 0; i < b.Length; i++) { b[i] = item(w != null ? a[i] : default); }
            return b;
        }
        // Keyed values go out sorted, so the same objects always give the same bytes.
        private void Pairs<T>(IEnumerable<KeyValuePair<string, T>> pairs, Func<T, T> value, Action<string, T> set)
        {
            var all = A(w != null ? pairs.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray() : null, p => KeyValuePair.Create(S(p.Key), value(p.Value)));
            foreach (var p in all) { set(p.Key, p.Value); }
        }

        // An object is written in full where it first appears, and by its number after that.
        private T Ref<T>(T o) where T : Object
        {
            int id = I(w == null ? 0 : o is null ? -1 : seen.Contains(o) ? seen.IndexOf(o) : seen.Count);
            if (id < 0) { return null; }
            if (id < seen.Count) { return (T)seen[id]; }
            int kind = I(w == null ? 0 : Array.IndexOf(Kinds, o.GetType()));
            // A material gets its shader when it is made.
            string shader = kind == 2 ? S(w != null ? (o as Material).shader.name : null) : null;
            // The shader travels by name and is looked up with Shader.Find when the bundle is
            // read, whereas a Unity bundle stores the shader reference itself.
            Object x = w != null ? o : kind == 2 ? new Material(Shader.Find(shader)) : (Object)Activator.CreateInstance(Kinds[kind]);
            seen.Add(x); x.name = S(x.name); Body(x);
            return (T)x;
        }
        private Transform Tr(Transform t) { return Ref(t?.gameObject)?.transform; }

        // The whole hierarchy comes before the components, so bones point at objects already read.
        internal GameObject Asset(GameObject root)
        {
            root = Ref(root);
            // Of each object's components, only skinned mesh renderers and animators are carried,
            // and all others are dropped. A real bundle keeps every serialized component of a
            // prefab.
            foreach (GameObject g in tree.ToArray()) { A(w != null ? g.components.Where(c => c is SkinnedMeshRenderer || c is Animator).ToArray() : null, c => Part(g, c)); }
            tree.Clear();
            return root;
        }

        private Component Part(GameObject g, Component c)
        {
            if (B(c is SkinnedMeshRenderer))
            {
                SkinnedMeshRenderer s = w != null ? (SkinnedMeshRenderer)c : g.AddComponent<SkinnedMeshRenderer>();
                s.sharedMesh = Ref(s.sharedMesh); s.sharedMaterials = A(s.sharedMaterials, Ref); s.bones = A(s.bones, Tr);
                float[] weights = A(Enumerable.Range(0, s.sharedMesh != null ? s.sharedMesh.blendShapeCount : 0).Select(s.GetBlendShapeWeight).ToArray(), F);
                for (int i = 0; i < weights.Length; i++) { s.SetBlendShapeWeight(i, weights[i]); }
                s.updateWhenOffscreen = B(s.updateWhenOffscreen);
                return s;
            }
            Animator a = w != null ? (Animator)c : g.AddComponent<Animator>();
            a.runtimeAnimatorController = Ref(a.runtimeAnimatorController); a.applyRootMotion = B(a.applyRootMotion);
            a.cullingMode = (AnimatorCullingMode)I((int)a.cullingMode);
            return a;
        }

        /// <summary>
        /// Materials keep only their colour properties here, and clips only their length, bone
        /// rotations and blend-shape weights. A Unity bundle stores every material property and
        /// animation curve.
        /// </summary>
        private void Body(Object o)
        {
            if (o is GameObject g)
            {
                tree.Add(g); g.layer = I(g.layer); g.SetActive(B(g.activeSelf));
                Transform t = g.transform;
                t.localPosition = V3(t.localPosition); t.localRotation = Q(t.localRotation); t.localScale = V3(t.localScale);
                foreach (GameObject child in A(t.children.Select(k => k.gameObject).ToArray(), Ref)) { if (w == null) { child.transform.SetParent(t, false); } }
            }
            else if (o is Mesh m)
            {
                m.indexFormat = (IndexFormat)I((int)m.indexFormat);
                m.vertices = A(m.vertices, V3); m.normals = A(m.normals, V3); m.tangents = A(m.tangents, V4);
                List<Vector4> uv = new List<Vector4>();
                for (int ch = 0; ch < 8; ch++) { m.GetUVs(ch, uv); uv = A(uv.ToArray(), V4).ToList(); if (uv.Count > 0) { m.SetUVs(ch, uv); } }
                m.colors32 = A(m.colors32, C32); m.boneWeights = A(m.boneWeights, BW); m.bindposes = A(m.bindposes, M);
                for (int i = 0, shapes = I(m.blendShapeCount); i < shapes; i++)
                {
                    int n = m.vertexCount; Vector3[] dv = new Vector3[n], dn = new Vector3[n], dt = new Vector3[n];
                    if (w != null) { m.GetBlendShapeFrameVertices(i, 0, dv, dn, dt); }
                    string shape = S(w != null ? m.GetBlendShapeName(i) : null); float weight = F(w != null ? m.GetBlendShapeFrameWeight(i, 0) : 0f);
                    dv = A(dv, V3); dn = A(dn, V3); dt = A(dt, V3);
                    if (w == null) { m.AddBlendShapeFrame(shape, weight, dv, dn, dt); }
                }
                m.subMeshCount = I(m.subMeshCount);
                for (int i = 0; i < m.subMeshCount; i++) { m.SetIndices(A(m.GetIndices(i), I), (MeshTopology)I((int)m.GetTopology(i)), i, false); }
                m.bounds = new Bounds(V3(m.bounds.center), V3(m.bounds.size));
            }
            else if (o is Material mat) { Pairs(mat.Colors.Select(p => KeyValuePair.Create(Shader.PropertyName(p.Key), p.Value)), C, mat.SetColor); }
            else if (o is RuntimeAnimatorController rc)
            {
                // States keep the order they were added in; each names its clip.
                A(rc.StateNames.ToArray(), n => { n = S(n); AnimationClip c = Ref(w != null ? rc.States[Animator.StringToHash(n)] : null); if (w == null) { rc.AddState(n, c); } return n; });
            }
            else if (o is AnimationClip clip)
            {
                clip.length = F(clip.length);
                Pairs(clip.Rotations, Q, (k, v) => clip.Rotations[k] = v); Pairs(clip.Weights, F, (k, v) => clip.Weights[k] = v);
            }
        }
    }
}
