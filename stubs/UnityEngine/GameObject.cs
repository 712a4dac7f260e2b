// Stand-in for the Unity engine (UnityEngine): GameObject with its components, layer, active state and scene.
// Plain behaviour so the plug-in's code runs here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset, activeValue = true;
        internal SceneManagement.Scene sceneValue;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        public SceneManagement.Scene scene => transform.root.go.sceneValue;
        public bool activeInHierarchy => activeValue && (transform.parentT == null || transform.parentT.go.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == activeValue) return;
            activeValue = value;
            Engine.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && components.Any(c => componentType.IsInstanceOfType(c)))
            {
                Debug.LogWarning(name + " already has a " + componentType.Name + ", and takes only one.");
                return null;
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.go = this;
            components.Add(component);
            if (component is MonoBehaviour b && !isAsset) { Engine.Register(b); Engine.Refresh(b); }
            return component;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() { foreach (var c in components) if (c is T x) return x; return default; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(includeInactive, list);
            return list.ToArray();
        }
        void Collect<T>(bool all, List<T> list)
        {
            foreach (var c in components) if (c is T x) list.Add(x);
            foreach (var child in transform.children) if (all || child.go.activeValue) child.go.Collect(all, list);
        }
    }
}
