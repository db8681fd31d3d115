/*
 * Stand-in for the Unity engine's object model (a plain stand-in, not the engine): objects, game
 * objects with their components and hierarchy, Awake and OnDestroy, Instantiate with references
 * pointed into the copy, and a frame step (Engine.Step) that calls FixedUpdate, moves rigidbodies,
 * then calls Update and LateUpdate on enabled behaviours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object target) => target is { destroyed: false };

        public static void DestroyImmediate(Object target)
        {
            if (target is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                gameObject.Destroy();
            }
            else if (target is Component component)
            {
                component.gameObject.components.Remove(component);
                component.Destroy();
            }
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = Copy(original, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Wake();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = Copy(original, parent);
            copy.Wake();
            return copy;
        }

        /// <summary>
        /// Copies the hierarchy, then every component's fields but [NonSerialized] ones, pointing
        /// references to objects of the copied hierarchy at their copies. The copy is not woken.
        /// </summary>
        private static GameObject Copy(GameObject original, Transform parent)
        {
            var copies = new Dictionary<Object, Object>();
            var copy = original.CopyTree(parent, copies);
            copy.name = original.name + "(Clone)";
            foreach (var (source, target) in copies.Where(pair => pair.Key is Component and not Transform))
            {
                for (var type = source.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsDefined(typeof(NonSerializedAttribute))) continue;
                        var value = field.GetValue(source);
                        // Values that are not Objects, lists included, are shared by reference
                        // between the original and the copy here, and private fields are copied
                        // whether serialized or not; Unity copies only serialized fields, builds
                        // new lists and remaps the Object references inside them too.
                        field.SetValue(target, value is Object reference &&
                            copies.TryGetValue(reference, out var mapped) ? mapped : value);
                    }
                }
            }
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { owner = this });
        }

        public int layer { get; set; }
        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is not { } parent || parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Attach(typeof(T));
            if (activeInHierarchy) component.Wake();
            return component;
        }

        private Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(node => node.components.OfType<T>()).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every primitive gets only a MeshRenderer and a BoxCollider here; Unity also adds a
            // MeshFilter and gives a sphere a SphereCollider, a capsule or cylinder a
            // CapsuleCollider, and a plane or quad a MeshCollider.
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }

        /// <summary>This object and its descendants, depth first, skipping inactive children unless asked.</summary>
        internal IEnumerable<GameObject> Tree(bool includeInactive = true) =>
            new[] { this }.Concat(transform.children.Where(child => includeInactive || child.gameObject.active)
                .SelectMany(child => child.gameObject.Tree(includeInactive)));

        /// <summary>Awakes every component not yet awake, root first and components in order, when active.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var component in Tree(false).SelectMany(node => node.components).ToList())
            {
                component.Wake();
            }
        }

        internal void Destroy()
        {
            foreach (var component in Tree().SelectMany(node => node.components).ToList())
            {
                component.Destroy();
            }
            foreach (var node in Tree().ToList()) node.destroyed = true;
        }

        internal GameObject CopyTree(Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name) { layer = layer, active = active };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            copies[this] = copy;
            copies[transform] = copy.transform;
            foreach (var component in components.Skip(1))
            {
                copies[component] = copy.Attach(component.GetType());
            }
            foreach (var child in transform.children.ToList())
            {
                child.gameObject.CopyTree(copy.transform, copies);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        private bool awake;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (var node = transform; node; node = node.parent)
            {
                if (node.TryGetComponent(out T component)) return component;
            }
            return default;
        }

        internal void Wake()
        {
            if (awake || destroyed) return;
            awake = true;
            Engine.live.Add(this);
            // Only Awake is sent on waking; OnEnable and Start, which Unity also calls, never run
            // in this stub.
            Engine.Call(this, "Awake");
        }

        internal void Destroy()
        {
            if (destroyed) return;
            if (awake) Engine.Call(this, "OnDestroy");
            Engine.live.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>Keeps the local position, rotation and scale (worldPositionStays false).</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and the local values are always kept, so a call with
            // true can move the object in the world, unlike in Unity.
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Transform Find(string path)
        {
            var node = this;
            foreach (var part in path.Split('/'))
            {
                node = node?.children.FirstOrDefault(child => child.name == part);
            }
            return node;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent ? parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = (parent ? parent.InverseTransformPoint(point) : point) - localPosition;
            local = Quaternion.Inverse(localRotation) * local;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            localRotation = relativeTo == Space.Self
                ? localRotation * Quaternion.AngleAxis(angle, axis)
                : Quaternion.AngleAxis(angle, axis) * localRotation;
        }
    }

    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    /// <summary>
    /// In Unity graphicsDeviceType is read-only and reports the real device; this stub lets the
    /// host set it.
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>Host setting: Null runs the game as a headless server would.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    /// <summary>
    /// The engine's player loop: Step runs one frame of DeltaTime seconds over every awake
    /// component of an active object.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Component> live = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        public static float DeltaTime { get; set; } = 0.02f;

        /// <summary>Forgets every awake component, so a new world starts with none.</summary>
        public static void Reset() => live.Clear();

        public static void Step()
        {
            // Each frame runs exactly one FixedUpdate and one physics move of DeltaTime, with no
            // gravity, drag or collisions, whereas Unity may run zero or several fixed steps per
            // frame.
            Broadcast("FixedUpdate");
            foreach (var body in Running().OfType<Rigidbody>())
            {
                body.transform.position += body.linearVelocity * DeltaTime;
                var spin = body.angularVelocity;
                if (spin.sqrMagnitude > 0f)
                {
                    body.transform.rotation = Quaternion.AngleAxis(
                        spin.magnitude * DeltaTime * Mathf.Rad2Deg, spin) * body.transform.rotation;
                }
            }
            Broadcast("Update");
            Broadcast("LateUpdate");
        }

        private static List<Component> Running() =>
            live.Where(component => component.gameObject.activeInHierarchy &&
                component is not Behaviour { enabled: false }).ToList();

        private static void Broadcast(string message)
        {
            foreach (var component in Running().OfType<MonoBehaviour>())
            {
                if (component) Call(component, message);
            }
        }

        internal static void Call(Component component, string message)
        {
            var key = (component.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = key.Item1; method == null && type != null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }
                messages[key] = method;
            }
            method?.Invoke(component, null);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
