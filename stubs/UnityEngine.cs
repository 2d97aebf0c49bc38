// Plain stand-in for the Unity engine: objects, components, transforms, the frame loop and a flat-ground physics.
// It lets HearthBird's code run outside Unity; it is not Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#pragma warning disable CS0660, CS0661
namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static T Instantiate<T>(T original, Transform parent = null, bool instantiateInWorldSpace = false) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject copy = source.Copy(parent);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.components[source.components.IndexOf((Component)(Object)original)];
        }
        public static void Destroy(Object obj, float delay = 0f)
        {
            // With no delay, this stub destroys at once and calls OnDestroy immediately. Unity
            // defers the destruction to the end of the current frame.
            if (delay > 0f) Engine.pending.Add((obj, Time.time + delay)); else DestroyImmediate(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.Remove();
            else if (obj is Component c && c is not Transform) { c.gameObject.components.Remove(c); c.Removed(); }
            else obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        public bool activeSelf { get; private set; } = true;
        public int layer;
        public Transform transform { get; private set; }
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components) if (type != typeof(RectTransform)) AddComponent(type);
        }
        public Component AddComponent(Type type)
        {
            // This stub calls Awake at once, even on an inactive object, and never calls OnEnable
            // or Start. Unity waits until the object is first active and calls both.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is ParticleSystem) AddComponent(typeof(ParticleSystemRenderer));
            Engine.Call(component, "Awake");
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        internal IEnumerable<GameObject> Tree(bool includeInactive = true) =>
            includeInactive || activeInHierarchy ? transform.children.SelectMany(c => c.gameObject.Tree(includeInactive)).Prepend(this) : [];
        public void SetActive(bool value) => activeSelf = value;
        internal GameObject Copy(Transform parent)
        {
            // Copies keep the source's name, and their components get no Awake here. Unity's
            // Instantiate appends "(Clone)" to the name and runs Awake on an active copy.
            var copy = new GameObject(name) { activeSelf = activeSelf, layer = layer };
            copy.components.Clear();
            foreach (Component c in components)
            {
                var clone = (Component)c.Clone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            copy.transform = (Transform)copy.components[components.IndexOf(transform)];
            copy.transform.children = new();
            copy.transform.parent = null;
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Copy(copy.transform);
            return copy;
        }
        internal void Remove()
        {
            foreach (GameObject go in Tree().Reverse().ToList())
            {
                foreach (Component c in go.components) c.Removed();
                go.destroyed = true;
                all.Remove(go);
            }
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal virtual object Clone() => MemberwiseClone();
        internal void Removed()
        {
            if (destroyed) return;
            destroyed = true;
            Engine.Call(this, "OnDestroy");
        }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> children = new();
        public Transform parent { get; internal set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Vector3 position
        {
            get => parent ? parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition) : localPosition;
            set => localPosition = parent ? Quaternion.Inverse(parent.rotation) * (value - parent.position) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformVector(Vector3 vector) => rotation * Vector3.Scale(lossyScale, vector);
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            Vector3 world = position;
            Quaternion turn = rotation;
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
            if (worldPositionStays) { position = world; rotation = turn; }
        }
        public bool IsChildOf(Transform other) => this == other || (parent && parent.IsChildOf(other));
        public int GetSiblingIndex() => parent ? parent.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (!parent) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition;
        /// <summary>
        /// Size comes from sizeDelta alone here. In Unity that holds only when anchorMin equals
        /// anchorMax.
        /// </summary>
        public Rect rect => new() { width = sizeDelta.x, height = sizeDelta.y };
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta.x = size; else sizeDelta.y = size;
        }
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime = Engine.Step;
    }

    /// <summary>The engine's part, for host/: the frame loop, the physics step over a flat ground at height 0, and a reset between sessions.</summary>
    public static class Engine
    {
        public const float Step = .02f, Gravity = -9.81f;
        internal static readonly List<(Object obj, float at)> pending = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        internal static void Call(Component component, string method)
        {
            Type type = component.GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo info))
                methods[(type, method)] = info = component is MonoBehaviour
                    ? type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) : null;
            info?.Invoke(component, null);
        }

        static void Each(string method)
        {
            foreach (GameObject go in GameObject.all.ToArray())
                if (go && go.activeInHierarchy)
                    foreach (Component c in go.components.ToArray())
                        if (c && c is MonoBehaviour { enabled: true } && go.activeInHierarchy) Call(c, method);
        }

        /// <summary>
        /// Each frame here runs exactly one FixedUpdate, with deltaTime equal to Step. Unity runs
        /// zero or more fixed steps per frame, timed by fixedDeltaTime.
        /// </summary>
        public static void Frame()
        {
            Time.deltaTime = Step; Time.time += Step; Time.unscaledTime += Step;
            Each("FixedUpdate");
            foreach (Rigidbody body in GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Rigidbody>()).ToArray())
            {
                if (body.useGravity) body.linearVelocity.y += Gravity * Step;
                Vector3 next = body.position + body.linearVelocity * Step;
                // In this stub, bodies meet only the ground plane at height 0, which zeroes
                // downward speed and keeps sideways speed. Unity collides bodies with every
                // collider.
                if (next.y <= 0f) { next.y = 0f; body.linearVelocity.y = Math.Max(0f, body.linearVelocity.y); }
                body.position = next;
            }
            Each("Update");
            Each("LateUpdate");
            foreach (var due in pending.Where(p => p.at <= Time.time).ToArray()) { pending.Remove(due); Object.DestroyImmediate(due.obj); }
        }

        public static void Reset()
        {
            foreach (GameObject go in GameObject.all.ToArray()) if (go && !go.transform.parent) go.Remove();
            GameObject.all.Clear(); pending.Clear();
            Time.time = Time.unscaledTime = 0f;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic }
    public struct RaycastHit { public Vector3 normal; public float distance; }

    public static class Physics
    {
        // Nothing stands above the flat ground, so no collider overlaps a capsule.
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction query) => 0;
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;
        public static bool GetIgnoreCollision(Collider a, Collider b) => false;
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public bool useGravity = true;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
        public bool SweepTest(Vector3 direction, out RaycastHit hit, float maxDistance, QueryTriggerInteraction query)
        {
            // Only the ground plane is swept, from the body's position rather than its colliders'
            // shapes, and the query argument is ignored. Unity sweeps the attached colliders
            // against the scene.
            float distance = direction.y < 0f ? position.y / -direction.normalized.y : float.PositiveInfinity;
            hit = new RaycastHit { normal = Vector3.up, distance = distance };
            return distance <= maxDistance;
        }
    }

    /// <summary>
    /// This stub searches only the same GameObject. Unity's attachedRigidbody also finds a
    /// Rigidbody on a parent.
    /// </summary>
    public class Collider : Component { public Rigidbody attachedRigidbody => GetComponent<Rigidbody>(); }
    public sealed class CapsuleCollider : Collider { public float radius = .5f, height = 2f; public Vector3 center; public int direction = 1; }
    public class Renderer : Component { public bool forceRenderingOff; public Material sharedMaterial; }
    public sealed class Light : Behaviour { }
    public sealed class AudioSource : Behaviour { }
    public sealed class Material : Object { }
    public sealed class Sprite : Object { }
    public enum KeyCode { None }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        /// <summary>
        /// string.GetHashCode differs from Unity's Animator.StringToHash and changes between runs
        /// on .NET, so these hashes match no Unity parameter ID.
        /// </summary>
        public int nameHash => name.GetHashCode();
    }
    public sealed class Animator : Behaviour
    {
        public AnimatorControllerParameter[] parameters = [];
        Dictionary<int, bool> bools = new();
        internal override object Clone() { var copy = (Animator)MemberwiseClone(); copy.bools = new(bools); return copy; }
        public void SetBool(int id, bool value) => bools[id] = value;
    }
}
