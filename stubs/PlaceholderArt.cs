// Stand-in for the art and data tools: writes the placeholder files that ship beside the plug-in,
// the cape data ("SWC1"), its calibration ("SWK1") and the rigged-cape bundle. Same bytes every run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlaceholderArt
    {
        private const int N = 33;
        private static readonly string[] States = { "SWC_Closed", "SWC_Open", "SWC_Flap", "SWC_Glide", "SWC_Close" };
        private static readonly float[] Lengths = { 1f, 0.75f, 0.6f, 1f, 1.1f };
        // Spread of the first wing bone and of the others per state, in degrees.
        private static readonly float[] RootSpread = { 0f, 70f, 95f, 70f, 0f }, Spread = { 0f, 10f, 15f, 10f, 0f };

        private sealed class Region { public string name, bone; public int cols; public List<int> nodes = new List<int>(); public List<Vector3> points = new List<Vector3>(); }

        public static void Export(string folder)
        {
            // A cape 1 m wide and 1.2 m long, row 0 at the neck, curved round the back (rig -Z).
            Vector3[] rest = new Vector3[N * N];
            for (int i = 0; i < rest.Length; i++) { float u = i % N / 16f - 1f; rest[i] = new Vector3(i % N / 32f - 0.5f, -1.2f * (i / N / 32f), -0.12f * (1f - u * u)); }
            List<Region> regions = new List<Region>();
            // Every second node of a region, both edges included, in two layers 3 cm apart so that the fit is not flat.
            void Add(string name, string bone, int r0, int r1, int c0, int c1)
            {
                Region g = new Region { name = name, bone = bone, cols = (c1 - c0) / 2 + 1 }; regions.Add(g);
                for (int layer = 1; layer >= -1; layer -= 2) for (int r = r0; r <= r1; r += 2)
                    for (int c = c0; c <= c1; c += 2) { g.nodes.Add(r * N + c); g.points.Add(rest[r * N + c] + new Vector3(0f, 0f, 0.015f * layer)); }
            }
            // Outer feathers in four row bands per side on wing bones _01.._04, the centre in two halves.
            for (int k = 0; k < 8; k++) { string id = (k < 4 ? "L" : "R") + "0" + (k % 4 + 1); Add("SWC_Feathers_" + id, "SWC_Wing_" + id.Insert(1, "_"), k % 4 * 8, k % 4 * 8 + 8, k < 4 ? 0 : 20, k < 4 ? 12 : 32); }
            Add("SWC_CenterFill_Upper", null, 0, 16, 12, 20); Add("SWC_CenterFill_Lower", null, 16, 32, 12, 20);

            using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(folder, "SWC_Pin25_v0111.bytes"))))
            {
                w.Write(Encoding.ASCII.GetBytes("SWC1")); w.Write(N); w.Write(N); w.Write(regions.Count);
                w.Write(1f); w.Write(1f); w.Write(0.1f); w.Write(-9.81f);
                for (int i = 0; i < rest.Length; i++)
                {
                    // The hem swings back and up under head-wind and sideways under side wind.
                    float h = i / N / 32f, s = h * (float)Math.Sqrt(h);
                    V(w, rest[i]); w.Write(i < N ? 1f : 0f); V(w, s * new Vector3(0f, 0.08f, -0.3f)); V(w, s * new Vector3(0.2f, 0f, -0.05f)); V(w, s * new Vector3(-0.2f, 0f, -0.05f));
                }
                foreach (Region g in regions)
                {
                    byte[] name = Encoding.UTF8.GetBytes(g.name); w.Write(name.Length); w.Write(name); w.Write(g.points.Count);
                    for (int k = 0; k < g.points.Count; k++)
                    {
                        // The node itself carries the whole weight; its neighbours inside the grid fill the other slots.
                        int n = g.nodes[k], dc = n % N < N - 1 ? 1 : -1, dr = n / N < N - 1 ? N : -N;
                        V(w, g.points[k]); w.Write(n); w.Write(n + dc); w.Write(n + dr); w.Write(n + dr + dc);
                        w.Write(1f); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f);
                    }
                }
            }

            using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(folder, "SWC_Pin25_Kalibrierung_v0118.bytes"))))
            {
                w.Write(Encoding.ASCII.GetBytes("SWK1")); w.Write(rest.Length); w.Write(21); w.Write(270); w.Write(30);
                foreach (Vector3 p in rest) { V(w, p); }
                for (int i = 0; i < rest.Length; i++) { w.Write(i < N ? 1f : 0f); }
                // Small fields, zero on the neck row and growing toward the hem.
                for (int f = 0; f < 21; f++)
                {
                    Vector3 dir = 0.02f * new Vector3((float)Math.Sin(f + 1), 0.3f * (float)Math.Cos(2 * f + 1), -Math.Abs((float)Math.Cos(f)));
                    for (int i = 0; i < rest.Length; i++) { float h = i / N / 32f; V(w, h * h * dir); }
                }
                // Inputs in 0..1, the first sample windless.
                for (int i = 0; i < 270; i++) foreach (float k in new[] { 0.37f, 0.53f, 0.71f, 0.29f, 0.43f, 0.61f }) { w.Write(Math.Abs((float)Math.Sin(k * i))); }
            }

            bool was = Frames.Loading; Frames.Loading = true;
            try { AssetBundle.Write(Path.Combine(folder, "skywingcape_animated"), "assets/skywingcape/swc_riggedcape.prefab", Prefab(regions)); }
            finally { Frames.Loading = was; }
        }

        private static void V(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }

        // Animation paths start below the prefab root.
        private static string PathOf(Transform t) { return t.parent.parent == null ? t.name : PathOf(t.parent) + "/" + t.name; }

        private static Transform Child(string name, Transform parent, Vector3 local)
        { Transform t = new GameObject(name).transform; t.SetParent(parent, false); t.localPosition = local; return t; }

        private static GameObject Prefab(List<Region> regions)
        {
            GameObject root = new GameObject("SWC_RiggedCape");
            Transform cape = Child("SWC_Cape_Root", root.transform, new Vector3(0f, 1.45f, -0.15f));
            List<Transform> wings = new List<Transform>();
            foreach (string side in new[] { "L", "R" })
            {
                Transform t = cape;
                for (int k = 1; k <= 4; k++) { wings.Add(t = Child("SWC_Wing_" + side + "_0" + k, t, k > 1 ? new Vector3(0f, -0.3f, 0f) : new Vector3(side == "L" ? -0.12f : 0.12f, 0f, 0f))); }
            }
            Material material = new Material(Shader.Find("Standard")) { name = "SWC_Feathers" };
            material.SetColor("_Color", new Color(0.55f, 0.42f, 0.3f, 1f));
            // Rig to model space: rig -Y points down and a little back (-Z), the neck at the cape root.
            Quaternion q = Quaternion.AngleAxis(10f, Vector3.right);
            foreach (Region g in regions)
            {
                Transform bone = g.bone == null ? cape : wings.Find(b => b.name == g.bone);
                GameObject go = new GameObject(g.name); go.transform.SetParent(root.transform, false);
                int count = g.points.Count, cols = g.cols, half = count / 2;
                Vector3[] vertices = new Vector3[count], normals = new Vector3[count];
                BoneWeight[] weights = new BoneWeight[count];
                List<Vector2> uv0 = new List<Vector2>(), ids = new List<Vector2>();
                for (int k = 0; k < count; k++)
                {
                    vertices[k] = cape.localPosition + q * g.points[k]; normals[k] = q * new Vector3(0f, 0f, k < half ? 1f : -1f);
                    uv0.Add(new Vector2(g.nodes[k] % N / 32f, g.nodes[k] / N / 32f)); ids.Add(new Vector2(k % 256 / 255f, k / 256 / 255f)); weights[k].weight0 = 1f;
                }
                List<int> triangles = new List<int>();
                for (int a = 0; a < count; a++)
                {
                    if ((a % half) % cols == cols - 1 || a % half + cols >= half) { continue; }
                    // Wound so that each layer faces the way its normals point.
                    int b = a + 1, c = a + cols, d = c + 1;
                    triangles.AddRange(a < half ? new[] { a, c, b, b, c, d } : new[] { a, b, c, b, d, c });
                }
                Mesh mesh = new Mesh { name = g.name, vertices = vertices, normals = normals, boneWeights = weights, bindposes = new[] { bone.worldToLocalMatrix * go.transform.localToWorldMatrix } };
                mesh.SetUVs(0, uv0); mesh.SetUVs(2, ids); mesh.SetIndices(triangles.ToArray(), MeshTopology.Triangles, 0);
                // Outer feathers fold toward the centre line, up to 3 cm at the hem at F100.
                for (int step = 1; g.bone != null && step <= 5; step++)
                {
                    Vector3[] delta = new Vector3[count];
                    for (int k = 0; k < count; k++) { delta[k] = new Vector3(-Math.Sign(g.points[k].x) * 0.03f * step / 5f * (g.nodes[k] / N / 32f), 0f, 0f); }
                    mesh.AddBlendShapeFrame("SWC_Drape_F" + step * 20, 100f, delta, new Vector3[count], new Vector3[count]);
                }
                SkinnedMeshRenderer skin = go.AddComponent<SkinnedMeshRenderer>();
                skin.sharedMesh = mesh; skin.sharedMaterials = new[] { material }; skin.bones = new[] { bone };
            }
            RuntimeAnimatorController controller = new RuntimeAnimatorController { name = "SWC_RiggedCape" };
            for (int s = 0; s < States.Length; s++)
            {
                AnimationClip clip = new AnimationClip { name = States[s], length = Lengths[s] };
                // The left chain swings out toward -X, the right one toward +X.
                for (int b = 0; b < wings.Count; b++) { clip.SetRotation(PathOf(wings[b]), Quaternion.AngleAxis((b < 4 ? -1f : 1f) * (b % 4 == 0 ? RootSpread[s] : Spread[s]), Vector3.forward)); }
                foreach (Region g in regions) for (int step = 1; g.bone != null && step <= 5; step++) { clip.SetBlendShapeWeight(g.name, "SWC_Drape_F" + step * 20, RootSpread[s] == 0f && step == 5 ? 100f : 0f); }
                controller.AddState("Base Layer." + States[s], clip);
            }
            root.AddComponent<Animator>().runtimeAnimatorController = controller;
            return root;
        }
    }
}
