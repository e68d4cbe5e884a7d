/*
 * Drives the ten cape feather meshes of a player model with CPU-skinned display copies. Each copy
 * adds three things to the animated pose: a precomputed 33x33 node response to wind and movement,
 * a gravity-oriented rest drape and a visual rear guard. Configure loads and checks two binary
 * files against the model, then builds one hidden display mesh per feather. LateUpdate waits for a
 * fully closed, non-transitioning wing pose and calibrates a rig basis once. After that, each
 * frame it steps the solver at a fixed 120 Hz, computes per-row drape bends and calls Deform for
 * each feather, which skins the current pose, adds the mapped displacements and uploads the mesh.
 * Configuration entries and parsed file data are static and shared by every instance, while
 * meshes, solver and filter state belong to each component. Exceptions raised in Configure or
 * LateUpdate go to Fault, which restores the original renderers and disables the component.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace SkywingCape
{
    /// <summary>
    /// Order 1000 runs this component's LateUpdate after scripts at the default order of 0, so any
    /// bone or blend shape changes they make in LateUpdate are already in place when the pose is
    /// read.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class SkywingCapePin25Runtime : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Setup; Fault checks it for null before logging, so an exception before Setup
        /// still leads to cleanup.
        /// </summary>
        private static ManualLogSource log;
        /// <summary>
        /// Directory from which LoadFiles reads the node data file and the calibration file.
        /// </summary>
        private static string folder;
        /// <summary>
        /// Read through Requested; when it turns false, the next LateUpdate disables the component,
        /// and OnDisable then restores the original renderers.
        /// </summary>
        private static ConfigEntry<bool> active;
        /// <summary>
        /// When false, WindInputs ignores the environment and body velocity and returns testFront
        /// and testSide, clamped to their ranges.
        /// </summary>
        private static ConfigEntry<bool> autoWind;
        /// <summary>
        /// When true, Deform calls RecalculateNormals on every upload instead of uploading the
        /// CPU-skinned normals once per new pose.
        /// </summary>
        private static ConfigEntry<bool> recalc;
        /// <summary>
        /// When false, UpdateDrape clears all drape, motion and release state and returns, leaving
        /// only the solver displacement.
        /// </summary>
        private static ConfigEntry<bool> restDrape;
        /// <summary>
        /// Exposed as Measuring; LateUpdate reads it once per frame, and ReportPerf logs
        /// five-second windows while it is on.
        /// </summary>
        private static ConfigEntry<bool> perfLog;
        /// <summary>
        /// Pose reuse is only allowed on stable frames (wings fully closed, no Animator transition)
        /// and only when this entry is on.
        /// </summary>
        private static ConfigEntry<bool> poseCache;
        /// <summary>
        /// Enables SkinLocalFast, which each surface validates once against SkinLocal; a surface
        /// that fails stays on the reference path.
        /// </summary>
        private static ConfigEntry<bool> fastSkin;
        /// <summary>
        /// Turns the rear guard in PrepareBodyGuard and Deform on or off; it changes only the
        /// displayed vertices, never the solver.
        /// </summary>
        private static ConfigEntry<bool> bodyGuard;
        /// <summary>
        /// Clamped to 0.12..0.45 world metres in PrepareBodyGuard; a non-finite value disables the
        /// guard for that rebuild.
        /// </summary>
        private static ConfigEntry<float> bodyRearClearance;
        /// <summary>
        /// Clamped to 0..0.85 world metres; zero or below, or non-finite, skips the guard entirely.
        /// </summary>
        private static ConfigEntry<float> bodyMaxCorrection;
        /// <summary>
        /// Zero or below rebuilds meshes every frame; otherwise the rebuild interval is
        /// 1/clamp(value,15,120) seconds while the pose is stable.
        /// </summary>
        private static ConfigEntry<int> meshHz;
        /// <summary>
        /// Clamped to 0..1 and multiplied with the clamped environment wind intensity in
        /// WindInputs.
        /// </summary>
        private static ConfigEntry<float> environmentGain;
        /// <summary>
        /// Clamped to 1..30 m/s; horizontal body velocity divided by it gives the movement part of
        /// the air vector, so this speed alone yields magnitude 1.
        /// </summary>
        private static ConfigEntry<float> movementFullSpeed;
        /// <summary>
        /// Used only while autoWind is false; clamped to 0..1.
        /// </summary>
        private static ConfigEntry<float> testFront;
        /// <summary>
        /// Used only while autoWind is false; clamped to -1..1, positive values feeding the
        /// solver's left component.
        /// </summary>
        private static ConfigEntry<float> testSide;
        /// <summary>
        /// Clamped to 0..1 and multiplied by sin(7·time) to form the gust input passed to each
        /// solver step.
        /// </summary>
        private static ConfigEntry<float> turbulence;
        /// <summary>
        /// Clamped to 0.15..0.65 and multiplied by the world scale ws to give the drape target rear
        /// distance of the hem.
        /// </summary>
        private static ConfigEntry<float> restClearance;
        /// <summary>
        /// Clamped to 0..1 and used as the gate on back and side drape targets, inertia and
        /// flutter; zero forces the drape spring to rest at zero.
        /// </summary>
        private static ConfigEntry<float> drapeStrength;
        /// <summary>
        /// Clamped to 0..1 and multiplied by the drape gate to scale how much filtered horizontal
        /// acceleration shifts the drape targets.
        /// </summary>
        private static ConfigEntry<float> drapeInertia;
        /// <summary>
        /// Clamped to 0..1; scales the flow value that the three release springs chase in
        /// UpdateDrape.
        /// </summary>
        private static ConfigEntry<float> flowReleaseStrength;
        /// <summary>
        /// Clamped to 0..0.08 source metres, then scaled by ws and the drape gate to give the hem
        /// ripple amplitude.
        /// </summary>
        private static ConfigEntry<float> hemFlutter;
        /// <summary>
        /// Clamped to 0.8..3 in LateUpdate, with 1.2 used when the value is not finite; scales the
        /// non-ramp part of each node displacement and the flow release.
        /// </summary>
        private static ConfigEntry<float> clothFreedom;
        /// <summary>
        /// Static so every component reuses one parse of both files; Setup clears both caches so
        /// the next LoadFiles reads from the new folder.
        /// </summary>
        private static Data cachedData;
        private static Calibration cachedCalibration;

        /// <summary>
        /// One entry per data map in map order; filled by Configure, emptied by Cleanup.
        /// </summary>
        private readonly List<Surface> surfaces = new List<Surface>();
        /// <summary>
        /// Player whose transform is the origin for rear distances, body guard and the display
        /// range check.
        /// </summary>
        private Player owner;
        private Animator animator;
        /// <summary>
        /// Optional; without a Rigidbody the movement wind and drape inertia see zero velocity.
        /// </summary>
        private Rigidbody body;
        /// <summary>
        /// Maps calibrated rig space into this component's local space; RigToWorld multiplies it by
        /// the current localToWorld, so the basis follows the player after one calibration.
        /// </summary>
        private Matrix4x4 rigToModel = Matrix4x4.identity;
        private Solver solver;
        private Data data;
        /// <summary>
        /// Set at the end of a successful Configure; LateUpdate does nothing until then, and Fault
        /// and OnDisable clear it.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Becomes true after CalibrateBasis succeeds on the first fully closed pose; Cleanup
        /// clears it.
        /// </summary>
        private bool haveBasis;
        /// <summary>
        /// True only when CaptureDrapeSamples found neck and hem samples more than 0.2 source
        /// metres apart; without it the drape stays off.
        /// </summary>
        private bool haveDrapeSamples;
        private bool haveMotionSample;
        /// <summary>
        /// Mean positions of neck rows (depth ≤ 0.14) and hem rows (depth ≥ 0.87) in rig space,
        /// captured once at calibration.
        /// </summary>
        private Vector3 drapeTopRig;
        private Vector3 drapeHemRig;
        /// <summary>
        /// Previous horizontal body velocity; valid only while haveMotionSample is true.
        /// </summary>
        private Vector3 previousVelocity;
        private Vector3 filteredAcceleration;
        /// <summary>
        /// Combined world-space rest shift; UpdateDrape only checks it for finite size below one
        /// ws.
        /// </summary>
        private Vector3 drapeWorld;
        /// <summary>
        /// Drape spring state: x is the rear shift along hangback, y the side shift along hangside,
        /// both in world metres.
        /// </summary>
        private Vector2 drapeOffset;
        private Vector2 drapeVelocity;
        /// <summary>
        /// Both values exist for the periodic log line in LateUpdate.
        /// </summary>
        private float neutralBackAngle;
        private float correctedBackShift;
        /// <summary>
        /// Release springs sampled at neck, middle and hem (indices 0, 1, 2), each kept in 0..1.
        /// </summary>
        private readonly float[] release = new float[3];
        private readonly float[] releaseVelocity = new float[3];
        /// <summary>
        /// One bend vector per cloth row (33 = data rows); the local copy is refilled per surface
        /// in Deform, scaled by the gate.
        /// </summary>
        private readonly Vector3[] rowBendWorld = new Vector3[33];
        private readonly Vector3[] rowBendLocal = new Vector3[33];
        /// <summary>
        /// Kept in 0..2π by Mathf.Repeat so the sine phase never loses float precision.
        /// </summary>
        private float ripplePhase;
        /// <summary>
        /// One entry per solver node (33×33 = 1089); the world-space array is filled once per
        /// rebuild, the local array per surface.
        /// </summary>
        private readonly Vector3[] visualClothDelta = new Vector3[1089];
        private readonly Vector3[] localClothDelta = new Vector3[1089];
        /// <summary>
        /// The guard fields below are only meaningful while guardFrame is true for the current
        /// rebuild.
        /// </summary>
        private bool guardFrame;
        private Vector3 guardBack;
        private Vector3 guardSide;
        private Vector3 guardOrigin;
        private float guardRear;
        private float guardMax;
        private float guardGate;
        /// <summary>
        /// Leftover simulation time below one StepTime, capped at 1/15 s in LateUpdate.
        /// </summary>
        private float accumulator;
        private float nextLog;
        private float waitUntil;
        /// <summary>
        /// Fixed 120 Hz solver step; any frame rate is covered by a variable number of steps.
        /// </summary>
        private const float StepTime = 1.0f / 120f;
        /// <summary>
        /// Unscaled time at which the next throttled mesh rebuild is due.
        /// </summary>
        private float meshNext;
        /// <summary>
        /// Stability of the previous frame; the first stable frame after an unstable one always
        /// rebuilds.
        /// </summary>
        private bool wasStable;
        /// <summary>
        /// Number of surfaces displayed in the last rebuild, 0 to 10.
        /// </summary>
        private int lastShown;
        /// <summary>
        /// Performance accumulators; ReportPerf zeroes them after every logged window.
        /// </summary>
        private int perfFrames;
        private int perfMeshFrames;
        private double perfTotal;
        private double perfPeak;
        private double perfMeshTotal;
        private double perfSkin;
        private double perfCorrection;
        private double perfUpload;
        private int perfPoseHits;
        private int perfPoseMisses;
        private float perfStart;

        /// <summary>
        /// Binds a feather mesh to the node grid: for vertex i, four node indices and weights sit
        /// at offset i*4, and gain scales its cloth displacement.
        /// </summary>
        public sealed class Map
        { public string name; public Vector3[] original; public int[] indices; public float[] weights; public float[] gain; }
        /// <summary>
        /// Node grid of rows*cols entries in row-major order, so a node's row is index / cols; row
        /// 0 is fully pinned, and front/left/right are the offset bases blended by the solver
        /// shape.
        /// </summary>
        public sealed class Data { public int rows, cols; public float mass, pinStiffness, airDamping, gravity;
            public Vector3[] rest, front, left, right; public float[] pin; public Map[] maps; }
        /// <summary>
        /// Per-feature displacement fields loaded from the calibration file; the solver adds each
        /// field scaled by its feature value.
        /// </summary>
        public sealed class Calibration
        {
            /// <summary>
            /// Seven three-component groups plus three scalars (18, 19, 20); StepResponse writes
            /// them in that order.
            /// </summary>
            public const int FeatureCount = 21;
            public Vector3[][] fields;
            public Vector3[] commands;
            public Vector3[] winds;
            /// <summary>
            /// Checks the file against d so the field at index i belongs to the same node as
            /// d.rest[i].
            /// </summary>
            public static Calibration Load(Data d, byte[] bytes)
            {
                Need(bytes != null, "Kalibrierdatei fehlt.");
                using (BinaryReader r = new BinaryReader(new MemoryStream(bytes, false)))
                {
                    // The first four bytes must be this ASCII tag before any counts are read.
                    Need(Encoding.ASCII.GetString(r.ReadBytes(4)) == "SWK1", "Kalibrierdatei: Format falsch.");
                    int points = r.ReadInt32(); int feats = r.ReadInt32(); int samples = r.ReadInt32(); int wd = r.ReadInt32();
                    // All four counts are fixed; any other header throws before the body is read.
                    Need(points == d.rest.Length && feats == FeatureCount && samples == 270 && wd == 30, "Kalibrierdatei: Header falsch.");
                    // Header 20 bytes, 16 per point (vector plus pin), 12 per point per feature,
                    // 24 per sample. With 1089 points: 20 + 17424 + 274428 + 6480 = 298352 bytes.
                    Need(r.BaseStream.Length == 20L + points * 16L + points * 12L * feats + samples * 24L, "Kalibrierdatei: Laenge falsch.");
                    // Rest positions must match the data file within 1e-6 in distance, otherwise
                    // the fields would not fit the grid.
                    for (int i = 0; i < points; i++)
                        Need((ReadVector(r) - d.rest[i]).sqrMagnitude < 1e-12f, "Kalibrierung: Ruheform abweichend.");
                    // Pin weights must match within 1e-7; the first row stays fixed because
                    // ReadData already forced it to 1.
                    for (int i = 0; i < points; i++)
                        Need(Mathf.Abs(r.ReadSingle() - d.pin[i]) < 1e-7f, "Kalibrierung: Pin-Gewichte abweichend.");
                    Calibration c = new Calibration(); c.fields = new Vector3[feats][]; c.commands = new Vector3[samples]; c.winds = new Vector3[samples];
                    // Each field vector must be finite and under 3 long, and the first row (i <
                    // cols) must be zero so the neck never moves.
                    for (int f = 0; f < feats; f++) { c.fields[f] = new Vector3[points];
                        for (int i = 0; i < points; i++)
                        {   Vector3 v = ReadVector(r); Need(Finite(v.x) && Finite(v.y) && Finite(v.z) && v.magnitude < 3f, "Kalibrierung: Feld ungueltig."); Need(i >= d.cols || v.sqrMagnitude < 1e-12f, "Kalibrierung: Nackenpunkt nicht fixiert."); c.fields[f][i] = v; }
                    }
                    // Command components must lie in 0..1 and wind components in 0..2.
                    for (int i = 0; i < samples; i++)
                    {   c.commands[i] = ReadVector(r); c.winds[i] = ReadVector(r);
                        for (int k = 0; k < 3; k++) Need(Finite(c.commands[i][k]) && c.commands[i][k] >= 0f && c.commands[i][k] <= 1.00001f && Finite(c.winds[i][k]) && c.winds[i][k] >= 0f && c.winds[i][k] < 2f, "Kalibrierung: Eingangsdaten ungueltig."); }
                    // The first sample must have both vectors at zero.
                    Need(c.commands[0].sqrMagnitude < 1e-12f && c.winds[0].sqrMagnitude < 1e-12f, "Kalibrierung: Start muss windstill sein.");
                    return c;
                }
            }
        }
        /// <summary>
        /// Keeps no per-node physics; every node position is rebuilt from a few filtered shape and
        /// feature values times the loaded bases and fields, so cost per evaluation is fixed.
        /// </summary>
        public sealed class Solver
        {
            private readonly Data d;
            private readonly Calibration calibration;
            private readonly Vector3[] pos;
            /// <summary>
            /// shape follows the normalized target through a damped spring; fast and slow are
            /// low-pass copies of shape; force is a second spring driven by load.
            /// </summary>
            private Vector3 shape, shapeVelocity, fast, slow, force, forceVelocity;
            private float age;
            private readonly float[] features = new float[Calibration.FeatureCount];
            public Vector3[] Positions { get { return pos; } }
            public float MaxDisplacement { get; private set; }
            /// <summary>
            /// Equals wind + (raw − wind)·freedom, so only the non-ramp part is scaled. Example:
            /// freedom 1.2, raw 0.1, wind 0.02 gives 0.02 + 0.08·1.2 = 0.116.
            /// </summary>
            public Vector3 VisualDisplacement(int i, float freedom)
            {
                // Same pin threshold as Evaluate, so nodes held at rest report no displacement.
                if (d.pin[i] >= 0.9999f) return Vector3.zero;
                Vector3 raw = pos[i] - d.rest[i];
                Vector3 wind = calibration.fields[20][i] * features[20];
                return raw + (raw - wind) * (freedom - 1f);
            }
            /// <summary>
            /// Positions start at rest through Reset.
            /// </summary>
            public Solver(Data data, Calibration c)
            { d = data; calibration = c; pos = new Vector3[d.rest.Length]; Reset(); }
            /// <summary>
            /// Returns every filter, the age ramp and all features to zero and copies rest into the
            /// positions.
            /// </summary>
            public void Reset()
            { Array.Copy(d.rest, pos, pos.Length); shape = shapeVelocity = fast = slow = force = forceVelocity = Vector3.zero; age = 0f; MaxDisplacement = 0f; Array.Clear(features, 0, features.Length); }
            /// <summary>
            /// Front is clamped to 0..1 and side to −1..1; positive side goes to component y and
            /// negative side to component z.
            /// </summary>
            public void Step(float dt, float front, float side, float gust, bool evaluate = true)
            {
                front = Mathf.Clamp01(front); side = Mathf.Clamp(side, -1f, 1f);
                Vector3 t = new Vector3(front, Mathf.Max(0f, side), Mathf.Max(0f, -side));
                // Keeps the target sum at most 1.25. Example: front 1, side 1 gives (1,1,0) with
                // sum 2, divided by 1.6 gives (0.625,0.625,0).
                t /= Mathf.Max(1f, (t.x + t.y + t.z) / 1.25f);
                // Semi-implicit spring per component with natural frequency 7 for front and 11 for
                // the sides, damping 1.8·w (ratio 0.9).
                for (int k = 0; k < 3; k++) { float w = k == 0 ? 7f : 11f;
                    shapeVelocity[k] += (w * w * (t[k] - shape[k]) - 1.8f * w * shapeVelocity[k]) * dt;
                    shape[k] = Mathf.Clamp01(shape[k] + shapeVelocity[k] * dt);
                    // Velocity is zeroed when it pushes against the 0 or 1 clamp, so the shape
                    // does not stick at a bound.
                    if ((shape[k] <= 0f && shapeVelocity[k] < 0f) || (shape[k] >= 1f && shapeVelocity[k] > 0f)) shapeVelocity[k] = 0f; }
                // Front load is reduced to 0.65 of the target; side loads pass unchanged.
                Vector3 load = Vector3.Scale(t, new Vector3(0.65f, 1f, 1f));
                // The gust raises front load by at most 0.15·max(front,|side|), and the result
                // stays within 0..1.2.
                load.x = Mathf.Clamp(load.x + 0.15f * gust * Mathf.Max(front, Mathf.Abs(side)), 0f, 1.2f);
                StepResponse(dt, shape, load);
                // LateUpdate passes false to every catch-up step and calls Evaluate once before a
                // mesh rebuild.
                if (evaluate) Evaluate();
            }
            private void StepResponse(float dt, Vector3 u, Vector3 wind)
            {
                // Exponential filters with rates 12 and 4 per second; at dt 1/120 they move about
                // 9.5% and 3.3% of the gap per step.
                fast += (u - fast) * (1f - Mathf.Exp(-12f * dt));
                slow += (u - slow) * (1f - Mathf.Exp(-4f * dt));
                // Spring with natural frequency 12 (144 = 12²) and damping 16.32 = 2·0.68·12,
                // integrated semi-implicitly.
                forceVelocity += (144f * (wind - force) - 16.32f * forceVelocity) * dt; force += forceVelocity * dt;
                // Age is capped at 60 s; the ramp feature 1 − exp(−6·age) is already about 0.95 at
                // half a second.
                age = Mathf.Min(60f, age + dt);
                for (int k = 0; k < 3; k++)
                {
                    // Groups of three: shape, its square, shape minus fast, fast minus slow,
                    // force, and force velocity divided by 12.
                    features[k] = u[k]; features[3 + k] = u[k] * u[k]; features[6 + k] = u[k] - fast[k];
                    features[9 + k] = fast[k] - slow[k]; features[12 + k] = force[k];
                    features[15 + k] = forceVelocity[k] / 12f;
                }
                // Features 18 and 19 cross front with each side; feature 20 is the start-up ramp
                // used by VisualDisplacement.
                features[18] = u.x * u.y; features[19] = u.x * u.z; features[20] = 1f - Mathf.Exp(-6f * age);
            }

            /// <summary>
            /// Uses the current shape and features, so calling it between steps shows the state of
            /// the last completed step.
            /// </summary>
            public void Evaluate()
            {
                Vector3 u = shape; MaxDisplacement = 0f;
                for (int i = 0; i < pos.Length; i++)
                {
                    if (d.pin[i] >= 0.9999f) { pos[i] = d.rest[i]; continue; }
                    // Shape-weighted blend of the three offset bases, before the calibrated fields
                    // are added.
                    Vector3 off = u.x * d.front[i] + u.y * d.left[i] + u.z * d.right[i];
                    for (int f = 0; f < features.Length; f++) off += features[f] * calibration.fields[f][i];
                    // Any offset of 1.75 or more, or a non-finite one, throws; the exception
                    // reaches Fault and stops the runtime for this component.
                    float m = off.magnitude; Need(Finite(m) && m < 1.75f, "Kalibrierter Solver ausserhalb Testbereich; Pin25 angehalten.");
                    pos[i] = d.rest[i] + off; MaxDisplacement = Mathf.Max(MaxDisplacement, m);
                }
            }
        }
        /// <summary>
        /// Per-feather state: the source renderer, mapping arrays, skinning caches and the display
        /// copy.
        /// </summary>
        private sealed class Surface
        {
            public Map map;
            public SkinnedMeshRenderer skin;
            /// <summary>
            /// Map entry per mesh vertex; several mesh vertices, such as seam copies, can share one
            /// id.
            /// </summary>
            public int[] ids;
            /// <summary>
            /// Set only for outer feathers; center fills keep null here, which ReadFold and
            /// CalibrateBasis use to tell the two kinds apart.
            /// </summary>
            public int[] foldKeys;
            public float[] foldValues;
            /// <summary>
            /// Per map entry: drape weight over depth 0.08..0.87, guard weight over depth
            /// 0.06..0.41, fractional row, and the lower row with its interpolation fraction.
            /// </summary>
            public float[] drapeFactors;
            public float[] drapeRows;
            public float[] bodyFactors;
            public int[] rowLo;
            public float[] rowFrac;
            /// <summary>
            /// baked is only used to fit the basis at calibration; output is the mesh shown by
            /// display.
            /// </summary>
            public Mesh baked, output;
            public BoneWeight[] boneWeights;
            public Transform[] bones;
            public Matrix4x4[] bindPoses;
            /// <summary>
            /// Current bone matrices in renderer space, plus the copy from the last computed pose
            /// used by SameSkinPose.
            /// </summary>
            public Matrix4x4[] skinMatrices, cachedSkinMatrices;
            public float[] morphWeights, cachedMorphWeights;
            /// <summary>
            /// Skinned positions of the last computed pose, before correction; reused on a
            /// pose-cache hit.
            /// </summary>
            public Vector3[] posePositions;
            public bool poseCached;
            public bool normalsUploaded;
            public bool tangentsUploaded;
            /// <summary>
            /// Index into weightGroups for each vertex; identical four-bone packs share one group.
            /// </summary>
            public int[] vertexGroup;
            public BoneWeight[] weightGroups;
            /// <summary>
            /// Twelve floats per bone or group: the top three rows of an affine matrix in row-major
            /// order.
            /// </summary>
            public float[] boneCoefficients;
            public float[] groupCoefficients;
            public float[] lastFastMorphWeights;
            public bool fastMorphValid, fastValidated, fastRejected, lastPoseFast;
            public Vector3[] basePositions, baseNormals, morphPositions, morphNormals;
            public Vector4[] baseTangents, morphTangents;
            public Vector3[] skinnedNormals;
            public Vector4[] skinnedTangents;
            public Morph[] morphs;
            public GameObject holder;
            public MeshRenderer display;
            /// <summary>
            /// Renderer settings at Configure time, restored by Deform when hidden and by Cleanup.
            /// </summary>
            public bool oldOff, oldUpdate;
            /// <summary>
            /// positions is the per-vertex output scratch; correction holds one displacement per
            /// map entry.
            /// </summary>
            public Vector3[] positions, correction;
        }
        /// <summary>
        /// Single-frame blend shape with its frame weight and per-vertex deltas.
        /// </summary>
        private sealed class Morph { public float frameWeight; public Vector3[] positions, normals, tangents; }
        /// <summary>
        /// Each validation failure throws with this prefix; the try blocks in Configure and
        /// LateUpdate pass it to Fault.
        /// </summary>
        private static void Need(bool ok, string message) { if (!ok) throw new InvalidOperationException("SWC Pin25: " + message); }
        private static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        private static Vector3 ReadVector(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        /// <summary>
        /// Parses the node grid and the ten feather maps and validates every value before
        /// returning.
        /// </summary>
        public static Data ReadData(byte[] bytes)
        {
            Need(bytes != null, "Pin25-Datendatei fehlt.");
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes, false)))
            {
                Need(Encoding.ASCII.GetString(r.ReadBytes(4)) == "SWC1", "Falsches Dateiformat.");
                Data d = new Data { rows = r.ReadInt32(), cols = r.ReadInt32() };
                // Exactly 33×33 nodes and 10 maps are accepted.
                int mapCount = r.ReadInt32(); Need(d.rows == 33 && d.cols == 33 && mapCount == 10, "33x33 / 10 Federmeshes erwartet.");
                d.mass = r.ReadSingle(); d.pinStiffness = r.ReadSingle(); d.airDamping = r.ReadSingle(); d.gravity = r.ReadSingle();
                Need(d.mass > 0f && d.pinStiffness > 0f && d.airDamping >= 0f && Finite(d.gravity), "Physikwerte ungueltig.");
                // n is 1089; all per-node arrays share this length.
                int n = d.rows * d.cols; d.rest = new Vector3[n]; d.pin = new float[n]; d.front = new Vector3[n]; d.left = new Vector3[n]; d.right = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    d.rest[i] = ReadVector(r); d.pin[i] = r.ReadSingle(); d.front[i] = ReadVector(r); d.left[i] = ReadVector(r); d.right[i] = ReadVector(r);
                    // Pin weights lie in 0..1, and every node of row 0 (i < cols) must be exactly
                    // 1.
                    Need(d.pin[i] >= 0f && d.pin[i] <= 1f && (i >= d.cols || d.pin[i] == 1f), "Pin-Gewicht ungueltig.");
                }
                d.maps = new Map[mapCount]; HashSet<string> seen = new HashSet<string>();
                for (int m = 0; m < mapCount; m++)
                {
                    int nameLength = r.ReadInt32(); Need(nameLength > 0 && nameLength < 256, "Meshname ungueltig.");
                    // Names must be unique and vertex counts between 1 and 65535.
                    string name = Encoding.UTF8.GetString(r.ReadBytes(nameLength)); int count = r.ReadInt32(); Need(seen.Add(name) && count > 0 && count < 65536, "Meshdaten ungueltig.");
                    Map map = new Map { name = name, original = new Vector3[count], indices = new int[count * 4], weights = new float[count * 4], gain = new float[count] };
                    for (int i = 0; i < count; i++)
                    {
                        map.original[i] = ReadVector(r); int o = i * 4; float wsum = 0f;
                        // Each node index must address one of the n nodes.
                        for (int k = 0; k < 4; k++) { int id = r.ReadInt32(); Need(id >= 0 && id < n, "Cloth-Index ungueltig."); map.indices[o + k] = id; }
                        for (int k = 0; k < 4; k++) { float w = r.ReadSingle(); Need(w >= 0f && w <= 1.00001f, "Mappinggewicht ungueltig."); map.weights[o + k] = w; wsum += w; }
                        // The four weights must sum to 1 within 1e-4, and gain must lie in 0..1.
                        map.gain[i] = r.ReadSingle(); Need(Mathf.Abs(wsum - 1f) < 0.0001f && map.gain[i] >= 0f && map.gain[i] <= 1f, "Mappinggewicht/Gain ungueltig.");
                    }
                    d.maps[m] = map;
                }
                // Trailing bytes after the last map throw.
                Need(r.BaseStream.Position == r.BaseStream.Length, "Unerwartete Restdaten.");
                return d;
            }
        }
        /// <summary>
        /// Names of the feather and center fill renderers that ValidateModel counts.
        /// </summary>
        public static bool IsFeather(string n) { return n.StartsWith("SWC_Feathers_", StringComparison.Ordinal) || n.StartsWith("SWC_CenterFill_", StringComparison.Ordinal); }
        /// <summary>
        /// Reads the map entry id stored in UV channel 2 of each vertex and requires every id from
        /// 0 to count−1 to occur.
        /// </summary>
        public static int[] DecodeIds(Mesh mesh, int count)
        {
            Need(mesh != null && mesh.isReadable, "Mesh Read/Write fehlt."); var uvs = new List<Vector2>(); mesh.GetUVs(2, uvs); Need(uvs.Count == mesh.vertexCount, "UV-Kanal 2 fehlt.");
            int[] ids = new int[uvs.Count]; bool[] seen = new bool[count]; int distinct = 0;
            // Each coordinate times 255 must be within 0.05 of an integer; id = x + 256·y.
            // Example: uv (10/255, 2/255) gives 10 + 512 = 522.
            for (int i = 0; i < uvs.Count; i++) { float ex = uvs[i].x * 255f, ey = uvs[i].y * 255f; int x = Mathf.RoundToInt(ex), y = Mathf.RoundToInt(ey), id = x + 256 * y; Need(x >= 0 && x < 256 && y >= 0 && y < 256 && Mathf.Abs(ex - x) < .05f && Mathf.Abs(ey - y) < .05f && id >= 0 && id < count, "Vertex-ID veraendert."); ids[i] = id; if (!seen[id]) { seen[id] = true; distinct++; } }
            // Fewer distinct ids than map entries throws and reports the coverage.
            Need(distinct == count, "Vertex-ID Abdeckung " + distinct + "/" + count); return ids;
        }
        /// <summary>
        /// Least-squares affine fit from the map's source positions to the mesh vertices, then
        /// checks that the result is a near-uniform, near-orthogonal scale with small residuals.
        /// </summary>
        public static Matrix4x4 Fit(Map map, Mesh mesh, int[] ids, out float maxError)
        {
            // For each id, the first mesh vertex carrying it is the target; later copies are used
            // only in the error check.
            Vector3[] bv = mesh.vertices; int c = map.original.Length; Vector3[] cv = new Vector3[c]; bool[] have = new bool[c];
            for (int i = 0; i < ids.Length; i++) if (!have[ids[i]]) { cv[ids[i]] = bv[i]; have[ids[i]] = true; }
            // Centroids of source (p) and target (q); the linear part is solved on centered
            // points.
            Vector3 p = Vector3.zero, q = Vector3.zero; for (int i = 0; i < c; i++) { p += map.original[i]; q += cv[i]; } p /= c; q /= c;
            double[,] s = new double[3, 3], g = new double[3, 3];
            // s accumulates source·sourceᵀ and g accumulates source·targetᵀ, in double to limit
            // round-off.
            for (int i = 0; i < c; i++) { Vector3 source = map.original[i] - p, target = cv[i] - q; for (int r = 0; r < 3; r++) for (int o = 0; o < 3; o++) { s[r, o] += (double)source[r] * source[o]; g[r, o] += (double)source[r] * target[o]; } }
            // Augmented 3×6 system [s | g]; solving it gives the 3×3 matrix X with target ≈
            // Xᵀ·source.
            double[,] w = new double[3, 6]; for (int r = 0; r < 3; r++) for (int o = 0; o < 3; o++) { w[r, o] = s[r, o]; w[r, o + 3] = g[r, o]; }
            // Gauss-Jordan elimination with partial pivoting; a pivot below 1e-12 means the source
            // points lie in a plane or on a line, so the fit throws.
            for (int col = 0; col < 3; col++) { int pivot = col; for (int r = col + 1; r < 3; r++) if (Math.Abs(w[r, col]) > Math.Abs(w[pivot, col])) pivot = r; Need(Math.Abs(w[pivot, col]) > 1e-12, "FBX-Koordinatenfit singulaer: " + map.name);
                for (int o = 0; o < 6; o++) { double tmp = w[pivot, o]; w[pivot, o] = w[col, o]; w[col, o] = tmp; } double div = w[col, col]; for (int o = 0; o < 6; o++) w[col, o] /= div;
                for (int r = 0; r < 3; r++) if (r != col) { double f = w[r, col]; for (int o = 0; o < 6; o++) w[r, o] -= f * w[col, o]; } }
            // Writes the transpose of the solution into m, so m maps source offsets to target
            // offsets.
            Matrix4x4 m = Matrix4x4.identity; for (int col = 0; col < 3; col++) for (int r = 0; r < 3; r++) m[r, col] = (float)w[col, r + 3];
            // The translation places the source centroid exactly on the target centroid.
            Vector3 t = q - m.MultiplyVector(p); m.SetColumn(3, new Vector4(t.x, t.y, t.z, 1f));
            // Uniform + orthogonal is required; otherwise deformed ribs/normals would be wrong.
            Vector3 ax = m.MultiplyVector(Vector3.right), ay = m.MultiplyVector(Vector3.up), az = m.MultiplyVector(Vector3.forward);
            // Mean axis length; each axis must be within 1.5% of it, and each pair of axes within
            // 1.5% of perpendicular.
            float scale = (ax.magnitude + ay.magnitude + az.magnitude) / 3f;
            Need(Finite(scale) && scale > 1e-5f && Mathf.Abs(ax.magnitude/scale - 1f) < 1.5e-2f &&
                 Mathf.Abs(ay.magnitude/scale - 1f) < 1.5e-2f && Mathf.Abs(az.magnitude/scale - 1f) < 1.5e-2f &&
                 Mathf.Abs(Vector3.Dot(ax.normalized, ay.normalized)) < 1.5e-2f &&
                 Mathf.Abs(Vector3.Dot(ax.normalized, az.normalized)) < 1.5e-2f &&
                 Mathf.Abs(Vector3.Dot(ay.normalized, az.normalized)) < 1.5e-2f,
                "FBX-Basis nicht orthogonal/einheitlich: " + map.name);
            // Residuals are divided by the scale, so the 1e-3 limit is in source units regardless
            // of model scale.
            maxError = 0f; for (int i = 0; i < ids.Length; i++) maxError = Mathf.Max(maxError, (m.MultiplyPoint3x4(map.original[ids[i]]) - bv[i]).magnitude / scale); Need(maxError < 1e-3f, "FBX-Basis passt nicht zum exportierten Modell: " + map.name + " / " + maxError.ToString("F6") + " m"); return m;
        }
        /// <summary>
        /// Matches by prefix, so renderer names may carry a suffix, but exactly one renderer may
        /// match each map.
        /// </summary>
        public static SkinnedMeshRenderer FindSkin(GameObject root, Map m)
        {
            SkinnedMeshRenderer found = null; foreach (SkinnedMeshRenderer sr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true)) if (sr.name.StartsWith(m.name, StringComparison.Ordinal)) { Need(found == null, "Meshname doppelt: " + m.name); found = sr; }
            Need(found != null, "Mesh fehlt: " + m.name); return found;
        }
        /// <summary>
        /// Requires exactly ten feather renderers and a valid fit for every map; returns the
        /// largest fit residual.
        /// </summary>
        public static float ValidateModel(GameObject root, Data data)
        {
            Need(root != null, "FBX fehlt."); SkinnedMeshRenderer[] renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            int found = 0; foreach (var sr in renderers) if (IsFeather(sr.name)) found++; Need(found == 10, "10 SkinnedMeshRenderer erwartet.");
            float maxError = 0f;
            foreach (Map map in data.maps)
            { SkinnedMeshRenderer sr = FindSkin(root, map); Mesh mesh = sr.sharedMesh; float error; Fit(map, mesh, DecodeIds(mesh, map.original.Length), out error); maxError = Mathf.Max(maxError, error); }
            return maxError;
        }
        /// <summary>
        /// Both properties return false until Setup has bound the entries.
        /// </summary>
        internal static bool Measuring { get { return perfLog != null && perfLog.Value; } }
        internal static bool Requested { get { return active != null && active.Value; } }
        /// <summary>
        /// Must run before Configure: it sets the log and folder that LoadFiles and Fault use, and
        /// rebinds every entry.
        /// </summary>
        internal static void Setup(ConfigFile config, ManualLogSource logger, string modFolder)
        {
            // Clearing the caches forces the next LoadFiles to read from the new folder.
            log = logger; folder = modFolder; cachedData = null; cachedCalibration = null;
            active = config.Bind("Pin25", "Aktiv", true, "Neue Pin25-Federphysik. Neustart nach Aenderung; ersetzt alte ClothBridge.");
            autoWind = config.Bind("Pin25", "AutomatischerWind", true, "Valheim-Umgebungswind und horizontale Spielerbewegung; false = feste Testwerte.");
            environmentGain = config.Bind("Pin25", "UmgebungswindStaerke", .45f, "Anteil des Valheim-Windes an normiertem Solver-Eingang (0-1).");
            movementFullSpeed = config.Bind("Pin25", "FahrtwindVollBei", 8f, "Horizontale Geschwindigkeit in m/s fuer vollen Fahrtwind.");
            testFront = config.Bind("Pin25", "TestFront", 0f, "Testmodus: Frontalwind 0 bis 1."); testSide = config.Bind("Pin25", "TestSeite", 0f, "Testmodus: Seite -1 bis +1; +1 von links in Blender-Rig-Koordinaten.");
            turbulence = config.Bind("Pin25", "Turbulenz", .12f, "Kleine Boeen wie in der Unity-Vorschau (0-1).");
            recalc = config.Bind("Pin25", "NormalenNeuBerechnen", false, "Optional: Normalen der verformten Federn neu berechnen. Standard wie Unity-Test.");
            restDrape = config.Bind("Pin25", "RuhefallAktiv", true, "Zusaetzlicher schwerkraftorientierter Ruhefall; nur bei geschlossenen Fluegeln.");
            restClearance = config.Bind("Pin25", "RuheSaumAbstand", 0.28f, "Mindestabstand der mittleren Saumposition hinter der Spielerachse in Quellmetern (0.15-0.65); keine Koerperkollision.");
            drapeStrength = config.Bind("Pin25", "RuhefallStaerke", 1f, "Staerke der Ruheformkorrektur (0-1). Null = bisherige Windphysik.");
            drapeInertia = config.Bind("Pin25", "RuhefallTraegheit", .65f, "Zusaetzlicher sanfter Nachlauf bei horizontaler Beschleunigung (0-1).");
            flowReleaseStrength = config.Bind("Pin25", "WindFreigabeRuhefall", 1f, "Wie stark Fahrtwind die nach innen gerichtete Ruhekorrektur loest (0-1).");
            hemFlutter = config.Bind("Pin25", "SaumFlattern", .035f, "Kleine zusaetzliche Wellenbewegung am Saum in Quellmetern (0-0.08); 0 = aus.");
            clothFreedom = config.Bind("Pin25", "StoffFreiheit", 1.2f, "Visuelle Wind-Auslenkung relativ zu v0.12.3 (0.80-3.00); 1.20 = 20 Prozent mehr. Ruheform und Pins unveraendert. 1.00 = bisheriges Verhalten.");
            bodyGuard = config.Bind("OptikTest", "RueckenschutzAktiv", true, "Experimenteller, rein visueller Schutz gegen Durchdringen des geschlossenen Capes in den Ruecken. Keine Spielerkollision und keine Feder-Selbstkollision.");
            bodyRearClearance = config.Bind("OptikTest", "RueckenMindestabstand", 0.32f, "Zielabstand hinter der Spielerachse in Weltmetern (0.12-0.45); seitlich weicher Uebergang.");
            bodyMaxCorrection = config.Bind("OptikTest", "RueckenKorrekturMax", 0.65f, "Maximale zusaetzliche Verschiebung nach hinten in Weltmetern (0-0.85). 0 = aus.");
            meshHz = config.Bind("Performance", "StoffMeshHz", 45, "Max. Mesh-Updates pro Sekunde bei stabil geschlossenem Cape (15-120; 0 = jedes Bild). Entfaltung und Falten weiterhin jedes Bild; Solver intern 120 Hz.");
            perfLog = config.Bind("Performance", "MessungAktiv", false, "Alle 5 Sekunden CPU-Zeiten der Pin25-Berechnung protokollieren; keine GPU-Messung.");
            poseCache = config.Bind("Performance", "PoseCacheAktiv", true, "Identische lokale Skinning-Pose wiederverwenden; Wind, Geometrie und Animationen bleiben erhalten. False = Vergleich ohne Cache.");
            fastSkin = config.Bind("Performance", "SchnellesSkinning", true, "Gruppierte affine Skinning-Matrizen, einmaliger Vergleich mit Referenz pro Mesh; bei Abweichung automatisch Referenz. False = bisheriges Skinning.");
            log.LogInfo("SWC Pin25 v0.13.1c: Aktiv=" + active.Value + ", automatische Winde=" + autoWind.Value);
        }
        /// <summary>
        /// Reads and validates both files only when either cache is missing; the calibration is
        /// checked against the freshly parsed data.
        /// </summary>
        private static void LoadFiles()
        {
            // Keep immutable file contents across recreate/reload while still creating
            // fresh mutable MonoBehaviour state and Unity meshes for each feather.
            if (cachedData != null && cachedCalibration != null) return;
            Data d = ReadData(File.ReadAllBytes(Path.Combine(folder, "SWC_Pin25_v0111.bytes")));
            Calibration c = Calibration.Load(d, File.ReadAllBytes(Path.Combine(folder, "SWC_Pin25_Kalibrierung_v0118.bytes")));
            cachedData = d; cachedCalibration = c;
        }
        // Visual-only body guard. It runs after all 1089 simulation nodes have been
        // evaluated. No collider, no feather-vs-feather collision and no side push:
        // compute one scalar rear correction per point, keep the simulation state
        // untouched, and taper the correction by height and side distance.
        private void PrepareBodyGuard(float gate)
        {
            // Cleared first so a disabled or failed setup leaves Deform without a guard for this
            // rebuild.
            guardFrame = false;
            if (!bodyGuard.Value || gate <= 0.0001f) return;
            float rear = bodyRearClearance.Value;
            float max = bodyMaxCorrection.Value;
            if (!Finite(rear) || !Finite(max) || max <= 0f) return;
            // Clamped copies are stored so Deform does not reread the entries per vertex.
            guardRear = Mathf.Clamp(rear, .12f, .45f);
            guardMax = Mathf.Clamp(max, 0f, .85f);
            guardGate = gate;
            // Horizontal back direction of the owner; if the owner faces straight up or down the
            // projection has no length and the guard is skipped.
            guardBack = Vector3.ProjectOnPlane(-owner.transform.forward, Vector3.up).normalized;
            if (guardBack.sqrMagnitude < .5f) return;
            // Up crossed with a unit horizontal vector is again a unit horizontal vector,
            // perpendicular to guardBack.
            guardSide = Vector3.Cross(Vector3.up, guardBack);
            guardOrigin = owner.transform.position;
            guardFrame = true;
        }
        /// <summary>
        /// Raw Stopwatch ticks; ElapsedMs converts a tick difference to milliseconds using
        /// Stopwatch.Frequency.
        /// </summary>
        private static long Stamp() { return Stopwatch.GetTimestamp(); }
        private static double ElapsedMs(long start)
        { return (Stamp() - start) * 1000.0 / Stopwatch.Frequency; }
        /// <summary>
        /// Adds one frame to the current window and logs averages once five seconds of unscaled
        /// time have passed.
        /// </summary>
        private void ReportPerf(long started, bool rebuilt, double meshMs)
        {
            double frame = ElapsedMs(started);
            ++perfFrames; perfTotal += frame; perfPeak = Math.Max(perfPeak, frame);
            if (rebuilt) { ++perfMeshFrames; perfMeshTotal += meshMs; }
            float now = Time.unscaledTime;
            // The first call opens the window, so nothing is logged before five seconds.
            if (perfStart <= 0f) perfStart = now;
            float window = now - perfStart;
            // Mesh averages divide by the number of rebuilt frames, with at least one to avoid
            // division by zero.
            if (window < 5f) return;
            log.LogInfo("SWC Performance | Pin25 CPU avg=" + (perfTotal / Math.Max(1,perfFrames)).ToString("F2") +
                " ms | peak=" + perfPeak.ToString("F2") + " ms | Mesh avg=" + (perfMeshTotal / Math.Max(1,perfMeshFrames)).ToString("F2") +
                " ms | Meshupdates=" + perfMeshFrames + " | Frames=" + perfFrames + " | Fenster=" + window.ToString("F1") +
                " s | Display=" + lastShown + "/10 | PoseCache Treffer=" + perfPoseHits + " Neu=" + perfPoseMisses +
                " | Skin/Build=" + (perfSkin / Math.Max(1,perfMeshFrames)).ToString("F2") +
                " ms | Delta/Build=" + (perfCorrection / Math.Max(1,perfMeshFrames)).ToString("F2") +
                " ms | Upload/Build=" + (perfUpload / Math.Max(1,perfMeshFrames)).ToString("F2") + " ms");
            // Exact measurement window; stale early frames would overstate a faster
            // renderer state and make the A/B comparison depend on startup timing.
            perfFrames = perfMeshFrames = 0; perfTotal = perfPeak = perfMeshTotal = perfSkin = perfCorrection = perfUpload = 0.0;
            // Pose hit and miss counts are also per window.
            perfPoseHits = perfPoseMisses = 0;
            perfStart = now;
        }
        /// <summary>
        /// Loads data, validates the model, and builds one display child per feather; any failure
        /// goes to Fault and leaves the original renderers untouched.
        /// </summary>
        internal void Configure(Player player, Animator anim)
        {
            // The Rigidbody may be missing; the wind and drape code then treat velocity as zero.
            owner = player; animator = anim; body = player.GetComponent<Rigidbody>();
            try
            {
                LoadFiles();
                // Each component gets its own solver state while sharing the cached, read-only
                // file data.
                data = cachedData; solver = new Solver(data, cachedCalibration);
                ValidateModel(gameObject, data);
                // One managed baked copy and one Unity output mesh per feather. The original
                // layered materials/masks remain on the disabled SkinnedMeshRenderer.
                foreach (Map map in data.maps)
                {
                    // FindSkin and DecodeIds repeat the checks that ValidateModel just ran, now
                    // keeping their results.
                    SkinnedMeshRenderer skin = FindSkin(gameObject, map);
                    Mesh mesh = skin.sharedMesh;
                    Surface s = new Surface { map=map, skin=skin, ids=DecodeIds(mesh, map.original.Length), oldOff=skin.forceRenderingOff, oldUpdate=skin.updateWhenOffscreen };
                    surfaces.Add(s);
                    // All per-entry arrays are sized by the map, not by the mesh vertex count.
                    s.drapeFactors = new float[map.original.Length]; s.drapeRows=new float[map.original.Length]; s.bodyFactors=new float[map.original.Length]; s.correction = new Vector3[map.original.Length];
                    s.rowLo = new int[map.original.Length]; s.rowFrac = new float[map.original.Length];
                    // Example: depth 0.5 gives row 16, rowLo 16, frac 0, drape factor
                    // smoothstep(0.532) ≈ 0.55 times gain, and body factor 1 times gain.
                    for(int vi=0;vi<s.drapeFactors.Length;++vi)
                    { float depth=MappedDepth(map,vi), row=depth*(data.rows-1); s.drapeRows[vi]=row; s.rowLo[vi]=Mathf.Min((int)row, rowBendLocal.Length-2); s.rowFrac[vi]=row-s.rowLo[vi]; s.drapeFactors[vi]=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((depth-.08f)/.79f))*map.gain[vi]; s.bodyFactors[vi]=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((depth-.06f)/.35f))*map.gain[vi]; }
                    // Only outer feathers carry fold keys; center fills stay null and serve as
                    // calibration references.
                    if (map.name.StartsWith("SWC_Feathers_", StringComparison.Ordinal)) FindFoldKeys(s);
                    PrepareSkin(s, mesh);
                    // baked receives skinned positions in CalibrateBasis so Fit can run on the
                    // current pose.
                    s.baked = new Mesh { name="SWC_Pin25_LocalFit" }; s.baked.MarkDynamic();
                    // Same index format as the source, so large meshes keep 32-bit indices.
                    s.output = new Mesh { name="SWC_Pin25_Display", indexFormat=mesh.indexFormat }; s.output.MarkDynamic(); s.output.vertices=mesh.vertices;
                    var uv = new List<Vector4>();
                    // Channel 0 is required; other channels are copied only when they cover every
                    // vertex.
                    for (int ch = 0; ch < 8; ++ch) { uv.Clear(); mesh.GetUVs(ch, uv); if (ch == 0) Need(uv.Count == mesh.vertexCount, "Textur-UV fehlt: " + map.name); if (uv.Count == mesh.vertexCount) s.output.SetUVs(ch, uv); }
                    // Vertex colors are copied only when present for every vertex.
                    Color32[] colors = mesh.colors32; if (colors.Length == mesh.vertexCount) s.output.colors32=colors;
                    s.output.subMeshCount = mesh.subMeshCount;
                    // Bounds are not computed per submesh; RecalculateBounds runs once after all
                    // indices are set.
                    for (int sm = 0; sm < mesh.subMeshCount; ++sm) s.output.SetIndices(mesh.GetIndices(sm), mesh.GetTopology(sm), sm, false);
                    s.positions = new Vector3[mesh.vertexCount]; s.output.RecalculateBounds();
                    // Display-only child avoids fighting the Animator for skin.sharedMesh.
                    s.holder = new GameObject("SWC_Pin25_Display"); s.holder.layer=skin.gameObject.layer; s.holder.transform.SetParent(skin.transform,false);
                    // The display starts disabled; Deform enables it on the first upload.
                    s.holder.AddComponent<MeshFilter>().sharedMesh=s.output; s.display=s.holder.AddComponent<MeshRenderer>();
                    // Materials, shadows, probes and sorting are copied so the copy renders like
                    // the source.
                    s.display.enabled=false; s.display.sharedMaterials=skin.sharedMaterials; s.display.shadowCastingMode=skin.shadowCastingMode;
                    s.display.receiveShadows=skin.receiveShadows; s.display.lightProbeUsage=skin.lightProbeUsage;
                    s.display.reflectionProbeUsage=skin.reflectionProbeUsage; s.display.probeAnchor=skin.probeAnchor;
                    s.display.sortingLayerID=skin.sortingLayerID; s.display.sortingOrder=skin.sortingOrder;
                    // Copies per-renderer material overrides from the skinned renderer.
                    MaterialPropertyBlock block=new MaterialPropertyBlock(); skin.GetPropertyBlock(block); s.display.SetPropertyBlock(block);
                    skin.updateWhenOffscreen=true; // bounds/pose remains valid; renderer visibility is manual.
                }
                // Calibration waits in LateUpdate; waitUntil delays the first "still waiting"
                // warning by ten seconds.
                ready = true; waitUntil = Time.time + 10f; nextLog=0f; log.LogInfo("SWC Pin25 v0.13.1c: 10 Federmeshes / 1089 Punkte validiert; warte auf geschlossene Animator-Pose.");
            }
            catch (Exception ex) { Fault(ex); }
        }
        /// <summary>
        /// Copies base mesh data, validates skin weights, and groups vertices by identical
        /// four-bone packs for the fast path.
        /// </summary>
        private static void PrepareSkin(Surface s, Mesh mesh)
        {
            int count=mesh.vertexCount;
            s.basePositions=mesh.vertices; s.baseNormals=mesh.normals; s.baseTangents=mesh.tangents;
            s.boneWeights=mesh.boneWeights; s.bones=s.skin.bones; s.bindPoses=mesh.bindposes;
            // Every vertex needs a bone weight, and bones must pair one-to-one with bind poses.
            Need(s.boneWeights.Length==count && s.bones.Length==s.bindPoses.Length && s.bones.Length!=0, "Skinning-Daten fehlen: "+s.map.name);
            s.skinMatrices=new Matrix4x4[s.bones.Length];
            s.cachedSkinMatrices=new Matrix4x4[s.bones.Length];
            s.posePositions=new Vector3[count];
            s.morphWeights=new float[mesh.blendShapeCount];
            s.cachedMorphWeights=new float[mesh.blendShapeCount];
            // Each vertex's four weights must sum to 1 within 2e-3.
            foreach (BoneWeight w in s.boneWeights)
            {
                float sum=w.weight0+w.weight1+w.weight2+w.weight3;
                Need(Finite(sum) && Mathf.Abs(sum-1f)<2e-3f, "Nicht normalisierte 4-Bone-Gewichte: "+s.map.name);
                CheckBone(s,w.boneIndex0,w.weight0); CheckBone(s,w.boneIndex1,w.weight1);
                CheckBone(s,w.boneIndex2,w.weight2); CheckBone(s,w.boneIndex3,w.weight3);
            }
            // BoneWeight is a value type, so identical packs share one dictionary key and one
            // group index.
            var groups=new List<BoneWeight>(); var groupIndex=new Dictionary<BoneWeight,int>(); s.vertexGroup=new int[count];
            for(int i=0;i<count;++i){ BoneWeight w=s.boneWeights[i]; int group; if(!groupIndex.TryGetValue(w,out group)){group=groups.Count;groups.Add(w);groupIndex.Add(w,group);} s.vertexGroup[i]=group; }
            s.weightGroups=groups.ToArray(); s.groupCoefficients=new float[groups.Count*12];
            s.boneCoefficients=new float[s.bones.Length*12]; s.lastFastMorphWeights=new float[mesh.blendShapeCount];
            s.morphPositions=new Vector3[count];
            // Normal and tangent buffers exist only when the mesh has them for every vertex; later
            // code checks these arrays for null.
            if (s.baseNormals.Length==count) { s.morphNormals=new Vector3[count]; s.skinnedNormals=new Vector3[count]; }
            if (s.baseTangents.Length==count) { s.morphTangents=new Vector4[count]; s.skinnedTangents=new Vector4[count]; }
            s.morphs=new Morph[mesh.blendShapeCount];
            for (int i=0;i<s.morphs.Length;++i)
            {
                // Only single-frame blend shapes are supported.
                Need(mesh.GetBlendShapeFrameCount(i)==1, "Mehrstufiger BlendShape nicht unterstuetzt: "+s.map.name);
                // The frame weight must be nonzero because ReadSkinPose divides by it.
                float frame=mesh.GetBlendShapeFrameWeight(i,0); Need(Finite(frame) && Mathf.Abs(frame)>1e-6f, "BlendShape-Framegewicht ungueltig: "+s.map.name);
                Morph morph=new Morph { frameWeight=frame, positions=new Vector3[count], normals=new Vector3[count], tangents=new Vector3[count] };
                mesh.GetBlendShapeFrameVertices(i,0,morph.positions,morph.normals,morph.tangents); s.morphs[i]=morph;
            }
        }
        /// <summary>
        /// A zero weight may carry any bone index; only weighted entries must point at an existing
        /// bone.
        /// </summary>
        private static void CheckBone(Surface s, int index, float weight)
        { Need(Finite(weight) && weight>=0f, "Knochengewicht ungueltig: "+s.map.name); if(weight>0f) Need(index>=0 && index<s.bones.Length && s.bones[index]!=null, "Knochen fehlt: "+s.map.name); }
        /// <summary>
        /// Reference linear blend skinning of a point; zero weights are skipped.
        /// </summary>
        private static Vector3 SkinPoint(Matrix4x4[] m, BoneWeight w, Vector3 v)
        { Vector3 p=Vector3.zero; if(w.weight0>0f)p+=m[w.boneIndex0].MultiplyPoint3x4(v)*w.weight0; if(w.weight1>0f)p+=m[w.boneIndex1].MultiplyPoint3x4(v)*w.weight1; if(w.weight2>0f)p+=m[w.boneIndex2].MultiplyPoint3x4(v)*w.weight2; if(w.weight3>0f)p+=m[w.boneIndex3].MultiplyPoint3x4(v)*w.weight3; return p; }
        /// <summary>
        /// Same blend for directions without translation, normalized afterwards.
        /// </summary>
        private static Vector3 SkinDirection(Matrix4x4[] m, BoneWeight w, Vector3 v)
        { Vector3 p=Vector3.zero; if(w.weight0>0f)p+=m[w.boneIndex0].MultiplyVector(v)*w.weight0; if(w.weight1>0f)p+=m[w.boneIndex1].MultiplyVector(v)*w.weight1; if(w.weight2>0f)p+=m[w.boneIndex2].MultiplyVector(v)*w.weight2; if(w.weight3>0f)p+=m[w.boneIndex3].MultiplyVector(v)*w.weight3; return p.normalized; }
        /// <summary>
        /// Reads bone matrices and blend shape weights from the live renderer into the surface
        /// arrays.
        /// </summary>
        private static void ReadSkinPose(Surface s)
        {
            Matrix4x4 worldToMesh=s.skin.transform.worldToLocalMatrix;
            for(int b=0;b<s.bones.Length;++b)
                if(s.bones[b]!=null) s.skinMatrices[b]=worldToMesh*s.bones[b].localToWorldMatrix*s.bindPoses[b];
            for(int i=0;i<s.morphs.Length;++i)
            {
                // Converts the renderer weight into a frame fraction. Example: weight 50 with
                // frame weight 100 gives 0.5.
                float value=s.skin.GetBlendShapeWeight(i)/s.morphs[i].frameWeight;
                if(!Finite(value)) throw new InvalidOperationException("BlendShape-Gewicht ungueltig: "+s.map.name);
                s.morphWeights[i]=value;
            }
        }
        /// <summary>
        /// Reference path: rebuilds the morphed base from scratch every call, then skins each
        /// vertex with SkinPoint and SkinDirection.
        /// </summary>
        private static void SkinLocal(Surface s, bool directions, bool poseRead=false)
        { // Vorgang beim Lesen ausgerichtet: BlendShape-Posen einzeln aufsummieren,
          // danach dieselben posierten Punkte/Normalen mit 4 Bone-Gewichten skinnen.
            if(!poseRead) ReadSkinPose(s);
            // This path overwrites the shared morph arrays, so the fast path's morph cache is
            // marked invalid here.
            s.fastMorphValid=false;
            int count=s.basePositions.Length;
            // Morphs are always summed onto a fresh copy of the base mesh.
            Array.Copy(s.basePositions,s.morphPositions,count);
            bool normals=directions && s.morphNormals!=null;
            bool tangents=directions && s.morphTangents!=null;
            if(normals) Array.Copy(s.baseNormals,s.morphNormals,count);
            if(tangents) Array.Copy(s.baseTangents,s.morphTangents,count);
            for(int mi=0;mi<s.morphs.Length;++mi)
            {
                Morph morph=s.morphs[mi]; float f=s.morphWeights[mi];
                // Weights below 1e-7 are skipped.
                if(Mathf.Abs(f)<1e-7f) continue;
                for(int vi=0;vi<count;++vi)
                {
                    s.morphPositions[vi]+=morph.positions[vi]*f;
                    if(normals) s.morphNormals[vi]+=morph.normals[vi]*f;
                    if(tangents)
                    {
                        Vector3 t=morph.tangents[vi]*f;
                        // Tangent deltas change only xyz; w stays the base sign.
                        s.morphTangents[vi]+=new Vector4(t.x,t.y,t.z,0f);
                    }
                }
            }
            // With directions false, only positions are skinned, as CalibrateBasis and
            // CaptureDrapeSamples require.
            for(int vi=0;vi<count;++vi)
            {
                BoneWeight w=s.boneWeights[vi];
                s.positions[vi]=SkinPoint(s.skinMatrices,w,s.morphPositions[vi]);
                if(normals)s.skinnedNormals[vi]=SkinDirection(s.skinMatrices,w,s.morphNormals[vi]);
                if(tangents)
                {
                    Vector4 t=s.morphTangents[vi]; Vector3 dir=SkinDirection(s.skinMatrices,w,new Vector3(t.x,t.y,t.z));
                    // Skinned tangent keeps the morphed w.
                    s.skinnedTangents[vi]=new Vector4(dir.x,dir.y,dir.z,t.w);
                }
            }
        }
        /// <summary>
        /// Adds w times a 12-float matrix block; zero and negative weights add nothing.
        /// </summary>
        private static void AddWeightedBone(float[] dst,int di,float[] src,int si,float w)
        { if(w<=0f) return; for(int k=0;k<12;++k) dst[di+k]+=src[si+k]*w; }
        /// <summary>
        /// Lengths at or below 1e-5 return zero instead of dividing.
        /// </summary>
        private static Vector3 NormalizeFast(float x,float y,float z)
        { float d=(float)Math.Sqrt(x*x+y*y+z*z); if(d<=1e-5f) return Vector3.zero; return new Vector3(x/d,y/d,z/d); }
        private static void SkinLocalFast(Surface s)
        {   // Same lossless operands/order for affine bone weights and normalized sums;
            // differences can only be the normal floating-summation noise, never a
            // different source value. RefreshSkinPose has already read the latest pose.
            int count=s.basePositions.Length;
            // Normals and tangents are always computed here when the mesh has them.
            bool normals=s.morphNormals!=null;
            bool tangents=s.morphTangents!=null;
            // The morph sum is reused only when it is still valid and every weight is unchanged.
            bool rebuildMorph=!s.fastMorphValid;
            if(!rebuildMorph)
                for(int mi=0;mi<s.morphWeights.Length;++mi)
                    if(s.morphWeights[mi]!=s.lastFastMorphWeights[mi]) { rebuildMorph=true; break; }
            if(rebuildMorph)
            {   // Standing idle uses the same vanilla blendshape weights frame after
              // frame. Restore the base once, then reapply changed morphs only.
              Array.Copy(s.basePositions,s.morphPositions,count);
              if(normals) Array.Copy(s.baseNormals,s.morphNormals,count);
              if(tangents) Array.Copy(s.baseTangents,s.morphTangents,count);
              for(int mi=0;mi<s.morphs.Length;++mi)
              {
                Morph morph=s.morphs[mi]; float f=s.morphWeights[mi];
                if(Mathf.Abs(f)<1e-7f) continue;
                for(int vi=0;vi<count;++vi)
                {
                    Vector3 p=morph.positions[vi]; Vector3 bp=s.morphPositions[vi];
                    s.morphPositions[vi]=new Vector3(bp.x+p.x*f,bp.y+p.y*f,bp.z+p.z*f);
                    if(normals)
                    {
                        Vector3 n=morph.normals[vi]; Vector3 bn=s.morphNormals[vi];
                        s.morphNormals[vi]=new Vector3(bn.x+n.x*f,bn.y+n.y*f,bn.z+n.z*f);
                    }
                    if(tangents)
                    {
                        Vector3 t=morph.tangents[vi]; Vector4 bt=s.morphTangents[vi];
                        s.morphTangents[vi]=new Vector4(bt.x+t.x*f,bt.y+t.y*f,bt.z+t.z*f,bt.w);
                    }
                }
              }
              // Remembers the weights this morph sum was built for.
              Array.Copy(s.morphWeights,s.lastFastMorphWeights,s.morphWeights.Length);
              s.fastMorphValid=true;
            }
            float[] tr=s.boneCoefficients; float[] cc=s.groupCoefficients;
            // Packs every bone matrix into twelve floats in the layout AddWeightedBone expects.
            for(int b=0;b<s.skinMatrices.Length;++b)
            {
                Matrix4x4 m=s.skinMatrices[b]; int o=b*12;
                tr[o]=m.m00;tr[o+1]=m.m01;tr[o+2]=m.m02;tr[o+3]=m.m03;
                tr[o+4]=m.m10;tr[o+5]=m.m11;tr[o+6]=m.m12;tr[o+7]=m.m13;
                tr[o+8]=m.m20;tr[o+9]=m.m21;tr[o+10]=m.m22;tr[o+11]=m.m23;
            }
            // This result is identical for vertices sharing the same 4-bone pack.
            // It also means a vertex displacement never needs one independent affine
            // transform per vertex; the same formula and order are still verified below.
            Array.Clear(cc,0,cc.Length);
            // Affine matrices combine linearly, so the weighted sum of matrices transforms a point
            // exactly as the weighted sum of transformed points does.
            for(int gi=0;gi<s.weightGroups.Length;++gi)
            { BoneWeight w=s.weightGroups[gi]; int o=gi*12;
              AddWeightedBone(cc,o,tr,w.boneIndex0*12,w.weight0); AddWeightedBone(cc,o,tr,w.boneIndex1*12,w.weight1);
              AddWeightedBone(cc,o,tr,w.boneIndex2*12,w.weight2); AddWeightedBone(cc,o,tr,w.boneIndex3*12,w.weight3); }
            for(int vi=0;vi<count;++vi)
            {
                // Each vertex reads its group's blended matrix.
                int o=s.vertexGroup[vi]*12;
                float m00=cc[o],m01=cc[o+1],m02=cc[o+2],m03=cc[o+3];
                float m10=cc[o+4],m11=cc[o+5],m12=cc[o+6],m13=cc[o+7];
                float m20=cc[o+8],m21=cc[o+9],m22=cc[o+10],m23=cc[o+11];
                Vector3 p=s.morphPositions[vi]; float x=p.x,y=p.y,z=p.z;
                s.positions[vi]=new Vector3(m00*x+m01*y+m02*z+m03,
                                            m10*x+m11*y+m12*z+m13,
                                            m20*x+m21*y+m22*z+m23);
                if(normals)
                {
                    p=s.morphNormals[vi]; x=p.x; y=p.y; z=p.z;
                    s.skinnedNormals[vi]=NormalizeFast(m00*x+m01*y+m02*z,
                                                       m10*x+m11*y+m12*z,
                                                       m20*x+m21*y+m22*z);
                }
                // SkinDirection normalizes x/y/z only; preserve the homogeneous W.
                if(tangents)
                { Vector4 t=s.morphTangents[vi]; x=t.x; y=t.y; z=t.z;
                  p=NormalizeFast(m00*x+m01*y+m02*z,
                                  m10*x+m11*y+m12*z,
                                  m20*x+m21*y+m22*z);
                  s.skinnedTangents[vi]=new Vector4(p.x,p.y,p.z,t.w); }
            }
        }
        /// <summary>
        /// Runs both paths on the pose already read; on return the surface holds the fast result,
        /// which stays in place when the check passes.
        /// </summary>
        private static bool ValidateFastSkin(Surface s,Vector3 scale)
        {
            SkinLocal(s,true,true);
            Vector3[] slowPos=(Vector3[])s.positions.Clone();
            Vector3[] slowNormals=s.skinnedNormals==null?null:(Vector3[])s.skinnedNormals.Clone();
            Vector4[] slowTangents=s.skinnedTangents==null?null:(Vector4[])s.skinnedTangents.Clone();
            SkinLocalFast(s);
            float maxPosition=0f,maxDirection=0f;
            for(int i=0;i<slowPos.Length;++i)
            {
                // Position differences are scaled per axis by the renderer's lossy scale, giving
                // world metres.
                Vector3 dp=Vector3.Scale(s.positions[i]-slowPos[i],scale);
                float m=dp.magnitude; if(!Finite(m)) return false; maxPosition=Mathf.Max(maxPosition,m);
                if(slowNormals!=null)
                {
                    m=(slowNormals[i]-s.skinnedNormals[i]).magnitude;
                    if(!Finite(m)) return false; maxDirection=Mathf.Max(maxDirection,m);
                }
                if(slowTangents!=null) // W must match too; tangent sign controls bitangent.
                {
                    m=(slowTangents[i]-s.skinnedTangents[i]).magnitude;
                    if(!Finite(m)) return false; maxDirection=Mathf.Max(maxDirection,m);
                }
            }
            // Position is in world metres; direction is a dimensionless normal/tangent
            // component budget. Both are far below a visible cloth error.
            bool ok = maxPosition <= 5e-4f && maxDirection <= 2e-3f;
            log.LogInfo("SWC FastSkin | " + s.map.name + " | Vertices=" + slowPos.Length +
                " Gruppen=" + s.weightGroups.Length + " | Abweichung=" + maxPosition.ToString("G4") +
                " m | Richtung=" + maxDirection.ToString("G4") + " | " + (ok?"OK":"Referenz"));
            return ok;
        }
        /// <summary>
        /// True only when a cached pose exists, every morph weight matches exactly, and every bone
        /// matrix matches within tolerance.
        /// </summary>
        private static bool SameSkinPose(Surface s,Vector3 scale)
        {
            if(!s.poseCached) return false;
            for(int i=0;i<s.morphWeights.Length;++i)
                if(s.morphWeights[i]!=s.cachedMorphWeights[i]) return false;
            // The renderer may be rescaled with identical bone poses; scale the
            // translation tolerance by the renderer's world scale.
            float scaleMax=Mathf.Max(Mathf.Abs(scale.x),Mathf.Max(Mathf.Abs(scale.y),Mathf.Abs(scale.z)));
            // Translation tolerance is 0.1 mm in world terms. Example: scale 0.5 allows 2e-4 in
            // renderer units.
            float translationTolerance=1e-4f/Mathf.Max(scaleMax,1e-6f);
            for(int b=0;b<s.skinMatrices.Length;++b)
            {
                // Null bones are skipped because ReadSkinPose never updates them.
                if(s.bones[b]==null) continue;
                Matrix4x4 a=s.skinMatrices[b], c=s.cachedSkinMatrices[b];
                for(int col=0;col<4;++col) for(int row=0;row<3;++row)
                {
                    float x=a[row,col], y=c[row,col];
                    // Matrix entries scale with local magnitude. Keep translation strict
                    // and use a bounded 2e-6 relative epsilon for the linear part.
                    float tolerance=col==3 ? translationTolerance
                                           : 2e-6f*Mathf.Max(1f,Mathf.Max(Mathf.Abs(x),Mathf.Abs(y)));
                    // Written as a negated comparison so a NaN difference counts as a mismatch.
                    if(!(Mathf.Abs(x-y)<=tolerance)) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns false on a cache hit, when posePositions still hold the valid pose; otherwise
        /// recomputes and refreshes all caches.
        /// </summary>
        private static bool RefreshSkinPose(Surface s,Vector3 scale,bool allowCache)
        {
            ReadSkinPose(s);
            // A surface that failed validation stays on the reference path.
            bool fast=fastSkin.Value && !s.fastRejected;
            // Switching between fast and reference mode always recomputes.
            if(allowCache && s.lastPoseFast==fast && SameSkinPose(s,scale)) return false;
            if(fast)
            {
                // Validation runs once per surface; its fast result is kept when it passes.
                if(!s.fastValidated)
                { s.fastValidated=true;
                  if(!ValidateFastSkin(s,scale))
                  { s.fastRejected=true; fast=false; SkinLocal(s,true,true);
                    log.LogWarning("SWC FastSkin: Referenz-Fallback fuer "+s.map.name); }
                }
                else SkinLocalFast(s);
            }
            else SkinLocal(s,true,true);
            // Records the mode, positions, bone matrices and weights of this pose for the next
            // cache check.
            s.lastPoseFast=fast;
            Array.Copy(s.positions,s.posePositions,s.positions.Length);
            Array.Copy(s.skinMatrices,s.cachedSkinMatrices,s.skinMatrices.Length);
            Array.Copy(s.morphWeights,s.cachedMorphWeights,s.morphWeights.Length);
            s.poseCached=true;
            // A new pose makes Deform upload normals and tangents again.
            s.normalsUploaded=s.tangentsUploaded=false;
            return true;
        }
        /// <summary>
        /// Finds the five drape fold blend shapes by name suffix and stores each index with its
        /// fold fraction.
        /// </summary>
        private static void FindFoldKeys(Surface s)
        {
            Mesh mesh=s.skin.sharedMesh; List<int> keys=new List<int>(); List<float> values=new List<float>();
            HashSet<int> found=new HashSet<int>();
            for(int i=0;i<mesh.blendShapeCount;++i)
            {
                string name=mesh.GetBlendShapeName(i); int at=name.LastIndexOf("SWC_Drape_F",StringComparison.Ordinal);
                // at + 11 skips the 11-character marker; only the numbers 20, 40, 60, 80 and 100
                // are kept.
                int percent; if(at<0 || !int.TryParse(name.Substring(at+11),out percent) || percent<20 || percent>100 || percent%20!=0) continue;
                Need(found.Add(percent), "Doppelter Fold-Key: "+s.map.name); keys.Add(i); values.Add(percent/100f);
            }
            // Exactly one key per level; duplicates throw at 709.
            Need(found.Count==5, "F20/F40/F60/F80/F100 fehlen: "+s.map.name);
            s.foldKeys=keys.ToArray(); s.foldValues=values.ToArray();
        }
        private float ReadFold()
        {
            // Average fold of the eight outer feathers; when they disagree, the least
            // folded one wins.
            float sum=0f, lowest=1f, highest=0f; int count=0;
            // Only the eight outer feathers have fold keys.
            foreach(Surface s in surfaces) if(s.foldKeys!=null)
            {
                float f=0f;
                for(int i=0;i<s.foldKeys.Length;++i)
                    f+=s.foldValues[i]*Mathf.Clamp01(s.skin.GetBlendShapeWeight(s.foldKeys[i])*.01f);
                f=Mathf.Clamp01(f); sum+=f; lowest=Mathf.Min(lowest,f); highest=Mathf.Max(highest,f); ++count;
            }
            // Example: folds 1.0 and 0.9 differ by more than 0.08, so the result is 0.9; closer
            // values give the mean.
            Need(count==8, "Fold-Auswertung: 8 Aussenfluegel erwartet."); return highest-lowest>.08f ? lowest : sum/count;
        }
        /// <summary>
        /// Mean length of the three transformed unit axes, the matrix's average scale.
        /// </summary>
        private static float AxisScale(Matrix4x4 m)
        {
            return (m.MultiplyVector(Vector3.right).magnitude + m.MultiplyVector(Vector3.up).magnitude + m.MultiplyVector(Vector3.forward).magnitude) / 3f;
        }
        /// <summary>
        /// Depends on the current transform, so the calibrated basis moves and scales with the
        /// player.
        /// </summary>
        private Matrix4x4 RigToWorld()
        {
            return transform.localToWorldMatrix * rigToModel;
        }
        /// <summary>
        /// Fits each center fill's skinned pose to its source layout and takes the first fit as the
        /// rig basis after checking that both agree.
        /// </summary>
        private void CalibrateBasis()
        {
            Matrix4x4 spineTransform = Matrix4x4.identity; float spineScale=0f; int found=0;
            foreach (Surface s in surfaces) if (s.foldKeys == null)
            {
                // The reference renderers must be active at calibration time.
                Need(s.skin.enabled && s.skin.gameObject.activeInHierarchy, "Mittelfluegel in Ruhe nicht sichtbar: " + s.map.name);
                // Positions only; the baked mesh receives them so Fit can read them back.
                SkinLocal(s, false, false); s.baked.vertices=s.positions;
                Need(s.baked.vertexCount==s.ids.Length, "Skinning Vertexzahl falsch: "+s.map.name);
                // t maps source rig coordinates to world space for this center fill.
                float fit; Matrix4x4 t=s.skin.transform.localToWorldMatrix*Fit(s.map, s.baked, s.ids, out fit);
                float scale = AxisScale(t);
                // Rejects a basis whose average scale lies outside 0.05..6.
                Need(Finite(scale) && scale>=0.05f && scale<=6f, "Rig-Weltbasis ausserhalb Spielmassstab: "+scale.ToString("G6")+"; Originalmodell bleibt aktiv.");
                if(found==0)
                {   spineTransform=t; spineScale=scale; }
                else
                {   float delta=(spineTransform.MultiplyPoint3x4(Vector3.zero)-t.MultiplyPoint3x4(Vector3.zero)).magnitude/spineScale;
                    // Origin and each axis of the second basis must lie within 1.5% of the first,
                    // relative to the first basis's scale.
                    foreach(Vector3 axis in new[]{Vector3.right,Vector3.up,Vector3.forward}) delta=Mathf.Max(delta,(spineTransform.MultiplyVector(axis)-t.MultiplyVector(axis)).magnitude/spineScale);
                    Need(delta<1.5e-2f, "Mittelfluegel-Basen abweichend: "+delta.ToString("F5")); }
                ++found;
                log.LogInfo("SWC Pin25 Basis | "+s.map.name+" | Welt/Quellmeter "+scale.ToString("G6")+" | Fit "+fit.ToString("F6")+" m");
            }
            // Exactly two center fills must have been used.
            Need(found==2, "Zwei Mittelfluegel als Referenz erwartet.");
            // Stored relative to this transform so RigToWorld stays correct as the player moves.
            rigToModel = transform.worldToLocalMatrix * spineTransform; haveBasis = true; CaptureDrapeSamples(spineTransform);
            log.LogInfo("SWC Pin25 v0.13.1c: Laufzeit aktiv; zwei starre Referenzen OK.");
        }
        private float MappedDepth(Map map,int id)
        {
            int o = id*4; float depth=0f;
            for (int k=0;k<4;++k) depth += map.indices[o+k] / data.cols * map.weights[o+k];
            return Mathf.Clamp01(depth / (data.rows-1));
        }
        private void CaptureDrapeSamples(Matrix4x4 basis)
        {
            // Quiet mean upper/lower mapped vertices in middle rig space.
            Vector3 topSum=Vector3.zero, hemSum=Vector3.zero; int topCount=0,hemCount=0;
            // Samples every feather, mapping renderer space into the rig space of the basis.
            Matrix4x4 inverseBasis=basis.inverse;
            foreach(Surface s in surfaces)
            {
                // Re-skins positions only so the samples show the calibration pose.
                SkinLocal(s,false,false);
                Matrix4x4 modelToRig=inverseBasis*s.skin.transform.localToWorldMatrix;
                bool[] seen=new bool[s.map.original.Length];
                for(int i=0;i<s.ids.Length;++i)
                {
                    int id=s.ids[i]; if(seen[id]) continue; seen[id]=true;
                    // Each map id counts once; entries with depth between 0.14 and 0.87 are
                    // skipped.
                    float depth=MappedDepth(s.map,id); if(depth>.14f && depth<.87f) continue;
                    Vector3 rig=modelToRig.MultiplyPoint3x4(s.positions[i]);
                    if(depth<=.14f){ topSum+=rig; ++topCount; } else { hemSum+=rig; ++hemCount; }
                }
            }
            // Both sample groups must exist, and their means must be more than 0.2 rig units
            // apart.
            haveDrapeSamples=topCount>0 && hemCount>0;
            if(haveDrapeSamples)
            {
                drapeTopRig=topSum/topCount; drapeHemRig=hemSum/hemCount;
                haveDrapeSamples=Finite((drapeHemRig-drapeTopRig).magnitude)
                                && (drapeHemRig-drapeTopRig).magnitude>.2f;
            }
            if(!haveDrapeSamples) { log.LogWarning("SWC Pin25 Ruhefall: keine geeignete Referenz; bisherige Windphysik bleibt aktiv."); return; }
            log.LogInfo("SWC Pin25 Ruhefall | Nacken-/Saumproben "+topCount+"/"+hemCount+" | Rig Nacken "+drapeTopRig+" | Rig Saum "+drapeHemRig);
        }
        /// <summary>
        /// Zeroes the release springs, the row bends and the ripple phase.
        /// </summary>
        private void ResetFlowBend()
        {
            Array.Clear(release,0,release.Length); Array.Clear(releaseVelocity,0,releaseVelocity.Length);
            Array.Clear(rowBendWorld,0,rowBendWorld.Length); ripplePhase=0f;
        }
        /// <summary>
        /// Computes the rear and side rest shift with a damped spring, lets flow release it row by
        /// row, adds hem ripple, and writes one world bend per row.
        /// </summary>
        private void UpdateDrape(float ws,float front,float side,float freedom)
        {
            drapeWorld=Vector3.zero; Array.Clear(rowBendWorld,0,rowBendWorld.Length);
            // Disabled drape clears all spring, motion and release state, so enabling it later
            // starts from rest.
            if(!haveDrapeSamples || !restDrape.Value) { drapeOffset=drapeVelocity=Vector2.zero; haveMotionSample=false; filteredAcceleration=Vector3.zero; neutralBackAngle=correctedBackShift=0f; ResetFlowBend(); return; }
            Matrix4x4 toWorld=RigToWorld();
            // hangback is the horizontal part of rig down in world space, the direction in which
            // the cape hangs back.
            Vector3 worldDown=toWorld.MultiplyVector(-Vector3.up);
            Vector3 hangback=Vector3.ProjectOnPlane(worldDown,Vector3.up).normalized;
            // When rig down is vertical there is no horizontal direction, and the row bends stay
            // zero for this frame.
            if(hangback.sqrMagnitude<.5f) return;
            Vector3 hangside=Vector3.Cross(Vector3.up,hangback).normalized;
            Vector3 topWorld=toWorld.MultiplyPoint3x4(drapeTopRig);
            Vector3 hemWorld=toWorld.MultiplyPoint3x4(drapeHemRig);
            Vector3 travel=hemWorld-topWorld;
            // Rear distances of the neck and hem means, measured from the owner's position along
            // hangback.
            float topRear=Vector3.Dot(topWorld-owner.transform.position,hangback);
            float hemRear=Vector3.Dot(hemWorld-owner.transform.position,hangback);
            // Example: travel of 0.3 back and 0.9 down gives atan2(0.3, 0.9) ≈ 18.4 degrees.
            neutralBackAngle=Mathf.Atan2(Vector3.Dot(travel,hangback),Mathf.Max(.05f,-travel.y))*Mathf.Rad2Deg;
            float target=Mathf.Clamp(restClearance.Value,0.15f,.65f)*ws;
            // The target never lies less than 0.045·ws behind the neck's rear distance.
            float usableTarget=Mathf.Max(target,topRear-.045f*ws);
            float neutralMax=.65f*ws, windowMax=.3f*ws;
            // Example gate 0.5 halves both targets.
            float gate=Mathf.Clamp01(drapeStrength.Value);
            // Worked example at ws 1: target 0.28, topRear 0.10, hemRear 0.20 give usableTarget
            // 0.28 and backTarget 0.08. Results are clamped to between -0.65*ws and 0.30*ws.
            float backTarget=Mathf.Clamp(usableTarget-hemRear,-neutralMax,windowMax)*gate;
            // Side target counters the hem's sideways drift, clamped to ±0.25·ws.
            float sideTarget=Mathf.Clamp(-Vector3.Dot(travel,hangside),-.25f*ws,.25f*ws)*gate;
            // Frame time is capped at 0.1 s for the filters below.
            float dt=Mathf.Clamp(Time.deltaTime,0f,.1f);
            Vector3 velocity=body!=null ? Vector3.ProjectOnPlane(body.linearVelocity,Vector3.up) : Vector3.zero;
            if(dt>0f)
            { if(haveMotionSample && Time.deltaTime<=.1f)
                { Vector3 acceleration=Vector3.ClampMagnitude((velocity-previousVelocity)/dt,12f);
                  filteredAcceleration=Vector3.Lerp(filteredAcceleration,acceleration,1f-Mathf.Exp(-9f*dt)); }
              else filteredAcceleration=Vector3.zero;
              previousVelocity=velocity; haveMotionSample=true; }
            float inertia=Mathf.Clamp01(drapeInertia.Value)*gate;
            // Example: 5 m/s² along hangback shifts the back target by −0.07·ws·inertia.
            backTarget+=Mathf.Clamp(-Vector3.Dot(filteredAcceleration,hangback)*.014f,-.1f,.1f)*ws*inertia;
            sideTarget+=Mathf.Clamp(-Vector3.Dot(filteredAcceleration,hangside)*.014f,-.12f,.12f)*ws*inertia;
            Vector2 drapeTarget=new Vector2(Mathf.Clamp(backTarget,-neutralMax,windowMax),Mathf.Clamp(sideTarget,-.3f*ws,.3f*ws));
            // One vector-valued critically damped spring keeps the radial speed limit valid
            // during cross-axis motion; independent X/Y springs can momentarily exceed it.
            Vector2 shortage=drapeOffset-drapeTarget;
            // Closed-form step of a critically damped spring with rate 8, stable at any dt.
            Vector2 shortageSpeed=(drapeVelocity+8f*shortage)*dt;
            float decay=Mathf.Exp(-8f*dt);
            drapeOffset=drapeTarget+(shortage+shortageSpeed)*decay;
            drapeVelocity=(drapeVelocity-8f*shortageSpeed)*decay;
            // A zero gate holds the spring at rest.
            if(gate<=0f) drapeOffset=drapeVelocity=Vector2.zero;
            // Preserve only the raised portion of the already-smooth neutral Ruhefall.
            float positiveRest=Mathf.Max(drapeOffset.x,Mathf.Min(0f,target-hemRear));
            // Example: target 0.28, hemRear 0.20 gives min(0, 0.08) = 0, so only a positive offset
            // survives; hemRear 0.40 allows down to −0.12.
            correctedBackShift=positiveRest;
            drapeWorld=hangback*positiveRest+hangside*drapeOffset.y;
            // A shift of one ws or more, or a non-finite one, throws.
            Need(Finite(drapeWorld.sqrMagnitude) && drapeWorld.magnitude<1.0f*ws, "Ruhefall-Korrektur ungueltig.");
            // Front and side flow release the rest correction; the release is sampled at
            // neck, middle and hem and interpolated over the rows.
            float flowFront=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((front-.04f)/.7f));
            // Side flow starts at |side| 0.05 and saturates at 0.85; front flow runs from 0.04 to
            // 0.74.
            float flowSide=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((Mathf.Abs(side)-.05f)/.8f));
            // Example: front 0.74, freedom 1.2 and strength 1 give flow min(1, 1.2) = 1.
            float flow=Mathf.Clamp01(Mathf.Max(flowFront,.65f*flowSide)*freedom)*Mathf.Clamp01(flowReleaseStrength.Value);
            for(int i=0;i<release.Length;++i)
            {
                // Neck, middle and hem use rates 10, 7 and 4.5, so the hem follows flow most
                // slowly.
                float stiffness=i==0?10f:(i==1?7f:4.5f), offset=release[i]-flow;
                float accel=(releaseVelocity[i]+stiffness*offset)*dt, env=Mathf.Exp(-stiffness*dt);
                // Same closed-form spring as the drape, clamped to 0..1.
                release[i]=Mathf.Clamp01(flow+(offset+accel)*env);
                releaseVelocity[i]=(releaseVelocity[i]-stiffness*accel)*env;
                // Velocity is zeroed against a clamp so the value cannot push past it.
                if((release[i]<=0f && releaseVelocity[i]<0f)||(release[i]>=1f && releaseVelocity[i]>0f)) releaseVelocity[i]=0f;
            }
            // Phase advances 8.2 radians per second.
            ripplePhase=Mathf.Repeat(ripplePhase+dt*8.2f,Mathf.PI*2f);
            float flutter=Mathf.Clamp(hemFlutter.Value,0f,.08f)*ws*gate;
            for(int y=0;y<rowBendWorld.Length;++y)
            {
                // h runs from 0 at the neck row to 1 at the hem row.
                float h=y/(float)(rowBendWorld.Length-1);
                // Release is blended from neck to middle over the upper half and from middle to
                // hem over the lower half.
                float r=h<.5f ? Mathf.Lerp(release[0],release[1],h*2f)
                              : Mathf.Lerp(release[1],release[2],h*2f-1f);
                // Release removes only a negative rear shift; a positive one stays at every row.
                float back=positiveRest<0f ? positiveRest*(1f-r) : positiveRest;
                float sideShift=drapeOffset.y*(1f-r);
                // Travelling waves scale with release and h, so the neck row never flutters.
                float flutterBack=flutter*r*h*Mathf.Sin(ripplePhase-4.2f*h);
                float flutterSide=.35f*flutter*r*h*Mathf.Sin(ripplePhase-5.7f*h+1.1f);
                rowBendWorld[y]=hangback*(back+flutterBack)+hangside*sideShift+Vector3.up*flutterSide;
            }
        }
        /// <summary>
        /// Returns front in 0..1 and side in −1..1 from the air vector projected onto the rig's
        /// horizontal down and right axes.
        /// </summary>
        private void WindInputs(out float front, out float side)
        {
            // Test mode is authoritative for non-moving screenshot checks.
            if (!autoWind.Value) { front=Mathf.Clamp01(testFront.Value); side=Mathf.Clamp(testSide.Value,-1f,1f); return; }
            // Air sums environment wind and the reverse of horizontal body movement.
            Vector3 air=Vector3.zero;
            if (EnvMan.instance!=null)
            {
                Vector3 dir=Vector3.ProjectOnPlane(EnvMan.instance.GetWindDir(),Vector3.up).normalized;
                // Wind direction is flattened and scaled by clamped intensity times the clamped
                // gain.
                air+=dir*(Mathf.Clamp01(EnvMan.instance.GetWindIntensity())*Mathf.Clamp01(environmentGain.Value));
            }
            // Example: moving at the full-speed setting with no wind gives air of length 1
            // opposite to the movement.
            if (body!=null) air-=Vector3.ProjectOnPlane(body.linearVelocity,Vector3.up)/Mathf.Clamp(movementFullSpeed.Value,1f,30f);
            // Rig Down/Right -> model -> world.
            Matrix4x4 toWorld=RigToWorld();
            // Both axes are flattened to horizontal before projection.
            Vector3 frontAxis=Vector3.ProjectOnPlane(toWorld.MultiplyVector(-Vector3.up),Vector3.up).normalized;
            Vector3 rightAxis=Vector3.ProjectOnPlane(toWorld.MultiplyVector(Vector3.right),Vector3.up).normalized;
            // Front keeps only air along frontAxis; side is signed along rightAxis.
            front=Mathf.Clamp01(Vector3.Dot(air,frontAxis));
            side=Mathf.Clamp(Vector3.Dot(air,rightAxis),-1f,1f);
        }
        /// <summary>
        /// Per frame: check requests, read fold, calibrate once, step the solver, update the drape,
        /// then hide or rebuild the display meshes.
        /// </summary>
        private void LateUpdate()
        {
            if (!ready) return;
            bool measuring = Measuring; long frameStarted = measuring ? Stamp() : 0; bool rebuilt=false; double meshMs=0;
            try
            {
                // Missing owner or animator, or a cleared request, disables the component and so
                // triggers cleanup.
                if (owner==null || animator==null || !Requested) { enabled=false; return; }
                // Fold is read every frame because it both gates calibration and blends the
                // display in.
                float fold=ReadFold();
                // Calibrate only once the wings are fully closed and the animator is not
                // in a transition.
                if (!haveBasis) { if(fold<.995f || animator.IsInTransition(0)){ if(Time.time>waitUntil){log.LogWarning("SWC Pin25: noch keine stabile geschlossene Pose; warte weiter. Fold="+fold.ToString("F3"));waitUntil=Time.time+10f;} return; } CalibrateBasis(); }
                // ws is world metres per rig unit and scales every drape length.
                float ws=AxisScale(RigToWorld());
                Need(Finite(ws) && ws>=.05f && ws<=6f, "Rig-Weltbasis ausserhalb Spielmassstab: "+ws.ToString("G6"));
                // Wind inputs are read once and held constant over this frame's solver steps.
                float front, side; WindInputs(out front, out side);
                // Vanillas SkinnedMeshRenderer updates during Update(); Pin25 must therefore
                // run last in LateUpdate and read this frame's Animator output. Cap catch-up.
                accumulator=Mathf.Min(accumulator+Time.deltaTime,1f/15f);
                // Example: deltaTime 0.02 gives two steps and leaves about 0.0033 s; the 1/15 cap
                // allows at most eight steps.
                while(accumulator>=StepTime)
                {
                    // Gust is a sine of game time scaled by the clamped turbulence; evaluation is
                    // deferred until a rebuild.
                    solver.Step(StepTime,front,side,Mathf.Clamp01(turbulence.Value)*Mathf.Sin(Time.time*7f),false);
                    accumulator-=StepTime;
                }
                // Freedom is clamped before both the drape and the displacement use it.
                float freedom=Mathf.Clamp(clothFreedom.Value,.8f,3f); if(!Finite(freedom)) freedom=1.2f;
                UpdateDrape(ws,front,side,freedom);
                // Example: fold 0.8 gives 0, 0.9 gives 0.5, 1.0 gives 1.
                float gate=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((fold-.8f)/.2f));
                // Stable requires the same closed fold as calibration and no Animator transition.
                bool stable=fold>=.995f && !animator.IsInTransition(0);
                int hz=meshHz.Value;
                float now=Time.unscaledTime;
                // Rebuilds every frame when unstable, on the first stable frame, or when the
                // throttle interval has elapsed.
                bool rebuild = hz<=0 || now>=meshNext || !stable || !wasStable;
                // At zero gate the originals are restored once, and the next rebuild becomes due
                // immediately.
                if(gate<=.0001f)
                { if(lastShown>0) foreach(Surface s in surfaces) Deform(s,0f);
                  lastShown=0; meshNext=now; }
                else if(rebuild)
                {
                    // The solver is evaluated only here, so skipped frames cost no node
                    // evaluation.
                    rebuilt=true; long meshStarted = measuring ? Stamp() : 0; solver.Evaluate(); PrepareBodyGuard(gate);
                    // World-rig displacement per node, computed once and shared by all surfaces.
                    for(int i=0;i<visualClothDelta.Length;++i) visualClothDelta[i]=solver.VisualDisplacement(i,freedom);
                    lastShown=0;
                    // Counts the surfaces that actually display this rebuild.
                    foreach (Surface s in surfaces) if (Deform(s,gate,stable,measuring)) ++lastShown;
                    // Example: 45 Hz gives an interval of about 0.022 s; falling more than one
                    // interval behind restarts from now rather than catching up.
                    if(measuring) meshMs=ElapsedMs(meshStarted); float interval=1f/Mathf.Clamp(hz,15,120);
                    // Bounded catch-up after a stutter; never exceed the configured target.
                    meshNext=(!stable || !wasStable || meshNext<now-interval)?now+interval:meshNext+interval;
                }
                // Stored after the rebuild decision so the next frame can detect a change in
                // stability.
                wasStable=stable;
                // Status is logged every ten seconds of game time.
                if(Time.time>=nextLog) { nextLog=Time.time+10f;
                    log.LogInfo("SWC Pin25 v0.13.1c | Fold "+fold.ToString("F3")+" | Cloth "+gate.ToString("P0")+" | Front "+front.ToString("F2")+" | Seite "+side.ToString("F2")+" | Bewegung "+solver.MaxDisplacement.ToString("F3")+" m | Ruhewinkel "+neutralBackAngle.ToString("F1")+" Grad | Saumkorrektur "+correctedBackShift.ToString("F3")+" m | Windfreigabe Saum "+release[2].ToString("P0")+" | StoffFreiheit "+freedom.ToString("F2")+" | Display "+lastShown+"/10"); }
            }
            catch (Exception ex) { Fault(ex); }
            finally { if(measuring && ready) ReportPerf(frameStarted, rebuilt, meshMs); }
        }
        /// <summary>
        /// Returns false and shows the original renderer when hidden; otherwise skins the pose,
        /// adds cloth and drape corrections and the guard, then uploads the result.
        /// </summary>
        private bool Deform(Surface s, float gate, bool stable=false, bool measuring=false)
        {
            Vector3 scale=s.skin.transform.lossyScale;
            // A renderer counts as invisible when disabled, inactive, already forced off at setup,
            // or when any axis of its scale is near zero.
            bool visible=s.skin.enabled && s.skin.gameObject.activeInHierarchy && !s.oldOff && Mathf.Min(Mathf.Abs(scale.x),Mathf.Min(Mathf.Abs(scale.y),Mathf.Abs(scale.z)))>1e-6f;
            // Restores the saved rendering flag so the original feather shows again.
            if (gate<=.0001f || !visible) { s.display.enabled=false; s.skin.forceRenderingOff=s.oldOff; return false; }
            long stage=measuring ? Stamp() : 0;
            // Pose reuse is allowed only on stable frames with the cache enabled.
            bool computedPose=RefreshSkinPose(s,scale,stable && poseCache.Value);
            if(measuring){ perfSkin+=ElapsedMs(stage); if(computedPose) ++perfPoseMisses; else ++perfPoseHits; stage=Stamp(); }
            Matrix4x4 worldToLocal=s.holder.transform.worldToLocalMatrix;
            Matrix4x4 rigToLocal=worldToLocal * RigToWorld(); // Cloth is rigid in rig space: direction only.
            // Only the 3×3 part is used, since node deltas are directions in rig space.
            float w00=rigToLocal.m00,w01=rigToLocal.m01,w02=rigToLocal.m02,w10=rigToLocal.m10,w11=rigToLocal.m11,w12=rigToLocal.m12,w20=rigToLocal.m20,w21=rigToLocal.m21,w22=rigToLocal.m22;
            for (int i=0;i<localClothDelta.Length;++i)
            {
                Vector3 d=visualClothDelta[i]; float x=d.x,y=d.y,z=d.z;
                // Rig deltas are rotated and scaled into holder-local space for this surface.
                localClothDelta[i]=new Vector3(w00*x+w01*y+w02*z,w10*x+w11*y+w12*z,w20*x+w21*y+w22*z);
            }
            // Row bends are converted to local space and scaled by the fold gate.
            for(int y=0;y<rowBendLocal.Length;++y) rowBendLocal[y]=worldToLocal.MultiplyVector(rowBendWorld[y])*gate;
            int[] ci=s.map.indices; float[] cw=s.map.weights;
            for(int i=0;i<s.correction.Length;++i)
            {
                // Each entry blends its four nodes by map weights, times gain and gate, plus the
                // row bend interpolated at its row, times its drape factor.
                int o=i*4; Vector3 a=localClothDelta[ci[o]],b=localClothDelta[ci[o+1]],c=localClothDelta[ci[o+2]],d=localClothDelta[ci[o+3]];
                float wa=cw[o],wb=cw[o+1],wc=cw[o+2],wd=cw[o+3]; float gain=s.map.gain[i]*gate;
                int lo=s.rowLo[i]; float frac=s.rowFrac[i], drapeFactor=s.drapeFactors[i];
                Vector3 flow0=rowBendLocal[lo], flow1=rowBendLocal[lo+1];
                s.correction[i]=new Vector3((a.x*wa+b.x*wb+c.x*wc+d.x*wd)*gain + (flow0.x+(flow1.x-flow0.x)*frac)*drapeFactor,
                                            (a.y*wa+b.y*wb+c.y*wc+d.y*wd)*gain + (flow0.y+(flow1.y-flow0.y)*frac)*drapeFactor,
                                            (a.z*wa+b.z*wb+c.z*wc+d.z*wd)*gain + (flow0.z+(flow1.z-flow0.z)*frac)*drapeFactor);
            }
            Vector3 min=new Vector3(float.PositiveInfinity,float.PositiveInfinity,float.PositiveInfinity);
            Vector3 max=new Vector3(float.NegativeInfinity,float.NegativeInfinity,float.NegativeInfinity);
            // Body guard frame expressed in holder-local coordinates.
            Vector3 backAxis=Vector3.zero, sideAxis=Vector3.zero, localBack=Vector3.zero;
            float backOffset=0f, sideOffset=0f;
            // backAxis and sideAxis let a dot product with a local point give its world distance
            // behind or beside the owner.
            if (guardFrame)
            {
                Matrix4x4 guardPose = s.holder.transform.localToWorldMatrix;
                Vector3 ax=guardPose.MultiplyVector(Vector3.right), ay=guardPose.MultiplyVector(Vector3.up), az=guardPose.MultiplyVector(Vector3.forward);
                Vector3 originOffset=guardPose.MultiplyPoint3x4(Vector3.zero)-guardOrigin;
                backAxis=new Vector3(Vector3.Dot(ax,guardBack),Vector3.Dot(ay,guardBack),Vector3.Dot(az,guardBack));
                sideAxis=new Vector3(Vector3.Dot(ax,guardSide),Vector3.Dot(ay,guardSide),Vector3.Dot(az,guardSide));
                backOffset=Vector3.Dot(originOffset,guardBack); sideOffset=Vector3.Dot(originOffset,guardSide);
                // Guard push is measured in world metres and converted to a local direction here.
                localBack=worldToLocal.MultiplyVector(guardBack);
            }
            for(int i=0;i<s.ids.Length;++i)
            {
                // Copy before adding: also handles repeated mapped IDs without interference.
                Vector3 p=s.posePositions[i], corr=s.correction[s.ids[i]];
                // The pose position plus the correction for this vertex's map entry.
                Vector3 v=new Vector3(p.x+corr.x,p.y+corr.y,p.z+corr.z);
                if(guardFrame)
                {
                    // World rear distance of the corrected vertex from the owner's position.
                    float rear=Vector3.Dot(v,backAxis)+backOffset;
                    if(rear<guardRear)
                    {
                        int id=s.ids[i];
                        float factor=s.bodyFactors[id];
                        if(factor>0f)
                        {
                            // Depth from 0 at the neck to 1 at the hem, recovered from the stored
                            // row.
                            float depth=s.drapeRows[id]/(rowBendWorld.Length-1);
                            float restRear=Vector3.Dot(p,backAxis)+backOffset;
                            float sideNow=Mathf.Abs(Vector3.Dot(v,sideAxis)+sideOffset);
                            float sideRest=Mathf.Abs(Vector3.Dot(p,sideAxis)+sideOffset);
                            // lower rises from 0 at depth 0.24 to 1 at 0.52.
                            float lower=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((depth-.24f)/.28f));
                            // Upper rows are pushed only if their rest pose already lies at least
                            // 0.04..0.12 behind; lower rows always qualify.
                            float region=Mathf.Lerp(Mathf.SmoothStep(0f,1f,Mathf.Clamp01((restRear-.04f)/.08f)),1f,lower);
                            float sideMin=Mathf.Min(sideNow,sideRest);
                            float sideReach=Mathf.Lerp(.48f,.64f,lower);
                            // Full push until the smaller side distance exceeds sideReach, fading
                            // to zero over the next 0.24 m.
                            float sideTaper=1f-Mathf.SmoothStep(0f,1f,Mathf.Clamp01((sideMin-sideReach)/.24f));
                            float sideRatio=Mathf.Clamp01(sideNow/sideReach);
                            // Example: guardRear 0.32 and sideRatio 0.5 give a threshold of 0.272;
                            // rear 0.1 pushes 0.172, capped by guardMax, then scaled by the
                            // factors.
                            float push=Mathf.Clamp(guardRear*(1f-.6f*sideRatio*sideRatio)-rear,0f,guardMax)*factor*sideTaper*region*guardGate;
                            // The push is added along world back only; there is no side push.
                            v+=localBack*push;
                        }
                    }
                }
                // A non-finite vertex throws before anything is uploaded.
                if(!Finite(v.x) || !Finite(v.y) || !Finite(v.z)) throw new InvalidOperationException("Nicht endliche Federkoordinate: "+s.map.name);
                s.positions[i]=v;
                // Tracks local bounds so the upload can skip automatic bounds calculation.
                if(v.x<min.x)min.x=v.x; if(v.y<min.y)min.y=v.y; if(v.z<min.z)min.z=v.z;
                if(v.x>max.x)max.x=v.x; if(v.y>max.y)max.y=v.y; if(v.z>max.z)max.z=v.z;
            }
            Bounds localBounds=new Bounds((min+max)*0.5f,max-min);
            if(measuring){ perfCorrection+=ElapsedMs(stage); stage=Stamp(); }
            Transform holderTransform=s.holder.transform;
            Vector3 boundsCenter=holderTransform.TransformPoint(localBounds.center);
            Vector3 extents=localBounds.extents;
            // Sum of the three world half-axes, an upper bound on the world radius of the bounds.
            float worldExtent=holderTransform.TransformVector(new Vector3(extents.x,0f,0f)).magnitude+holderTransform.TransformVector(new Vector3(0f,extents.y,0f)).magnitude+holderTransform.TransformVector(new Vector3(0f,0f,extents.z)).magnitude;
            float distance=(boundsCenter-owner.transform.position).magnitude;
            // The display must stay within 12 world units of the owner.
            Need(Finite(worldExtent) && Finite(distance) && distance+worldExtent<12f, "Display ausserhalb Spielmassstab: "+s.map.name+" Abstand="+distance.ToString("F3")+" Radius="+worldExtent.ToString("F3"));
            // Bounds are set explicitly from the tracked min and max.
            s.output.SetVertices(s.positions,0,s.positions.Length,MeshUpdateFlags.DontRecalculateBounds);
            s.output.bounds=localBounds;
            // Clearing the uploaded flag makes the skinned normals upload again if recalculation
            // is turned off later.
            if (recalc.Value || s.skinnedNormals==null) { s.output.RecalculateNormals(); s.normalsUploaded=false; }
            else if(!s.normalsUploaded) { s.output.normals=s.skinnedNormals; s.normalsUploaded=true; }
            // Tangents upload once per new pose.
            if(s.skinnedTangents!=null && !s.tangentsUploaded) { s.output.tangents=s.skinnedTangents; s.tangentsUploaded=true; }
            // The original skinned renderer stays hidden while the copy is shown.
            if (!s.skin.forceRenderingOff) s.skin.forceRenderingOff = true;
            if (!s.display.enabled) s.display.enabled=true;
            if(measuring) perfUpload+=ElapsedMs(stage);
            return true;
        }
        /// <summary>
        /// Logs the exception, releases all display objects, and disables the component.
        /// </summary>
        private void Fault(Exception ex)
        {
            if (log != null) log.LogError("SWC Pin25 v0.13.1c: deaktiviert; Originalanimation bleibt aktiv. " + ex);
            ready=false; Cleanup(); enabled=false;
        }
        /// <summary>
        /// Restores each renderer's original flags, then destroys the display children and meshes.
        /// </summary>
        private void Cleanup()
        {
            foreach (Surface s in surfaces)
            {
                if (s.display) s.display.enabled=false;
                if (s.skin) { s.skin.forceRenderingOff=s.oldOff; s.skin.updateWhenOffscreen=s.oldUpdate; }
                // Deactivated first so the child stops rendering during this frame.
                if (s.holder) { s.holder.SetActive(false); Destroy(s.holder); }
                if (s.output) Destroy(s.output); if (s.baked) Destroy(s.baked);
            }
            // Clears calibration and drape state so any later setup starts from scratch.
            surfaces.Clear(); haveBasis=false; haveDrapeSamples=haveMotionSample=false;
            drapeOffset=drapeVelocity=Vector2.zero; drapeWorld=filteredAcceleration=Vector3.zero; ResetFlowBend();
        }
        /// <summary>
        /// Disabling counts as a stop: ready is cleared and all display objects are released.
        /// </summary>
        private void OnDisable() { ready=false; Cleanup(); }
        /// <summary>
        /// Cleanup is safe to repeat because surfaces is emptied after the first pass.
        /// </summary>
        private void OnDestroy() { Cleanup(); }
    }
}
