// Stand-in for the Unity engine, written for this project: a scene object holding components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeepOnLoad;
        private bool _activeSelf = true;
        private readonly HashSet<Type> _adding = new HashSet<Type>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Runtime.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
                AddComponent(type);
        }

        public Transform transform { get; private set; }

        public string tag { get; set; } = "Untagged";

        public int layer { get; set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
            => _activeSelf && !IsDestroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Sets the flag without running any script message, while a copy is put together.</summary>
        internal void SetActiveQuietly(bool value) => _activeSelf = value;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            Runtime.RefreshHierarchy(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Two components may require each other: the one being added counts as present.
            _adding.Add(type);
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in require.Types)
                {
                    if (needed != null && !_adding.Contains(needed) && GetComponent(needed) == null) AddComponent(needed);
                }
            }

            _adding.Remove(type);

            var component = (Component)Activator.CreateInstance(type, true);
            if (component is Transform replacement)
            {
                // A transform of a derived kind (a UI rect) takes the place of the plain one.
                replacement.CopyFrom(transform);
                Components[Components.IndexOf(transform)] = replacement;
                replacement.gameObject = this;
                transform = replacement;
                return replacement;
            }

            Attach(component);
            Runtime.OnComponentAdded(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components)
            {
                if (!c.IsDestroyed && type.IsInstanceOfType(c)) return c;
            }

            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (T found in transform.GetComponentsInTree<T>(includeInactive))
                return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => transform.GetComponentsInTree<T>(includeInactive).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

        /// <summary>The object of that name; a name with '/' is a path, its last parts the object and its parents.</summary>
        public static GameObject Find(string name)
        {
            string[] path = name.Split('/');
            foreach (Object o in Runtime.LiveObjects(typeof(GameObject)))
            {
                int part = path.Length - 1;
                for (Transform t = ((GameObject)o).transform; part >= 0 && t != null && t.name == path[part]; t = t.parent) part--;
                if (part < 0) return (GameObject)o;
            }

            return null;
        }
    }
}
