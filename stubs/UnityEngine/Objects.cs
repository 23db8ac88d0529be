// Stand-in for the Unity engine's scene objects: Object, GameObject, Component, Transform,
// MonoBehaviour and ScriptableObject. It sends Awake, OnEnable, OnDisable and OnDestroy as the
// engine does, and holds the attributes that the module's classes and fields carry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// As in the engine, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.ToArray().Where(e => e.activeInHierarchy).SelectMany(e => e.GetComponents<T>()).ToArray();

        /// <summary>
        /// Clones the hierarchy with its components; references inside it point at the clones.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            // The clone keeps the original's name, where Unity appends "(Clone)".
            // instantiateInWorldSpace is ignored. Only MonoBehaviours are copied, with a fresh
            // Transform, while Unity copies every component.
            var clones = new Dictionary<Object, Object>();
            var clone = original.CloneHierarchy(clones);
            foreach (var behaviour in clones.Values.OfType<MonoBehaviour>())
            {
                for (var type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(behaviour) is Object target && clones.TryGetValue(target, out var mapped))
                            field.SetValue(behaviour, mapped);
                    }
                }
            }

            clone.transform.parent = parent;
            return clone;
        }

        /// <summary>
        /// Destroys at once, not at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
                gameObject.DestroyHierarchy();
            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// The scene: every GameObject not destroyed yet.
        /// </summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            Live.Add(this);
        }

        public Transform transform { get; }

        public bool activeInHierarchy =>
            _activeSelf && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            SendActivationMessages();
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        public void SetActive(bool value)
        {
            _activeSelf = value;
            SendActivationMessages();
        }

        /// <summary>
        /// Awake on a behaviour's first activation, OnEnable when it becomes active in the
        /// hierarchy and OnDisable when it stops being so, down the whole hierarchy.
        /// </summary>
        internal void SendActivationMessages()
        {
            var active = activeInHierarchy;
            foreach (var behaviour in _components.OfType<MonoBehaviour>().ToArray())
            {
                if (active && !behaviour.Awoken)
                {
                    behaviour.Awoken = true;
                    behaviour.SendMessage("Awake");
                }

                if (active != behaviour.Enabled)
                {
                    behaviour.Enabled = active;
                    behaviour.SendMessage(active ? "OnEnable" : "OnDisable");
                }
            }

            foreach (var child in transform.Children.ToArray())
                child.gameObject.SendActivationMessages();
        }

        internal void DestroyHierarchy()
        {
            foreach (var child in transform.Children.ToArray())
                child.gameObject.DestroyHierarchy();
            SetActive(false);
            foreach (var component in _components)
            {
                if (component is MonoBehaviour { Awoken: true } behaviour)
                    behaviour.SendMessage("OnDestroy");
                component.destroyed = true;
            }

            transform.Attach(null);
            Live.Remove(this);
            destroyed = true;
        }

        internal GameObject CloneHierarchy(Dictionary<Object, Object> clones)
        {
            var clone = new GameObject(name) { _activeSelf = _activeSelf };
            clones[this] = clone;
            clones[transform] = clone.transform;
            foreach (var behaviour in _components.OfType<MonoBehaviour>())
            {
                var copy = behaviour.CloneTo(clone);
                clone._components.Add(copy);
                clones[behaviour] = copy;
            }

            foreach (var child in transform.Children)
                child.gameObject.CloneHierarchy(clones).transform.Attach(clone.transform);
            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Transform parent
        {
            get => _parent;
            set
            {
                Attach(value);
                gameObject.SendActivationMessages();
            }
        }

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        internal void Attach(Transform parent)
        {
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool Awoken;
        internal bool Enabled;

        /// <summary>
        /// Calls the named message method, public or not; like the engine, an exception in it is
        /// logged and does not reach the caller.
        /// </summary>
        internal void SendMessage(string methodName)
        {
            try
            {
                GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        internal MonoBehaviour CloneTo(GameObject clone)
        {
            // MemberwiseClone lets the copy share any list or array with the original, where
            // Unity's Instantiate gives the copy its own serialized collections.
            var copy = (MonoBehaviour)MemberwiseClone();
            copy.gameObject = clone;
            copy.Awoken = copy.Enabled = false;
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent here, while Unity calls both on a ScriptableObject it
        /// creates.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public sealed class SpaceAttribute : Attribute
    {
        public SpaceAttribute(float height)
        {
        }
    }

    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }
}

namespace UnityEngine.Serialization
{
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName)
        {
        }
    }
}
