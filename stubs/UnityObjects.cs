// Stand-in for UnityEngine's object model and player loop: Object (destroyed objects compare
// as null, Destroy waits for the end of the frame), Instantiate, GameObject, Component,
// Behaviour, MonoBehaviour, Transform, Time, Rigidbody and DefaultExecutionOrderAttribute.
// Frames.Step runs one frame in Unity's order; Frames.Reset clears the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name; }

        public static void Destroy(Object o) { if (o != null) { Frames.PendingDestroy.Add(o); } }

        /// <summary>
        /// Deep-clones the hierarchy with its components, keeping local values, and points every
        /// reference into the original hierarchy (bones, gameObject) at its clone.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = Clone(source, map);
            foreach (Object copy in map.Values) { Remap(copy, map); }
            clone.name = source.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            foreach (Object copy in map.Values.ToList()) { if (copy is Component c) { Frames.Register(c); } }
            return (T)map[original];
        }

        private static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(source.name, false) { layer = source.layer };
            clone.SetActive(source.activeSelf);
            map[source] = clone;
            Transform st = source.transform, ct = clone.transform;
            ct.localPosition = st.localPosition; ct.localRotation = st.localRotation; ct.localScale = st.localScale;
            map[st] = ct;
            foreach (Component c in source.components.Skip(1))
            {
                Component copy = (Component)c.MemberwiseClone();
                copy.gameObject = clone; clone.components.Add(copy); map[c] = copy;
            }
            foreach (Transform child in st.children) { Clone(child.gameObject, map).transform.SetParent(ct, false); }
            return clone;
        }

        private static void Remap(Object copy, Dictionary<Object, Object> map)
        {
            if (!(copy is Component) || copy is Transform) { return; }
            for (Type t = copy.GetType(); t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(copy);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) { f.SetValue(copy, mapped); }
                    else if (value is Transform[] bones)
                    {
                        f.SetValue(copy, bones.Select(b => b != null && map.TryGetValue(b, out Object m) ? (Transform)m : b).ToArray());
                    }
                    else if (value is Array array && array.GetType().GetElementType().IsValueType) { f.SetValue(copy, array.Clone()); }
                }
            }
            ((Component)copy).OnCloned();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, !Frames.Loading) { }
        internal GameObject(string name, bool register)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            if (register) { Frames.Register(transform); }
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        /// <summary>
        /// SetActive only stores the flag in this stub, so a behaviour added while its object was
        /// inactive never gets Awake later. Unity, by contrast, calls OnEnable or OnDisable on the
        /// affected behaviours when an object's active state changes, and calls Awake on those that
        /// have not yet woken.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this; components.Add(c);
            if (inScene) { Frames.Register(c); }
            return c;
        }
        public T GetComponent<T>() { return components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(transform, found, includeInactive);
            return found.ToArray();
        }
        private static void Collect<T>(Transform t, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) { return; }
            found.AddRange(t.gameObject.components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in t.children) { Collect(child, found, includeInactive); }
        }
    }

    public class Component : Object
    {
        internal int serial;
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        /// <summary>Lets a clone drop state that it must not share with its original.</summary>
        internal virtual void OnCloned() { }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;
        internal bool awake;
        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value) { return; }
                enabledValue = value;
                if (awake && !destroyed && gameObject.activeInHierarchy) { Frames.Call(this, value ? "OnEnable" : "OnDisable"); }
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return parentTransform; } }

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }
        public Vector3 lossyScale { get { return parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale); } }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            if (parentTransform != null) { parentTransform.children.Remove(this); }
            parentTransform = newParent;
            if (newParent != null) { newParent.children.Add(this); }
            if (!worldPositionStays) { return; }
            position = p; rotation = r;
            Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
        }
        /// <summary>Finds a direct child, or follows a path of child names split by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) { return null; }
            }
            return t;
        }
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform) { if (t == other) { return true; } }
            return false;
        }
        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformVector(Vector3 v) { return localToWorldMatrix.MultiplyVector(v); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }

        /// <summary>Gravity pulls the body until the ground plane y = 0 stops it.</summary>
        internal void Simulate(float dt)
        {
            // Gravity here is fixed at 9.81, the only ground is the plane y = 0, and the body is
            // stepped once per rendered frame. Unity's Rigidbody uses Physics.gravity, colliders
            // and the fixed timestep.
            Vector3 p = transform.position, v = linearVelocity;
            bool inAir = p.y > 0f || v.y > 0f;
            if (inAir) { v.y -= 9.81f * dt; }
            p += v * dt;
            if (p.y <= 0f) { p.y = 0f; v = inAir ? Vector3.zero : new Vector3(v.x, 0f, v.z); }
            transform.position = p; linearVelocity = v;
        }
    }

    /// <summary>
    /// The player loop. Components of scene objects run in creation order, LateUpdate by
    /// [DefaultExecutionOrder] first; behaviours added during a frame start on the next one.
    /// </summary>
    public static class Frames
    {
        private static readonly List<Component> Live = new List<Component>();
        private static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static int serial;
        /// <summary>True while an asset bundle builds objects that are not in the scene.</summary>
        internal static bool Loading;

        public static void Step(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt; Time.time += dt; Time.unscaledTime += dt;
            Component[] running = Live.ToArray();
            foreach (Rigidbody body in running.OfType<Rigidbody>()) { if (Runs(body)) { body.Simulate(dt); } }
            // Update here ignores DefaultExecutionOrder and runs in registration order, and Start
            // and FixedUpdate are never called. Unity applies execution order to every callback
            // and calls Start before a behaviour's first Update.
            foreach (MonoBehaviour b in running.OfType<MonoBehaviour>()) { if (Runs(b)) { Call(b, "Update"); } }
            foreach (Cloth cloth in running.OfType<Cloth>()) { if (Runs(cloth) && cloth.enabled) { cloth.Simulate(dt); } }
            foreach (Animator animator in running.OfType<Animator>()) { if (Runs(animator)) { animator.Evaluate(dt); } }
            foreach (MonoBehaviour b in running.OfType<MonoBehaviour>().OrderBy(Order).ThenBy(b => b.serial))
            {
                if (Runs(b)) { Call(b, "LateUpdate"); }
            }
            List<Object> doomed = PendingDestroy.ToList();
            PendingDestroy.Clear();
            foreach (Object o in doomed) { DestroyNow(o); }
        }

        /// <summary>Destroys every scene object at once and sets the clock back to zero.</summary>
        public static void Reset()
        {
            foreach (Transform t in Live.OfType<Transform>().Where(t => t.parent == null).ToList()) { DestroyNow(t.gameObject); }
            Live.Clear(); PendingDestroy.Clear();
            // The frame count goes on, so that a button pressed before the reset never fires later.
            Time.time = Time.unscaledTime = Time.deltaTime = 0f;
        }

        internal static void Register(Component c)
        {
            c.serial = ++serial; c.gameObject.inScene = true; Live.Add(c);
            if (c is Behaviour b && c.gameObject.activeInHierarchy)
            {
                b.awake = true; Call(b, "Awake");
                if (b.enabled && !b.destroyed) { Call(b, "OnEnable"); }
            }
        }

        private static bool Runs(Component c)
        {
            return !c.destroyed && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled && b.awake);
        }

        private static int Order(MonoBehaviour b)
        {
            DefaultExecutionOrderAttribute a = b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>();
            return a != null ? a.order : 0;
        }

        /// <summary>Like Unity, an exception in a callback is printed and the frame goes on.</summary>
        internal static void Call(Behaviour b, string method)
        {
            string key = b.GetType().FullName + "." + method;
            if (!Methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = b.GetType(); m == null && t != null; t = t.BaseType)
                {
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Methods[key] = m;
            }
            if (m == null) { return; }
            try { m.Invoke(b, null); }
            catch (TargetInvocationException ex) { Console.WriteLine("[Exception] " + ex.InnerException); }
        }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed) { return; }
            if (o is GameObject go)
            {
                Component[] all = go.GetComponentsInChildren<Component>(true);
                foreach (Behaviour b in all.OfType<Behaviour>().Where(b => b.awake))
                {
                    if (b.enabled && b.gameObject.activeInHierarchy) { Call(b, "OnDisable"); }
                    Call(b, "OnDestroy");
                }
                go.transform.SetParent(null, false);
                foreach (Component c in all) { c.destroyed = c.gameObject.destroyed = true; Live.Remove(c); }
            }
            else if (o is Component c)
            {
                if (c is Behaviour b && b.awake)
                {
                    if (b.enabled && b.gameObject.activeInHierarchy) { Call(b, "OnDisable"); }
                    Call(b, "OnDestroy");
                }
                // Destroying a Transform here removes it from the component list like any other
                // component, while Unity refuses to destroy a Transform and logs an error.
                c.gameObject.components.Remove(c); Live.Remove(c);
            }
            o.destroyed = true;
        }
    }
}
