/*
 * Drives secondary swing of a cape rig from another cloth mesh on the player: it finds that
 * player's skinned renderer whose shared mesh name contains "MageCape", bakes it every 0.05 s, and
 * tracks how the lower left and right hem regions move relative to the top region in this object's
 * local space. The smoothed hem offsets become pitch and roll on three bones per side. Configure
 * must run first, since it finds the bones and creates the bake mesh; SetState then supplies the
 * player, the on/off switch and the tuning values that LateUpdate reads each frame.
 */
using BepInEx.Logging;
using UnityEngine;
using System;

namespace SkywingCape
{
    /// <summary>
    /// Order -100 runs LateUpdate before the plug-in turns the closed cape against the chest, so
    /// the vanilla cape is measured in the cape's frame as placed on the chest and a chest twist
    /// is not read as swing.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class SkywingCapeClothFollower : MonoBehaviour
    {
        private ManualLogSource _log;
        private Player _player;
        private SkinnedMeshRenderer _source;
        private Mesh _baked;
        private bool _active;
        private bool _initialized;
        private float _maxAppliedAngle;
        private float _nextFind;
        private float _nextSample;
        private float _nextStatus;
        /// <summary>
        /// Vertex index groups chosen by BuildSamples; they stay null until a bake yields usable
        /// groups.
        /// </summary>
        private int[] _leftIndices;
        private int[] _rightIndices;
        private int[] _topIndices;
        /// <summary>
        /// Rest averages of each group, in this object's local space, taken when the groups were
        /// built.
        /// </summary>
        private Vector3 _restLeft;
        private Vector3 _restRight;
        private Vector3 _restTop;
        /// <summary>
        /// Smoothed hem offsets relative to the top group; Apply reads them every frame, while
        /// UpdateSamples changes them only once per sample.
        /// </summary>
        private Vector3 _deltaLeft;
        private Vector3 _deltaRight;
        /// <summary>
        /// Shared by the search, bake and grouping paths, so only the first warning of any of them
        /// is logged until a new source is found.
        /// </summary>
        private bool _warned;
        private float _maxAngle = 14f;
        private float _gain = 2.4f;
        private float _response = 7f;
        private float _maxMeasured;
        /// <summary>
        /// Slot i holds the bone whose name ends in i + 2, so "02", "03" and "04"; a bone that is
        /// not found stays null and Apply skips it.
        /// </summary>
        private readonly Transform[] _left = new Transform[3];
        private readonly Transform[] _right = new Transform[3];

        public void Configure(ManualLogSource log)
        {
            _log = log;
            var all = GetComponentsInChildren<Transform>(true);
            for (int side = 0; side < 2; side++)
            {
                string prefix = side == 0 ? "SWC_Wing_L_" : "SWC_Wing_R_";
                var target = side == 0 ? _left : _right;
                for (int i = 0; i < 3; i++)
                {
                    foreach (var t in all)
                        if (t.name == prefix + (i + 2).ToString("00")) { target[i] = t; break; }
                }
            }
            if (_log != null) _log.LogInfo("SWC ClothBridge: rig bones " + CountBones(_left) + "/3 L, " + CountBones(_right) + "/3 R gefunden.");
            // One mesh is reused by every BakeMesh call instead of allocating per sample.
            _baked = new Mesh(); _baked.name = "SWC_ClothBridge_Bake_tmp"; _baked.MarkDynamic();
        }
        private static int CountBones(Transform[] bones)
        {
            int count = 0;
            foreach (var bone in bones) if (bone != null) count++;
            return count;
        }

        public void SetState(Player player, bool active, float maxAngle, float gain, float response)
        {
            // A new player drops the source, which forces a fresh search and a new rest pose.
            if (_player != player) { _player = player; _source = null; _initialized = false; }
            // Switching from off to on rebuilds the rest pose from the next bake.
            if (active && !_active) _initialized = false;
            _active = active;
            _maxAngle = Mathf.Clamp(maxAngle, 0f, 25f);
            _gain = Mathf.Clamp(gain, 0f, 5f);
            _response = Mathf.Clamp(response, 1f, 30f);
            // Turning off clears the offsets so no old swing remains.
            if (!active) { _deltaLeft = Vector3.zero; _deltaRight = Vector3.zero; }
        }

        private void LateUpdate()
        {
            // Until Configure has created the bake mesh, nothing runs.
            if (!_active || _player == null || _baked == null) return;

            if (_source == null)
            {
                // While no source is known, the search runs at most once per second.
                if (Time.time < _nextFind) return;
                _nextFind = Time.time + 1.0f;
                foreach (var renderer in _player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Renderers below this object are skipped so its own mesh is never taken as
                    // the source.
                    if (renderer == null || renderer.sharedMesh == null || renderer.transform.IsChildOf(transform)) continue;
                    string name = renderer.sharedMesh.name ?? "";
                    if (name.IndexOf("MageCape", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _source = renderer;
                        _initialized = false;
                        _warned = false;
                        if (_log != null) _log.LogInfo("SWC ClothBridge: originaler Cape-MeshCloth-Renderer gefunden: " + renderer.name);
                        break;
                    }
                }
                if (_source == null && !_warned)
                {
                    _warned = true;
                    if (_log != null) _log.LogWarning("SWC ClothBridge: MageCape-Renderer nicht gefunden; keine Sekundaerbewegung.");
                }
                // Even after a successful search, this frame ends here; sampling starts on the
                // next frame.
                return;
            }

            if (Time.time >= _nextSample)
            {
                // The 0.05 s interval matches the step assumed by the blend in UpdateSamples.
                _nextSample = Time.time + 0.05f;
                try
                {
                    _source.BakeMesh(_baked);
                    var vertices = _baked.vertices;
                    // Bakes with fewer than 20 vertices are ignored and leave the offsets
                    // unchanged.
                    if (vertices != null && vertices.Length >= 20)
                    {
                        if (!_initialized) BuildSamples(vertices);
                        else UpdateSamples(vertices);
                    }
                }
                catch (Exception ex)
                {
                    if (!_warned) { _warned = true; if (_log != null) _log.LogWarning("SWC ClothBridge: BakeMesh fehlgeschlagen: " + ex.Message); }
                    // A failed bake drops the source, so the throttled search runs again.
                    _source = null; return;
                }
            }

            Apply(_left, _deltaLeft);
            Apply(_right, _deltaRight);
            if (Time.time >= _nextStatus)
            {
                // Peaks are logged every 15 s and then reset, so each report covers one window.
                _nextStatus = Time.time + 15f;
                if (_log != null) _log.LogInfo("SWC ClothBridge: groesste gemessene Stoffabweichung=" + _maxMeasured.ToString("F4") +
                    " m, max. Winkelziel=" + _maxAppliedAngle.ToString("F1") + " Grad (0 bedeutet: keine auslesbare Cloth-Bewegung).");
                _maxMeasured = 0f;
                _maxAppliedAngle = 0f;
            }
        }

        private void BuildSamples(Vector3[] vertices)
        {
            Vector3[] local = new Vector3[vertices.Length];
            float bottom = float.PositiveInfinity, top = float.NegativeInfinity, minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
            for (int i = 0; i < vertices.Length; i++)
            {
                local[i] = ToLocal(vertices[i]);
                bottom = Mathf.Min(bottom, local[i].y); top = Mathf.Max(top, local[i].y);
                minX = Mathf.Min(minX, local[i].x); maxX = Mathf.Max(maxX, local[i].x);
            }
            float height = top - bottom, width = maxX - minX;
            // Too small a bounding box returns with _initialized still false, so grouping is tried
            // again on the next sample.
            if (height < 0.15f || width < 0.10f) return;
            float center = (minX + maxX) * 0.5f;
            var left = new System.Collections.Generic.List<int>();
            var right = new System.Collections.Generic.List<int>();
            var topList = new System.Collections.Generic.List<int>();
            for (int i = 0; i < local.Length; i++)
            {
                var p = local[i];
                // Top group is the highest 18% of the height; the hem groups are the lowest third,
                // minus a centre band of 7% of the width on each side. For height 1, width 0.6 and
                // bottom 0: top is y >= 0.82, hem is y <= 0.33, left is x < centre - 0.042.
                if (p.y >= top - 0.18f * height) topList.Add(i);
                if (p.y <= bottom + 0.33f * height)
                {
                    if (p.x < center - 0.07f * width) left.Add(i);
                    if (p.x > center + 0.07f * width) right.Add(i);
                }
            }
            // Any group under five vertices is rejected; this also keeps Average from dividing by
            // zero.
            if (left.Count < 5 || right.Count < 5 || topList.Count < 5)
            {
                if (!_warned && _log != null) { _log.LogWarning("SWC ClothBridge: keine sauberen Saumgruppen gefunden, pruefe Mesh-Orientierung."); _warned = true; }
                return;
            }
            _leftIndices = left.ToArray(); _rightIndices = right.ToArray(); _topIndices = topList.ToArray();
            _restLeft = Average(vertices, _leftIndices); _restRight = Average(vertices, _rightIndices); _restTop = Average(vertices, _topIndices);
            _deltaLeft = _deltaRight = Vector3.zero;
            _initialized = true;
            if (_log != null) _log.LogInfo("SWC ClothBridge: Samples erstellt: " + left.Count + " links, " + right.Count + " rechts, " + topList.Count + " Schulter.");
        }

        private void UpdateSamples(Vector3[] vertices)
        {
            if (_leftIndices == null || _rightIndices == null || _topIndices == null) return;
            // Subtracting the top's displacement removes motion of the whole cape, leaving only
            // hem movement relative to the shoulders.
            Vector3 topDisplacement = Average(vertices, _topIndices) - _restTop;
            Vector3 rightDelta = Average(vertices, _rightIndices) - _restRight - topDisplacement;
            Vector3 leftDelta = Average(vertices, _leftIndices) - _restLeft - topDisplacement;
            // Each raw offset is limited to 0.25 units before smoothing.
            rightDelta = Vector3.ClampMagnitude(rightDelta, 0.25f);
            leftDelta = Vector3.ClampMagnitude(leftDelta, 0.25f);
            // Exponential smoothing per 0.05 s sample: response 7 gives 1 - e^-0.35 ≈ 0.30,
            // response 30 gives 1 - e^-1.5 ≈ 0.78.
            float blend = 1f - Mathf.Exp(-_response * 0.05f);
            _deltaLeft = Vector3.Lerp(_deltaLeft, leftDelta, blend);
            _deltaRight = Vector3.Lerp(_deltaRight, rightDelta, blend);
            // The peak uses the clamped raw offsets, not the smoothed ones.
            _maxMeasured = Mathf.Max(new[] { _maxMeasured, leftDelta.magnitude, rightDelta.magnitude });
        }

        private Vector3 ToLocal(Vector3 vertex)
        {
            // Treats the baked vertex as lying in the source renderer's transform space, then
            // moves it through world space into this object's space.
            return transform.InverseTransformPoint(_source.transform.TransformPoint(vertex));
        }

        private Vector3 Average(Vector3[] verts, int[] indices)
        {
            Vector3 sum = Vector3.zero;
            foreach (int i in indices) sum += ToLocal(verts[i]);
            return sum / indices.Length;
        }

        private void Apply(Transform[] bones, Vector3 delta)
        {
            // Backward hem motion gives pitch, sideways gives roll. Example with gain 2.4: z =
            // -0.05 gives 0.05 * 68 * 2.4 = 8.16 degrees, under a 14-degree limit.
            float pitch = Mathf.Clamp(-delta.z * 68f * _gain, -_maxAngle, _maxAngle);
            float roll = Mathf.Clamp(delta.x * 35f * _gain, -_maxAngle, _maxAngle);
            // Weights add up to 1, so the full clamped angle is spread over the chain, with the
            // outer bone taking most: 8.16 * 0.56 ≈ 4.57 degrees.
            float[] weight = { 0.12f, 0.32f, 0.56f };
            _maxAppliedAngle = Mathf.Max(_maxAppliedAngle, Mathf.Max(Mathf.Abs(pitch), Mathf.Abs(roll)));
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null)
                    bones[i].localRotation = bones[i].localRotation * Quaternion.Euler(pitch * weight[i], 0f, roll * weight[i]);
        }

        private void OnDestroy()
        {
            // The bake mesh was created in Configure and is freed together with this component.
            if (_baked != null) UnityEngine.Object.Destroy(_baked);
        }
    }
}
