// Stand-in for the Unity engine (UnityEngine): engine objects, the hierarchy, messages and frames as plain
// data, with no renderer, layout or input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        // Null and destroyed objects both test false, as the engine's do.
        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && !this;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>
        /// This stub destroys at once and sends no OnDisable or OnDestroy. Unity delays destruction
        /// until after the current Update loop and sends those messages.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj)
            {
                obj.OnDestroyObject();
            }
        }

        internal virtual void OnDestroyObject() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        // Copies the whole hierarchy; references to objects inside it are pointed at their copies.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original is Component component ? component.gameObject : original as GameObject;
            if (!source)
            {
                // Unity can also copy other objects, such as a ScriptableObject or a Material.
                // This stub throws for anything that is neither a GameObject nor a component.
                throw new ArgumentException("Instantiate takes a GameObject or a component.");
            }

            var map = new Dictionary<Object, Object>();
            GameObject copy = Cloning.CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            Cloning.CopyFields(map);
            // Held as an asset until it is placed, so it wakes once, where it ends up.
            copy.asset = true;
            copy.transform.SetParent(parent, worldPositionStays);
            copy.asset = false;
            if (!parent)
            {
                copy.Activate();
            }

            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;

        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public bool activeInHierarchy =>
            !destroyed && activeSelf && (transform.parent ? transform.parent.gameObject.activeInHierarchy : !asset);

        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
        {
            foreach (Type type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
            {
                AddComponent(type);
            }
        }

        public GameObject() : this("New Game Object") { }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            live.Add(this);
        }

        // A prefab is an asset: it is never active in the scene and gets no messages; its copies do.
        public GameObject MakePrefab()
        {
            asset = true;
            return this;
        }

        internal void SetActiveQuietly(bool value) => activeSelf = value;

        /// <summary>
        /// Turning an object off sends no OnDisable to it or its children, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (!was)
            {
                Activate();
            }
        }

        // Sends Awake (once) and OnEnable to every component that has just become active.
        internal void Activate()
        {
            if (!activeInHierarchy)
            {
                return;
            }

            foreach (Component component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour.destroyed && components.Contains(behaviour))
                {
                    behaviour.Wake();
                }
            }

            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.Activate();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (!GetComponent(required.type))
                {
                    AddComponent(required.type);
                }
            }

            Component component = Attach(type);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                behaviour.Wake();
            }

            return component;
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            GetComponentsInChildren(typeof(T), includeInactive).OfType<T>().ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            Collect(this, type, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect(GameObject gameObject, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
            {
                return;
            }

            found.AddRange(gameObject.components.Where(type.IsInstanceOfType));
            foreach (Transform child in gameObject.transform.children)
            {
                Collect(child.gameObject, type, includeInactive, found);
            }
        }

        // Takes its children and components with it, and leaves its parent.
        internal override void OnDestroyObject()
        {
            destroyed = true;
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.OnDestroyObject();
            }

            transform.parentTransform?.children.Remove(transform);
            transform.parentTransform = null;
            foreach (Component component in components)
            {
                component.destroyed = true;
            }

            live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroyObject()
        {
            if (this is Transform)
            {
                throw new InvalidOperationException("A Transform goes only with its GameObject.");
            }

            gameObject.components.Remove(this);
            base.OnDestroyObject();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field, so switching it sends no OnEnable or OnDisable. In Unity, enabled
        /// is a property whose change sends them.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] private bool awoken;

        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Messages.Send(this, "Awake");
            }

            if (enabled && !destroyed)
            {
                Messages.Send(this, "OnEnable");
            }
        }

        /// <summary>
        /// This stub runs the coroutine even on an inactive object. Unity refuses to start a
        /// coroutine there and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Frame.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Sends no Awake or OnEnable to the new object, unlike Unity, which sends both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Transform : Component, IEnumerable
    {
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored, because nothing here has a position. A move under an
        /// inactive parent sends no OnDisable, unlike Unity.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!was)
            {
                gameObject.Activate();
            }
        }

        /// <summary>
        /// A root object always reports 0, and SetSiblingIndex leaves it in place. Unity orders
        /// root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => parentTransform ? parentTransform.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (!parentTransform)
            {
                return;
            }

            List<Transform> siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // "a/b/c": each part names a child of the one before.
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.children.FirstOrDefault(child => child.name == part);
                if (!at)
                {
                    return null;
                }
            }

            return at;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform at = this; at; at = at.parentTransform)
            {
                if (at == ancestor)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 anchoredPosition;

        // No layout runs here, so a rect is just its size.
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) => this.type = type;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private double resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal void Step()
        {
            if (Frame.clock.Elapsed.TotalSeconds < resumeAt)
            {
                return;
            }

            done = !routine.MoveNext();
            // Only WaitForSecondsRealtime delays a coroutine. Any other yielded value, such as a
            // Coroutine or a WaitForSeconds, resumes on the next frame, where Unity would wait for
            // it.
            if (!done && routine.Current is WaitForSecondsRealtime wait)
            {
                resumeAt = Frame.clock.Elapsed.TotalSeconds + wait.waitTime;
            }
        }
    }

    public class WaitForSecondsRealtime
    {
        public float waitTime;
        public WaitForSecondsRealtime(float time) => waitTime = time;
    }

    // The host's frame call: Update on active behaviours, then coroutines stepped.
    public static class Frame
    {
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        public static void Run(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                foreach (GameObject gameObject in GameObject.live.ToArray().Where(gameObject => gameObject.activeInHierarchy))
                {
                    foreach (MonoBehaviour behaviour in gameObject.GetComponents<MonoBehaviour>().Where(behaviour => behaviour.enabled))
                    {
                        // No Start or LateUpdate is sent. Unity sends Start before a script's
                        // first Update and LateUpdate after every Update.
                        Messages.Send(behaviour, "Update");
                    }
                }

                // A coroutine stops with its behaviour's object, when that is destroyed or made inactive.
                coroutines.RemoveAll(coroutine => coroutine.done || !coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy);
                foreach (Coroutine coroutine in coroutines.ToArray())
                {
                    coroutine.Step();
                }
            }
        }

        // Ends the scene: every object goes, and with them their coroutines.
        public static void Reset()
        {
            foreach (GameObject gameObject in GameObject.live.ToArray())
            {
                Object.Destroy(gameObject);
            }

            coroutines.Clear();
        }
    }

    // Messages are found by name on the most derived type that declares them, at any access level.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> found = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!found.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type at = type; at != null && method == null; at = at.BaseType)
                {
                    method = at.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, Type.EmptyTypes, null);
                }

                found[(type, message)] = method;
            }

            method?.Invoke(target, null);
        }
    }

    // The engine's copy of a hierarchy: objects, then their serialized fields with references remapped.
    internal static class Cloning
    {
        private static readonly MethodInfo memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform);
            copy.SetActiveQuietly(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components.Where(component => !(component is Transform)))
            {
                map[component] = copy.Attach(component.GetType());
            }

            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }

            return copy;
        }

        internal static void CopyFields(Dictionary<Object, Object> map)
        {
            var plain = new Dictionary<object, object>();
            foreach (var pair in map.Where(pair => pair.Key is Component).ToArray())
            {
                for (Type type = pair.Key.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    CopyDeclared(type, pair.Key, pair.Value, map, plain);
                }
            }
        }

        private static void CopyDeclared(Type type, object from, object to, Dictionary<Object, Object> map, Dictionary<object, object> plain)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Copies every instance field not marked NonSerialized or readonly, including
                // private fields and property backing fields. Unity copies only public fields and
                // those marked SerializeField.
                if (!field.IsNotSerialized && !field.IsInitOnly)
                {
                    field.SetValue(to, Copy(field.GetValue(from), map, plain));
                }
            }
        }

        private static object Copy(object value, Dictionary<Object, Object> map, Dictionary<object, object> plain)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object obj:
                    return map.TryGetValue(obj, out Object copy) ? copy : obj;
                case string _:
                case Type _:
                // A delegate is shared with the copy. Unity does not serialize delegates, so its
                // copy does not carry them over.
                case Delegate _:
                    return value;
                case Array array:
                    Array arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        arrayCopy.SetValue(Copy(array.GetValue(i), map, plain), i);
                    }

                    return arrayCopy;
            }

            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum)
            {
                return value;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(Copy(item, map, plain));
                }

                return list;
            }

            // Other System objects, such as a Dictionary, are shared with the original here. Unity
            // does not serialize them, so its copy does not carry them over.
            if (type.Namespace?.StartsWith("System", StringComparison.Ordinal) == true)
            {
                return value;
            }

            // A plain serializable object is copied by value, as the engine serializes it.
            if (plain.TryGetValue(value, out object done))
            {
                return done;
            }

            object clone = memberwiseClone.Invoke(value, null);
            if (!type.IsValueType)
            {
                plain[value] = clone;
            }

            for (Type at = type; at != null && at != typeof(object) && at != typeof(ValueType); at = at.BaseType)
            {
                foreach (FieldInfo field in at.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    field.SetValue(clone, field.IsNotSerialized ? null : Copy(field.GetValue(value), map, plain));
                }
            }

            return clone;
        }
    }
}
