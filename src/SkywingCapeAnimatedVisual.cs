/*
 * Drives a locally spawned, animated cape model that replaces the equipped vanilla cape for one
 * player. Tick is the per-frame entry point. It spawns the bundle prefab under a chest bone, or
 * under the player root until a bone is found, and places it from config offsets given in player
 * space. It then runs a Closed/Opening/Flapping/Gliding/Closing state machine that cross-fades
 * Animator states, and it hides the vanilla shoulder renderers every 0.25 s. ApplyRangePose and
 * ApplyClosedShoulderYaw add rotations on top and record each touched transform's local rotation
 * in PoseOriginal, so that RestoreRangePose can undo them. Initialize must run first, and
 * RemoveInstance and Shutdown reset the shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SkywingCape
{
    internal static class SkywingCapeAnimatedVisual
    {
        /// <summary>
        /// File name of the asset bundle; Initialize looks for it in the same folder as the plugin
        /// assembly.
        /// </summary>
        private const string BundleFile = "skywingcape_animated";
        /// <summary>
        /// Matched case-insensitively against the end of each asset path, so the prefab can sit in
        /// any folder inside the bundle.
        /// </summary>
        private const string PrefabSuffix = "/swc_riggedcape.prefab";
        /// <summary>
        /// Full layer-qualified state paths; PlayState hashes them with Animator.StringToHash and
        /// checks layer 0 with HasState before playing.
        /// </summary>
        private const string ClosedState = "Base Layer.SWC_Closed";
        private const string OpenState = "Base Layer.SWC_Open";
        private const string FlapState = "Base Layer.SWC_Flap";
        private const string GlideState = "Base Layer.SWC_Glide";
        private const string CloseState = "Base Layer.SWC_Close";
        /// <summary>
        /// Chest bone names in priority order. TryFindChestBindPose tries every renderer for the
        /// first name before moving to the next, so Spine2 wins over Chest even when Chest comes
        /// earlier in a bone list.
        /// </summary>
        private static readonly string[] BonePriority =
        {
            "Spine2", "UpperChest", "Chest", "Spine1", "Spine"
        };
        /// <summary>
        /// Reflected handle to VisEquipment's shoulder item list. It is null when the field can't
        /// be found, and HideVanillaCape checks for that before reading.
        /// </summary>
        private static readonly FieldInfo ShoulderInstancesField =
            AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");
        /// <summary>
        /// Renderer mapped to its enabled flag before hiding. Only the first value seen is stored,
        /// so repeated scans never replace the original with the hidden state.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> HiddenVanilla =
            new Dictionary<Renderer, bool>();
        /// <summary>
        /// Original forceRenderingOff flag for renderers that stay enabled but are not drawn.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> HiddenVanillaForced =
            new Dictionary<Renderer, bool>();
        /// <summary>
        /// Original updateWhenOffscreen flag for the same skinned renderers, restored by
        /// RestoreVanillaCape.
        /// </summary>
        private static readonly Dictionary<SkinnedMeshRenderer, bool> VanillaOffscreen =
            new Dictionary<SkinnedMeshRenderer, bool>();

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _hideVanilla;
        private static ConfigEntry<float> _offsetX;
        private static ConfigEntry<float> _offsetY;
        private static ConfigEntry<float> _offsetZ;
        private static ConfigEntry<float> _yaw;
        private static ConfigEntry<float> _size;
        private static ConfigEntry<float> _transition;
        private static ConfigEntry<float> _shoulderYawDecouple;
        private static ConfigEntry<float> _capeBrightness;
        /// <summary>
        /// 0..1 fade weight for the closed-cape yaw correction. It moves at 1/0.2 per second, so a
        /// full fade takes 0.2 s.
        /// </summary>
        private static float _shoulderYawBlend;

        // --- ClothBridge ---
        private static ConfigEntry<bool> _clothBridgeEnabled;
        private static ConfigEntry<float> _clothBridgeMaxAngle;
        private static ConfigEntry<float> _clothBridgeGain;
        private static ConfigEntry<float> _clothBridgeResponse;
        /// <summary>
        /// Either the cloth follower or the Pin25 runtime is attached to an instance, never both;
        /// SkywingCapePin25Runtime.Requested decides which.
        /// </summary>
        private static SkywingCapeClothFollower _clothFollower;
        private static SkywingCapePin25Runtime _pin25;

        private static AssetBundle _bundle;
        private static GameObject _prefab;
        private static GameObject _instance;
        private static Animator _animator;
        private static Player _owner;
        private static Transform _chestBone;
        /// <summary>
        /// Chest bone bind pose in player-local space. Tick multiplies the desired player-space
        /// placement by its inverse to get the cape's local transform under the bone.
        /// </summary>
        private static Matrix4x4 _chestBindInPlayer = Matrix4x4.identity;
        private static bool _boneAnchored;
        /// <summary>
        /// Time.time of the next chest-bone lookup while unanchored; lookups run 1 s apart.
        /// </summary>
        private static float _retryChestAt;
        private static bool _warnedMissingBone;
        private static bool _warnedMissingShoulderList;
        private static CapeMode _mode = CapeMode.Closed;
        /// <summary>
        /// Time.time at which the current Opening, Flapping or Closing phase counts as finished.
        /// </summary>
        private static float _phaseEndsAt;

        /// <summary>
        /// Fallback clip lengths in seconds, used until ReadClipLengths finds matching clips in the
        /// controller.
        /// </summary>
        private static float _openLength = 0.9f;
        private static float _flapLength = 0.83f;
        private static float _closeLength = 1.3f;
        private static readonly FieldInfo PlayerVisualField =
            AccessTools.Field(typeof(Character), "m_visual");
        /// <summary>
        /// Local rotation each posed transform had before posing. A transform present here is
        /// skipped by AddWorldRotation until RestoreRangePose clears the map.
        /// </summary>
        private static readonly Dictionary<Transform, Quaternion> PoseOriginal =
            new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Wing bones that have no ancestor on the same side; only these receive the stroke
        /// rotation, and their children follow through the hierarchy.
        /// </summary>
        private static readonly List<Transform> RangeWingRoots =
            new List<Transform>();
        private static readonly List<Transform> RangeWingBones =
            new List<Transform>();
        /// <summary>
        /// Player visual root that ApplyRangePose tilts. It is cached together with its rest
        /// rotations on the first active frame.
        /// </summary>
        private static Transform _rangeBodyRoot;
        private static Quaternion _rangeBodyRestLocal;
        private static Quaternion _rangeBodyRestInPlayer;
        /// <summary>
        /// Time.unscaledTime of the next vanilla cape scan, so the scan interval ignores time
        /// scale.
        /// </summary>
        private static float _nextVanillaScan;
        private static bool _rangeBonesFound;
        private static bool _rangeWarned;
        /// <summary>
        /// Stroke weight: it ramps toward the range blend while gliding and is forced to 0 in every
        /// other mode except Flapping.
        /// </summary>
        private static float _rangeWingBlend;
        private static float _glideWingBlend;
        private static Transform _rangeCapeAnchor;
        /// <summary>
        /// Transform whose localPosition was shifted by a pose; it is restored to
        /// _rangeCapeRestLocalPosition and then cleared.
        /// </summary>
        private static Transform _rangePositionOwner;
        private static Vector3 _rangeCapeRestLocalPosition;

        /// <summary>
        /// Undoes all pose offsets. It resets the body root to its rest local rotation, each
        /// recorded transform to its saved local rotation, and the shifted transform to its saved
        /// position. Entries whose transform was destroyed are skipped.
        /// </summary>
        internal static void RestoreRangePose()
        {
            if (_rangeBodyRoot != null)
            {
                _rangeBodyRoot.localRotation = _rangeBodyRestLocal;
            }
            foreach (KeyValuePair<Transform, Quaternion> pair in PoseOriginal)
            {
                if (pair.Key != null) { pair.Key.localRotation = pair.Value; }
            }
            // Clearing the map lets the next pose record fresh originals; otherwise
            // AddWorldRotation would skip every wing root.
            PoseOriginal.Clear();
            if (_rangePositionOwner != null)
            {
                _rangePositionOwner.localPosition = _rangeCapeRestLocalPosition;
            }
            _rangePositionOwner = null;
        }

        /// <summary>
        /// Besides undoing the pose, it forgets the body root so the next active frame re-reads its
        /// rest rotation, and it zeroes both wing blends.
        /// </summary>
        internal static void ClearRangePose()
        {
            RestoreRangePose();
            _rangeBodyRoot = null;
            _rangeWingBlend = _glideWingBlend = 0f;
        }

        /// <summary>
        /// Counter-rotates the closed cape about world up so that its forward follows the player's
        /// yaw plus the configured Yaw rather than the chest twist. The rotation pivots on the
        /// SWC_Cape_Root anchor. The correction fades in only in Closed mode and fades out in
        /// Opening and Closing.
        /// </summary>
        internal static void ApplyClosedShoulderYaw(Player p)
        {
            if (p == null || p != _owner || _instance == null
                || !_boneAnchored || _chestBone == null)
            {
                _shoulderYawBlend = 0f; return;
            }
            Transform cape = _instance.transform;
            // A recorded cape entry means ApplyRangePose already posed the cape; rotating again
            // would stack both corrections.
            if (_mode == CapeMode.Gliding || _mode == CapeMode.Flapping
                || PoseOriginal.ContainsKey(cape))
            {
                _shoulderYawBlend = 0f; return;
            }
            // Opening and Closing aim at 0, so the correction fades out as the wings move instead
            // of snapping off.
            float target = _mode == CapeMode.Closed ? 1f : 0f;
            _shoulderYawBlend = Mathf.MoveTowards(
                _shoulderYawBlend, target, Time.deltaTime / 0.2f);
            // Example: decouple 1 and blend 0.5 give strength 0.5, which removes half of the yaw
            // difference. Config values outside 0..1 are clamped.
            float strength = Mathf.Clamp01(
                _shoulderYawDecouple != null ? _shoulderYawDecouple.Value : 0f)
                * _shoulderYawBlend;
            if (strength <= 0.0001f) { return; }
            if (!_rangeBonesFound) { FindRangeBones(); }
            if (_rangeCapeAnchor == null) { return; }
            Vector3 forward = Vector3.ProjectOnPlane(
                p.transform.rotation * Quaternion.Euler(0f, _yaw.Value, 0f)
                * Vector3.forward, Vector3.up);
            Vector3 bodyForward = Vector3.ProjectOnPlane(cape.forward, Vector3.up);
            // A nearly vertical forward vector has no usable horizontal direction, so no yaw can
            // be measured.
            if (forward.sqrMagnitude < 0.0001f || bodyForward.sqrMagnitude < 0.0001f)
            {
                return;
            }
            // Example: the chest twist turns the cape 30° right of the reference, so delta is 30;
            // with strength 1 the cape is turned -30° back onto the reference direction.
            float delta = Vector3.SignedAngle(forward, bodyForward, Vector3.up);
            Vector3 anchor = _rangeCapeAnchor.position;
            // The anchor is captured in cape-local space before rotating, so its old world
            // position can be restored afterwards.
            Vector3 localAnchor = cape.InverseTransformPoint(anchor);
            // Records the rotation and position so that RestoreRangePose can put the cape back.
            PoseOriginal[cape] = cape.localRotation;
            _rangePositionOwner = cape;
            _rangeCapeRestLocalPosition = cape.localPosition;
            cape.rotation = Quaternion.AngleAxis(-delta * strength, Vector3.up)
                * cape.rotation;
            // Moves the cape so the anchor lands back on its earlier world point, which makes the
            // rotation pivot on the anchor instead of the cape origin.
            cape.position += anchor - cape.TransformPoint(localAnchor);
        }

        /// <summary>
        /// Pre-multiplies a world-space rotation after storing the original local rotation. Each
        /// transform is rotated at most once until RestoreRangePose runs.
        /// </summary>
        private static void AddWorldRotation(Transform t, Quaternion delta)
        {
            if (t == null || PoseOriginal.ContainsKey(t)) { return; }
            PoseOriginal.Add(t, t.localRotation);
            t.rotation = delta * t.rotation;
        }

        /// <summary>
        /// Ordinal, case-sensitive name prefix test; null marks a transform that is not a wing
        /// bone.
        /// </summary>
        private static string WingSide(Transform t)
        {
            if (t.name.StartsWith("SWC_Wing_L_", StringComparison.Ordinal)) { return "L"; }
            if (t.name.StartsWith("SWC_Wing_R_", StringComparison.Ordinal)) { return "R"; }
            return null;
        }

        /// <summary>
        /// Scans the whole cape hierarchy, inactive parts included. It collects every wing bone,
        /// marks as a root each bone with no same-side wing ancestor, and takes the last
        /// SWC_Cape_Root found as the anchor. The found flag is set first so the scan runs once per
        /// instance; RemoveInstance resets it.
        /// </summary>
        private static void FindRangeBones()
        {
            _rangeBonesFound = true;
            RangeWingRoots.Clear();
            RangeWingBones.Clear();
            _rangeCapeAnchor = null;
            Transform[] all = _instance.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in all)
            {
                if (t.name == "SWC_Cape_Root") { _rangeCapeAnchor = t; }
                string side = WingSide(t);
                if (side == null) { continue; }
                RangeWingBones.Add(t);
                bool rootBone = true;
                // The walk stops at the instance root; finding a same-side wing ancestor means the
                // bone sits inside a chain rather than at its start.
                for (Transform parent = t.parent; parent != null && parent != _instance.transform;
                    parent = parent.parent)
                {
                    if (WingSide(parent) == side) { rootBone = false; break; }
                }
                if (rootBone) { RangeWingRoots.Add(t); }
            }
            _log.LogInfo("SWC Strecke: Fluegelknochen=" + RangeWingBones.Count +
                ", Wurzeln=" + RangeWingRoots.Count +
                ", Drehpunkt=" + (_rangeCapeAnchor != null ? _rangeCapeAnchor.name
                    : "Fluegelwurzeln/Brust"));
        }

        /// <summary>
        /// Poses the player and cape for range flight, with blend (0..1) weighting the effects. It
        /// tilts the visual body root by pitch and bank around the heading. It turns the cape by
        /// heading, bank and wing pitch about a pivot, and while gliding it swings each wing root
        /// by sweepDegrees. When every weight reaches zero it clears all pose state.
        /// </summary>
        internal static void ApplyRangePose(Player p, float blend, float pitch,
            float sweepDegrees, float heading, float bank, float normalWingPitch,
            float rangeWingPitch)
        {
            bool gliding = _mode == CapeMode.Gliding;
            // The stroke only targets the blend while gliding; in Flapping it fades toward 0 at
            // 1/0.12 per second.
            float wingTarget = gliding ? blend : 0f;
            _rangeWingBlend = Mathf.MoveTowards(_rangeWingBlend, wingTarget,
                Time.deltaTime / 0.12f);
            // Any other mode cuts the stroke at once instead of fading it.
            if (_mode != CapeMode.Gliding && _mode != CapeMode.Flapping)
            {
                _rangeWingBlend = 0f;
            }
            _glideWingBlend = Mathf.MoveTowards(_glideWingBlend, gliding ? 1f : 0f,
                Time.deltaTime / 0.18f);
            // Example: normal pitch 10, range pitch 30 and blend 0.5 give 20°, scaled by the glide
            // fade (1 when fully gliding) to 20°.
            float activeWingPitch = Mathf.Lerp(normalWingPitch, rangeWingPitch,
                blend) * _glideWingBlend;
            bool active = blend > 0.0001f;
            // With all three effects idle, the whole pose is undone and the body root is
            // forgotten.
            if (!active && _rangeWingBlend <= 0.0001f
                && Mathf.Abs(activeWingPitch) <= 0.0001f)
            {
                ClearRangePose(); return;
            }
            if (p == null || _owner != p || _instance == null) { return; }
            if (!active) { _rangeBodyRoot = null; }

            Transform body = _rangeBodyRoot;
            // The body root comes from the m_visual field, as a GameObject or a Transform, or else
            // from a child named Visual. It is accepted only if it is a proper descendant of the
            // player.
            if (active && body == null)
            {
                object visual = PlayerVisualField != null
                    ? PlayerVisualField.GetValue(p) : null;
                GameObject visualObject = visual as GameObject;
                body = visualObject != null ? visualObject.transform
                    : visual as Transform;
                if (body == null) { body = p.transform.Find("Visual"); }
                if (body != null && body != p.transform && body.IsChildOf(p.transform))
                {
                    _rangeBodyRoot = body;
                    _rangeBodyRestLocal = body.localRotation;
                    // The rest rotation is stored relative to the player's rotation, so the tilt
                    // can be rebuilt each frame from the current player rotation without
                    // accumulating.
                    _rangeBodyRestInPlayer = Quaternion.Inverse(p.transform.rotation)
                        * body.rotation;
                }
            }
            Transform cape = _instance.transform;
            if (!_rangeBonesFound) { FindRangeBones(); }
            Quaternion oldRot = cape.rotation;
            Quaternion oldLocalRot = cape.localRotation;
            // Pivot priority: the SWC_Cape_Root anchor, then the average of the wing roots, then
            // the chest bone. With none of these the cape turns about its own origin.
            Vector3 pivot = Vector3.zero;
            bool havePivot = false;
            if (_rangeCapeAnchor != null)
            {
                pivot = _rangeCapeAnchor.position;
                havePivot = true;
            }
            else
            {
                int points = 0;
                foreach (Transform wing in RangeWingRoots)
                {
                    if (wing != null) { pivot += wing.position; points++; }
                }
                if (points > 0) { pivot /= points; havePivot = true; }
                else if (_chestBone != null) { pivot = _chestBone.position; havePivot = true; }
            }
            Vector3 localPivot = havePivot
                ? cape.InverseTransformPoint(pivot) : Vector3.zero;
            // When the cape lies under the body root, tilting the body already moves it. Otherwise
            // the pivot is stored in body space so that the cape can follow the tilted body.
            bool capeInBody = _rangeBodyRoot != null
                && cape.IsChildOf(_rangeBodyRoot);
            Vector3 bodyPivot = havePivot && _rangeBodyRoot != null && !capeInBody
                ? _rangeBodyRoot.InverseTransformPoint(pivot) : Vector3.zero;
            Vector3 flatForward = Vector3.ProjectOnPlane(
                p.transform.forward, Vector3.up);
            // Player yaw comes from the flattened forward vector, falling back to eulerAngles.y
            // when forward is nearly vertical.
            float baseYaw = flatForward.sqrMagnitude > 0.0001f
                ? Mathf.Atan2(flatForward.x, flatForward.z) * Mathf.Rad2Deg
                : p.transform.eulerAngles.y;
            // Example: baseYaw 350 and heading 20 give DeltaAngle 30, so headingBefore turns 30°
            // about up.
            float turn = active ? Mathf.DeltaAngle(baseYaw, heading) : 0f;
            Quaternion headingBefore = Quaternion.AngleAxis(turn, Vector3.up);
            Quaternion headingRot = Quaternion.AngleAxis(
                baseYaw + turn, Vector3.up);
            // Bank rotates about forward, negated and scaled by blend; bank 20 at blend 0.5 gives
            // -10°.
            Quaternion bankRot = Quaternion.AngleAxis(
                -bank * blend, Vector3.forward);
            Quaternion capeDelta = headingRot * bankRot
                * Quaternion.AngleAxis(-activeWingPitch, Vector3.right);
            // Bank and wing pitch re-expressed about axes aligned to the heading.
            Quaternion localDelta = capeDelta
                * Quaternion.Inverse(headingRot);
            Vector3 right = headingRot * Vector3.right;
            // The body rotation is assigned absolutely from the player rotation, so repeated
            // frames do not add up.
            if (active && _rangeBodyRoot != null)
            {
                _rangeBodyRoot.rotation = headingBefore * p.transform.rotation
                    * bankRot
                    * Quaternion.AngleAxis(blend * pitch, Vector3.right)
                    * _rangeBodyRestInPlayer;
            }
            else if (active && !_rangeWarned)
            {
                // Warns once; only the visual tilt is missing, and the collider is unaffected.
                _rangeWarned = true;
                _log.LogWarning("SWC Strecke: visuelle Spielerwurzel fehlt; "
                    + "keine Koerperneigung (Collider bleibt unveraendert).");
            }
            if (havePivot)
            {
                // Target pivot: the body-space pivot carried along by the tilted body when the
                // cape lies outside the body, otherwise the cape's current pivot point.
                Vector3 pivotWorld = !capeInBody && _rangeBodyRoot != null
                    ? _rangeBodyRoot.TransformPoint(bodyPivot)
                    : cape.TransformPoint(localPivot);
                // The original local rotation and position are recorded before the cape is turned,
                // so RestoreRangePose can undo this frame.
                PoseOriginal[cape] = oldLocalRot;
                _rangePositionOwner = cape;
                _rangeCapeRestLocalPosition = cape.localPosition;
                // First applies the heading turn to the cape's old rotation, then bank and wing
                // pitch about heading-aligned axes.
                cape.rotation = localDelta * headingBefore * oldRot;
                // Shifts the cape so the pivot lands on pivotWorld, making the rotation appear to
                // hinge there.
                cape.position += pivotWorld - cape.TransformPoint(localPivot);
            }
            if (_rangeWingBlend <= 0.0001f) { return; }
            // After the cape turns, the hinge and side axes follow it; without a pivot, world up
            // and the heading's right are used.
            Vector3 hingeAxis = havePivot ? capeDelta * Vector3.up : Vector3.up;
            if (havePivot) { right = capeDelta * Vector3.right; }
            // Example: sweep 40 with stroke weight 0.5 gives a 20° swing.
            float strokeAngle = sweepDegrees * _rangeWingBlend;
            Vector3 pivotRef = havePivot ? cape.TransformPoint(localPivot) : cape.position;
            foreach (Transform root in RangeWingRoots)
            {
                if (root == null) { continue; }
                // reference starts as the root's signed offset along right and is replaced by the
                // farthest same-side bone's offset, so its sign follows where the wing extends.
                float reference = Vector3.Dot(root.position - pivotRef, right);
                foreach (Transform bone in RangeWingBones)
                {
                    if (bone == null || WingSide(bone) != WingSide(root)) { continue; }
                    float reach = Vector3.Dot(bone.position - pivotRef, right);
                    if (Mathf.Abs(reach) > Mathf.Abs(reference))
                    {
                        reference = reach;
                    }
                }
                // A wing lying on the pivot plane has no side sign, so it is not swung.
                if (Mathf.Abs(reference) < 0.0001f) { continue; }
                // Because of the sign, left and right wings swing in opposite directions about the
                // same hinge.
                AddWorldRotation(root,
                    Quaternion.AngleAxis(Mathf.Sign(reference) * strokeAngle, hingeAxis));
            }
        }

        /// <summary>
        /// Clip lengths read by ReadClipLengths, or the fallback values.
        /// </summary>
        internal static float OpeningDuration { get { return _openLength; } }
        internal static float FlapDuration { get { return _flapLength; } }
        /// <summary>
        /// True when no animated cape or Animator exists, or while gliding or flapping; false while
        /// Closed, Opening or Closing.
        /// </summary>
        internal static bool ReadyForStroke
        {
            get
            {
                return _instance == null || _animator == null
                    || _mode == CapeMode.Gliding || _mode == CapeMode.Flapping;
            }
        }
        /// <summary>
        /// True once Initialize has loaded the prefab; while false, Tick only calls RemoveInstance.
        /// </summary>
        internal static bool Ready { get { return _prefab != null; } }

        /// <summary>
        /// Binds every config entry, then loads the bundle from the plugin assembly's folder and
        /// keeps the first asset whose path ends in PrefabSuffix. A missing bundle, a failed load
        /// or a missing prefab leaves _prefab null. Tick, ApplyCapeTint and ApplyClosedShoulderYaw
        /// read several of these entries without null checks, so Initialize must run before them.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            _log = logger;
            _enabled = config.Bind("OptikTest", "Aktiv", true,
                "Animiertes SkywingCape anzeigen.");
            _hideVanilla = config.Bind("OptikTest", "VanillaUmhangAusblenden", true,
                "Geklontes Vanilla-Umhangmodell ausblenden, solange SkywingCape getragen wird.");
            _offsetX = config.Bind("OptikTest", "OffsetX", 0f,
                "Cape-Versatz rechts/links (Meter).");
            _offsetY = config.Bind("OptikTest", "OffsetY", 0f,
                "Cape-Versatz hoch/runter (Meter).");
            _offsetZ = config.Bind("OptikTest", "OffsetZ", 0f,
                "Cape-Versatz vor/zurueck (Meter).");
            _yaw = config.Bind("OptikTest", "Yaw", 0f,
                "Cape-Drehung um Hochachse (Grad).");
            _size = config.Bind("OptikTest", "Skalierung", 1f,
                "Cape-Skalierung.");
            _capeBrightness = config.Bind("OptikTest", "FederHelligkeit", 0.8f,
                "Multiplikator fuer den Farbton des animierten Umhangs "
                + "(0.25-1.25). 1 = bisherige Optik. Neustart oder erneut anlegen.");
            _shoulderYawDecouple = config.Bind("OptikTest",
                "SchulterDrehungEntkopplung", 1f,
                "Geschlossener Umhang: Brust-Drehung um die Hochachse ausgleichen "
                + "(0=alt, 1=vollstaendig). Flugpose bleibt unveraendert.");
            _transition = config.Bind("AnimationTest", "UebergangSekunden", 0.1f,
                "Crossfade zwischen den Fluganimationen in Sekunden.");
            logger.LogInfo("SWC Animation v0.13.0: folgt Flugzustand statt eigener Halteschwelle.");

            _clothBridgeEnabled = config.Bind("ClothBridge", "Aktiv", true,
                "Experiment: geschlossene SWC-Fluegel folgen sanft dem "
                + "originalen Valheim-MeshCloth.");
            _clothBridgeMaxAngle = config.Bind("ClothBridge", "MaxWinkelGrad",
                14f,
                "Maximale zusaetzliche Winkelabweichung (0 bis 25 Grad). "
                + "Bei bestehender Config bleibt der alte Wert erhalten!");
            _clothBridgeGain = config.Bind("ClothBridge", "Verstaerkung", 2.4f,
                "Skaliert die vom originalen Valheim-Cloth gemessene Bewegung. "
                + "1 = alte Staerke; 2.4 = deutlicher. (0 bis 5)");
            _clothBridgeResponse = config.Bind("ClothBridge", "ReaktionsTempo",
                7f,
                "Wie schnell das Cape der gemessenen Stoffbewegung folgt. "
                + "Kleinere Werte = traegerer Nachlauf (1 bis 30).");
            logger.LogInfo("SWC ClothBridge v0.2 initialisiert, Aktiv="
                + _clothBridgeEnabled.Value + ", Winkel="
                + _clothBridgeMaxAngle.Value + ", Verstaerkung="
                + _clothBridgeGain.Value + ", ReaktionsTempo="
                + _clothBridgeResponse.Value);

            // GetDirectoryName can return null, so an empty folder is used in that case.
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                ?? "";
            // Pin25 setup runs before the bundle check, so it still happens when the bundle is
            // missing.
            SkywingCapePin25Runtime.Setup(config, logger, folder);
            string path = Path.Combine(folder, BundleFile);
            if (!File.Exists(path))
            {
                logger.LogWarning("SWC Animation: Bundle nicht gefunden "
                    + "(statische Vorschau als Fallback): " + path);
                return;
            }
            try
            {
                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle == null)
                {
                    logger.LogError("SWC Animation: Bundle konnte nicht geladen werden: "
                        + path);
                    return;
                }
                string[] names = _bundle.GetAllAssetNames();
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i].EndsWith(PrefabSuffix, StringComparison.OrdinalIgnoreCase))
                    {
                        // The first matching asset wins, and the loop stops there.
                        _prefab = _bundle.LoadAsset<GameObject>(names[i]); break;
                    }
                }
                if (_prefab == null)
                {
                    logger.LogError("SWC Animation: 'SWC_RiggedCape.prefab' fehlt im "
                        + "Bundle. Assets: " + string.Join(", ", names));
                }
                else
                {
                    logger.LogInfo("SWC Animation: Rigged-Cape gefunden, dynamische Vorschau bereit.");
                }
            }
            catch (Exception ex)
            {
                // A load exception is logged rather than rethrown, and _prefab keeps whatever
                // value it had reached.
                logger.LogError("SWC Animation: Bundle-Ladefehler: " + ex);
            }
        }

        /// <summary>
        /// Scales the RGB channels of each renderer's shared _Color through a
        /// MaterialPropertyBlock; alpha is kept, and the shared material itself is not written. NaN
        /// or infinite settings become 0.8, values are clamped to 0.25..1.25, and exactly 1 does
        /// nothing. Example: 0.8 on (1, 0.5, 0.2) gives (0.8, 0.4, 0.16).
        /// </summary>
        private static void ApplyCapeTint(GameObject cape)
        {
            float brightness = _capeBrightness.Value;
            if (float.IsNaN(brightness) || float.IsInfinity(brightness))
            {
                brightness = 0.8f;
            }
            brightness = Mathf.Clamp(brightness, 0.25f, 1.25f);
            if (Mathf.Approximately(brightness, 1f)) { return; }
            try
            {
                // Only renderers whose shared material has a _Color property are tinted.
                int colorId = Shader.PropertyToID("_Color");
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                Renderer[] renderers = cape.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    Material material = renderer.sharedMaterial;
                    if (material == null || !material.HasProperty(colorId))
                    {
                        continue;
                    }
                    Color c = material.GetColor(colorId);
                    // Reads the renderer's current block first, so other overrides already on it
                    // are kept.
                    renderer.GetPropertyBlock(block);
                    block.SetColor(colorId, new Color(
                        c.r * brightness, c.g * brightness,
                        c.b * brightness, c.a));
                    renderer.SetPropertyBlock(block);
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("SWC Optik: Farbkorrektur nicht vollstaendig angewendet: "
                    + ex.Message);
            }
        }

        /// <summary>
        /// Per-frame driver for one player. It removes the instance when the feature is disabled,
        /// not ready, the player is dead or the cape is not worn. It respawns the instance when the
        /// owner changes, the instance is gone, or the anchored bone was destroyed. Afterwards it
        /// retries the bone binding, places the cape, advances the state, feeds the cloth follower
        /// and hides the vanilla cape.
        /// </summary>
        internal static void Tick(Player player, bool wingsRequested)
        {
            if (!Ready || _enabled == null || !_enabled.Value || player == null
                || player.IsDead() || !SkywingCapePlugin.HasOurCape(player))
            {
                RemoveInstance(); return;
            }

            // A bone that was anchored but now compares equal to null has been destroyed, so the
            // instance is rebuilt.
            if (_owner != player || _instance == null
                || (_boneAnchored && _chestBone == null))
            {
                RemoveInstance();
                _owner = player;
                _boneAnchored = TryFindChestBindPose(player, out _chestBone,
                    out _chestBindInPlayer);
                _retryChestAt = Time.time + 1f;
                // Until a bone is found the cape hangs from the player root, and the desired
                // transform is used directly as its local transform.
                Transform parent = _boneAnchored ? _chestBone : player.transform;
                _instance = UnityEngine.Object.Instantiate(_prefab, parent);
                _instance.name = "SWC_ANIMATED_LOCAL_ONLY";
                ApplyCapeTint(_instance);

                if (!SkywingCapePin25Runtime.Requested)
                {
                    _clothFollower = _instance.AddComponent<SkywingCapeClothFollower>();
                    _clothFollower.Configure(_log);
                }
                _animator = _instance.GetComponentInChildren<Animator>(true);
                if (_animator == null || _animator.runtimeAnimatorController == null)
                {
                    _log.LogError("SWC Animation: Animator/Controller fehlt am Bundle-Prefab.");
                    // Without a controller no state can play, so the instance is removed and the
                    // next Tick tries to spawn it again.
                    RemoveInstance(); return;
                }
                // Root motion is off so the clips cannot move the cape away from its computed
                // placement. AlwaysAnimate keeps it animating while off-screen.
                _animator.applyRootMotion = false;
                _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                ReadClipLengths();
                // Ausruestung immer geschlossen beginnen lassen.
                _mode = CapeMode.Closed;
                // Immediate Play at time 0, so the first frame shows the closed pose without a
                // crossfade.
                PlayState(ClosedState, true);
                if (SkywingCapePin25Runtime.Requested)
                {
                    _pin25 = _instance.AddComponent<SkywingCapePin25Runtime>();
                    _pin25.Configure(player, _animator);
                }
                _log.LogInfo("SWC Animation: Instanz erzeugt; Befestigung="
                    + (_boneAnchored ? _chestBone.name : "Player-Fallback"));
                if (!_boneAnchored && !_warnedMissingBone)
                {
                    _warnedMissingBone = true; _log.LogWarning("SWC Animation: Brustknochen noch nicht gefunden, spaeterer Retry.");
                }
            }

            if (!_boneAnchored && Time.time >= _retryChestAt)
            {
                _retryChestAt = Time.time + 1f;
                Transform bone;
                Matrix4x4 bind;
                if (TryFindChestBindPose(player, out bone, out bind))
                {
                    _chestBone = bone; _chestBindInPlayer = bind;
                    _boneAnchored = true;
                    // The local transform is recomputed below in this same Tick, so keeping the
                    // world position does not matter.
                    _instance.transform.SetParent(bone, false);
                    _log.LogInfo("SWC Animation: spaete Brustknochen-Bindung: " + bone.name);
                }
            }

            // Desired placement in player space: an offset in meters, a yaw about up, and a
            // uniform scale clamped to 0.1..4.
            Matrix4x4 desired = Matrix4x4.TRS(
                new Vector3(_offsetX.Value, _offsetY.Value, _offsetZ.Value),
                Quaternion.Euler(0f, _yaw.Value, 0f),
                Vector3.one * Mathf.Clamp(_size.Value, 0.1f, 4f));
            // Under the bone, local = inverse(bind in player) × desired. At the bind pose the cape
            // sits exactly at desired, and when animated it moves with the bone.
            Matrix4x4 local = _boneAnchored
                ? _chestBindInPlayer.inverse * desired
                : desired;
            // Column 3 holds the translation of the matrix.
            _instance.transform.localPosition = local.GetColumn(3);
            _instance.transform.localRotation = local.rotation;
            _instance.transform.localScale = local.lossyScale;
            UpdateState(wingsRequested);
            if (_clothFollower != null)
            {
                // The cloth bridge only acts in Closed mode; the fallback numbers match the config
                // defaults.
                _clothFollower.SetState(player,
                    _clothBridgeEnabled != null && _clothBridgeEnabled.Value
                    && _mode == CapeMode.Closed,
                    _clothBridgeMaxAngle != null ? _clothBridgeMaxAngle.Value : 14f,
                    _clothBridgeGain != null ? _clothBridgeGain.Value : 2.4f,
                    _clothBridgeResponse != null ? _clothBridgeResponse.Value : 7f);
            }

            if (_hideVanilla.Value)
            {
                // The scan repeats so that vanilla renderers created later are hidden as well.
                if (Time.unscaledTime >= _nextVanillaScan)
                {
                    _nextVanillaScan = Time.unscaledTime + 0.25f;
                    HideVanillaCape(player);
                }
            }
            else if (HiddenVanilla.Count != 0 || HiddenVanillaForced.Count != 0)
            {
                // Turning the option off restores the vanilla cape once, and only when something
                // was recorded.
                RestoreVanillaCape();
                _nextVanillaScan = 0f;
            }
        }

        /// <summary>
        /// Starts the flap clip from any mode, timed by the flap length, and zeroes the stroke
        /// weight. UpdateState then switches to Gliding when the timer ends, or to Closing if wings
        /// are no longer requested.
        /// </summary>
        internal static void NotifyFlap()
        {
            if (_instance == null || _animator == null) { return; }
            _rangeWingBlend = 0f;
            _mode = CapeMode.Flapping;
            _phaseEndsAt = Time.time + _flapLength;
            PlayState(FlapState, false);
        }

        /// <summary>
        /// Advances the mode. Without a wing request, any open mode goes to Closing for the close
        /// length and then to Closed. With a request, Closed or Closing goes to Opening, and
        /// Opening or Flapping becomes Gliding once its timer passes. Example: a request at t=10
        /// with open length 0.9 gives Gliding on the first Tick at or after 10.9.
        /// </summary>
        private static void UpdateState(bool wingsRequested)
        {
            if (_animator == null) { return; }

            if (!wingsRequested)
            {
                if (_mode == CapeMode.Opening || _mode == CapeMode.Flapping
                    || _mode == CapeMode.Gliding)
                {
                    // Interrupting Opening or Flapping starts the close clip from its beginning
                    // through a crossfade.
                    _mode = CapeMode.Closing;
                    _phaseEndsAt = Time.time + _closeLength;
                    PlayState(CloseState, false);
                }
                // closeLength is at least 0.05 s, so Closing cannot both start and finish in the
                // same Tick.
                if (_mode == CapeMode.Closing && Time.time >= _phaseEndsAt)
                {
                    _mode = CapeMode.Closed;
                    PlayState(ClosedState, false);
                }
                return;
            }

            // Erst gegen Ausgangspose oeffnen, Gleitschleife danach.
            if (_mode == CapeMode.Closed || _mode == CapeMode.Closing)
            {
                // Interrupting Closing restarts the open clip from its start instead of reversing
                // it.
                _mode = CapeMode.Opening;
                _phaseEndsAt = Time.time + _openLength;
                PlayState(OpenState, false);
                // Returns so the Opening timer is checked from the next Tick on.
                return;
            }
            if ((_mode == CapeMode.Opening || _mode == CapeMode.Flapping)
                && Time.time >= _phaseEndsAt)
            {
                _mode = CapeMode.Gliding;
                PlayState(GlideState, false);
            }
        }

        /// <summary>
        /// A missing state is logged and nothing plays. Otherwise the state starts at time 0,
        /// either with an instant Play or with a fixed-time crossfade clamped to 0..0.35 s.
        /// </summary>
        private static void PlayState(string stateName, bool immediate)
        {
            if (_animator == null) { return; }
            int hash = Animator.StringToHash(stateName);
            if (!_animator.HasState(0, hash))
            {
                _log.LogError("SWC Animation: Animator-State fehlt: " + stateName);
                return;
            }
            if (immediate) { _animator.Play(hash, 0, 0f); return; }
            _animator.CrossFadeInFixedTime(hash,
                Mathf.Clamp(_transition.Value, 0f, 0.35f), 0, 0f);
        }

        /// <summary>
        /// Clip names must match exactly. Lengths are floored at 0.05 s so the phase timers always
        /// advance. Clips that are not found keep their previous value, which is static and
        /// therefore carries over to later instances.
        /// </summary>
        private static void ReadClipLengths()
        {
            if (_animator == null || _animator.runtimeAnimatorController == null) { return; }
            AnimationClip[] clips = _animator.runtimeAnimatorController.animationClips;
            for (int i = 0; i < clips.Length; i++)
            {
                AnimationClip clip = clips[i];
                if (clip == null) { continue; }
                if (clip.name == "SWC_Open")
                {
                    _openLength = Mathf.Max(0.05f, clip.length);
                }
                if (clip.name == "SWC_Flap")
                {
                    _flapLength = Mathf.Max(0.05f, clip.length);
                }
                if (clip.name == "SWC_Close")
                {
                    _closeLength = Mathf.Max(0.05f, clip.length);
                }
            }
        }

        /// <summary>
        /// Loops over names in priority order, then over every skinned renderer and its bones. The
        /// renderer's localToWorld times the inverse bindpose gives the bone's world transform at
        /// bind time, which is then expressed in player-local space. Near-singular matrices are
        /// skipped because Tick inverts the result.
        /// </summary>
        private static bool TryFindChestBindPose(Player player, out Transform bone, out Matrix4x4 bindInPlayer)
        {
            bone = null; bindInPlayer = Matrix4x4.identity;
            SkinnedMeshRenderer[] smrs = player.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int b = 0; b < BonePriority.Length; b++)
            {
                string wanted = BonePriority[b];
                for (int r = 0; r < smrs.Length; r++)
                {
                    SkinnedMeshRenderer smr = smrs[r];
                    if (smr == null || smr.sharedMesh == null) { continue; }
                    Transform[] bones = smr.bones; Matrix4x4[] poses = smr.sharedMesh.bindposes;
                    if (bones == null || poses == null) { continue; }
                    // If the bone and bindpose arrays differ in length, only their common prefix
                    // is checked.
                    int n = Math.Min(bones.Length, poses.Length);
                    for (int i = 0; i < n; i++)
                    {
                        Transform candidate = bones[i];
                        if (candidate == null
                            || !string.Equals(candidate.name, wanted, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (candidate.IsChildOf(_instance != null ? _instance.transform : player.transform)
                            && candidate.name.StartsWith("SWC_", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        Matrix4x4 bindWorld = smr.transform.localToWorldMatrix * poses[i].inverse;
                        Matrix4x4 inPlayer = player.transform.worldToLocalMatrix * bindWorld;
                        if (Mathf.Abs(inPlayer.determinant) < 1e-6f) { continue; }
                        bone = candidate; bindInPlayer = inPlayer; return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the shoulder instances by reflection and records each renderer's first-seen state.
        /// A MageCape skinned mesh, when the cloth bridge is on and Pin25 is not requested, stays
        /// enabled and keeps updating off-screen but is not drawn. Every other renderer is simply
        /// disabled.
        /// </summary>
        private static void HideVanillaCape(Player player)
        {
            VisEquipment visEquipment = player.GetComponent<VisEquipment>();
            if (visEquipment == null || ShoulderInstancesField == null)
            {
                if (!_warnedMissingShoulderList)
                {
                    // Warns only once, even though the scan repeats.
                    _warnedMissingShoulderList = true;
                    _log.LogWarning("SWC Animation: Vanilla-Schultermodelle nicht gefunden.");
                }
                return;
            }
            System.Collections.IEnumerable items =
                ShoulderInstancesField.GetValue(visEquipment) as System.Collections.IEnumerable;
            if (items == null) { return; }
            foreach (object item in items)
            {
                GameObject instance = item as GameObject;
                if (instance == null) { continue; }
                Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null) { continue; }
                    if (!HiddenVanilla.ContainsKey(renderer)) { HiddenVanilla.Add(renderer, renderer.enabled); }
                    SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                    if (skinned != null && !SkywingCapePin25Runtime.Requested
                        && _clothBridgeEnabled != null && _clothBridgeEnabled.Value
                        && skinned.sharedMesh != null
                        && skinned.sharedMesh.name.IndexOf("MageCape",
                            StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (!HiddenVanillaForced.ContainsKey(renderer))
                        {
                            HiddenVanillaForced.Add(renderer, renderer.forceRenderingOff);
                        }
                        if (!VanillaOffscreen.ContainsKey(skinned))
                        {
                            VanillaOffscreen.Add(skinned, skinned.updateWhenOffscreen);
                        }
                        renderer.enabled = true;
                        renderer.forceRenderingOff = true;
                        skinned.updateWhenOffscreen = true;
                    }
                    else
                    {
                        renderer.enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Writes back every recorded value, skipping destroyed renderers, then empties the maps so
        /// a later hide records fresh originals.
        /// </summary>
        private static void RestoreVanillaCape()
        {
            foreach (KeyValuePair<Renderer, bool> pair in HiddenVanilla)
            {
                if (pair.Key != null) { pair.Key.enabled = pair.Value; }
            }
            foreach (KeyValuePair<Renderer, bool> pair in HiddenVanillaForced)
            {
                if (pair.Key != null) { pair.Key.forceRenderingOff = pair.Value; }
            }
            foreach (KeyValuePair<SkinnedMeshRenderer, bool> pair in VanillaOffscreen)
            {
                if (pair.Key != null) { pair.Key.updateWhenOffscreen = pair.Value; }
            }
            HiddenVanilla.Clear();
            HiddenVanillaForced.Clear();
            VanillaOffscreen.Clear();
        }

        /// <summary>
        /// Undoes the pose while the cape transforms still exist, restores the vanilla cape,
        /// disables Pin25, destroys the instance, and resets anchoring and mode to Closed. Each
        /// step checks for null, so it can run when no instance exists.
        /// </summary>
        private static void RemoveInstance()
        {
            ClearRangePose();
            _nextVanillaScan = 0f;
            _shoulderYawBlend = 0f;
            _rangeBonesFound = false;
            _rangeCapeAnchor = null;
            _rangeWingBlend = 0f;
            RangeWingRoots.Clear();
            RangeWingBones.Clear();
            RestoreVanillaCape();
            // Destroy only takes effect at the end of the frame, so Pin25 is disabled at once to
            // stop it from running on the dying instance.
            if (_pin25 != null) { _pin25.enabled = false; }
            _pin25 = null;
            if (_instance != null) { UnityEngine.Object.Destroy(_instance); }
            _instance = null; _animator = null;
            _clothFollower = null;
            _owner = null; _chestBone = null; _chestBindInPlayer = Matrix4x4.identity;
            _boneAnchored = false; _mode = CapeMode.Closed;
        }

        internal static void Shutdown()
        {
            RemoveInstance();
            // Unload(false) frees the bundle but leaves assets already loaded from it in place.
            if (_bundle != null) { _bundle.Unload(false); _bundle = null; _prefab = null; }
        }

        /// <summary>
        /// Closed → Opening → Gliding. NotifyFlap enters Flapping, which returns to Gliding. Any
        /// open mode goes to Closing and then to Closed.
        /// </summary>
        private enum CapeMode { Closed, Opening, Flapping, Gliding, Closing }
    }
}
