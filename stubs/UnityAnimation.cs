// Stand-in for UnityEngine's Animator, RuntimeAnimatorController and AnimationClip. A clip holds
// constant values (local rotations of transforms and blend-shape weights of renderers, found by
// path under the animator); every frame the animator writes its state's clip, crossfading from
// the values it wrote last.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public sealed class AnimationClip : Object
    {
        internal readonly Dictionary<string, Quaternion> Rotations = new Dictionary<string, Quaternion>();
        /// <summary>Keyed "path|blend shape name".</summary>
        internal readonly Dictionary<string, float> Weights = new Dictionary<string, float>();
        public float length { get; set; }
        public void SetRotation(string path, Quaternion value) { Rotations[path] = value; }
        public void SetBlendShapeWeight(string path, string shape, float value) { Weights[path + "|" + shape] = value; }
    }

    public sealed class RuntimeAnimatorController : Object
    {
        internal readonly Dictionary<int, AnimationClip> States = new Dictionary<int, AnimationClip>();
        internal readonly List<string> StateNames = new List<string>();
        public AnimationClip[] animationClips { get { return States.Values.Distinct().ToArray(); } }
        public void AddState(string fullPath, AnimationClip clip) { States[Animator.StringToHash(fullPath)] = clip; StateNames.Add(fullPath); }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public bool IsName(string stateName) { return Animator.StringToHash(stateName) == fullPathHash; }
    }

    public sealed class Animator : Behaviour
    {
        private Dictionary<string, Quaternion> wroteRotations = new Dictionary<string, Quaternion>(), fromRotations = new Dictionary<string, Quaternion>();
        private Dictionary<string, float> wroteWeights = new Dictionary<string, float>(), fromWeights = new Dictionary<string, float>();
        private int state;
        private float fadeDuration, fadeElapsed;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        /// <summary>FNV-1a over the UTF-8 bytes: any fixed 32-bit hash serves.</summary>
        public static int StringToHash(string text)
        {
            uint h = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(text)) { h = (h ^ b) * 16777619; }
            return (int)h;
        }
        public bool HasState(int layer, int stateHash)
        {
            return layer == 0 && runtimeAnimatorController != null && runtimeAnimatorController.States.ContainsKey(stateHash);
        }
        public void Play(int stateHash, int layer, float normalizedTime) { state = stateHash; fadeDuration = fadeElapsed = 0f; }
        public void CrossFadeInFixedTime(int stateHash, float fixedTransitionDuration, int layer, float fixedTimeOffset)
        {
            fromRotations = new Dictionary<string, Quaternion>(wroteRotations);
            fromWeights = new Dictionary<string, float>(wroteWeights);
            state = stateHash; fadeDuration = fixedTransitionDuration; fadeElapsed = 0f;
        }
        public bool IsInTransition(int layer) { return fadeElapsed < fadeDuration; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) { return new AnimatorStateInfo { fullPathHash = state }; }

        internal void Evaluate(float dt)
        {
            if (runtimeAnimatorController == null || !runtimeAnimatorController.States.TryGetValue(state, out AnimationClip clip)) { return; }
            fadeElapsed = Mathf.Min(fadeElapsed + dt, fadeDuration);
            float t = fadeDuration > 0f ? fadeElapsed / fadeDuration : 1f;
            foreach (KeyValuePair<string, Quaternion> pair in clip.Rotations)
            {
                Transform target = pair.Key.Length == 0 ? transform : transform.Find(pair.Key);
                if (target == null) { continue; }
                Quaternion value = fromRotations.TryGetValue(pair.Key, out Quaternion from) ? Quaternion.Slerp(from, pair.Value, t) : pair.Value;
                target.localRotation = wroteRotations[pair.Key] = value;
            }
            foreach (KeyValuePair<string, float> pair in clip.Weights)
            {
                string[] parts = pair.Key.Split('|');
                Transform target = parts[0].Length == 0 ? transform : transform.Find(parts[0]);
                SkinnedMeshRenderer skin = target != null ? target.GetComponent<SkinnedMeshRenderer>() : null;
                int index = skin != null && skin.sharedMesh != null ? skin.sharedMesh.GetBlendShapeIndex(parts[1]) : -1;
                if (index < 0) { continue; }
                float value = fromWeights.TryGetValue(pair.Key, out float from) ? Mathf.Lerp(from, pair.Value, t) : pair.Value;
                skin.SetBlendShapeWeight(index, wroteWeights[pair.Key] = value);
            }
        }

        internal override void OnCloned()
        {
            wroteRotations = new Dictionary<string, Quaternion>(); fromRotations = new Dictionary<string, Quaternion>();
            wroteWeights = new Dictionary<string, float>(); fromWeights = new Dictionary<string, float>();
        }
    }
}
