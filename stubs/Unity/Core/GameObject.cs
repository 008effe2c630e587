// Stand-in for Unity's GameObject: components, activation (Awake/OnEnable/OnDisable) and component look-ups.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Every live GameObject (scene and asset), in creation order.
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        // Set on the root of an asset hierarchy (AssetBundle prefabs): such objects are not in the scene.
        internal bool isAssetRoot;
        bool m_Active = true;

        /// <summary>
        /// This is the only constructor in this stub. Unity also has a parameterless one and one
        /// that takes component types to add.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            all.Add(this);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is kept in this stub. Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf { get => m_Active; internal set => m_Active = value; }
        public bool activeInHierarchy => m_Active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool InScene => !transform.root.gameObject.isAssetRoot;

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            m_Active = value;
            RefreshState();
        }

        // Brings every MonoBehaviour of this subtree in line with its activation (Awake, OnEnable, OnDisable).
        internal void RefreshState()
        {
            foreach (var c in components.ToArray()) if (c is MonoBehaviour b && !b.destroyed) b.Refresh();
            foreach (var child in transform.children.ToArray()) if (!child.destroyed) child.gameObject.RefreshState();
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) EngineLoop.Register(b);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) throw new ArgumentException("A GameObject already has a Transform.");
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b) b.Refresh();
            return c;
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in components) if (type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() { var list = new List<T>(); foreach (var c in components) if (c is T t) list.Add(t); return list.ToArray(); }

        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(list, type, includeInactive, true);
            return list.Count > 0 ? list[0] : null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(list, typeof(T), includeInactive, false);
            return list.ConvertAll(c => (T)(object)c).ToArray();
        }

        // Depth-first, this object first; inactive objects are skipped unless includeInactive.
        void Collect(List<Component> list, Type type, bool includeInactive, bool first)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components) if (type.IsInstanceOfType(c)) { list.Add(c); if (first) return; }
            foreach (var child in transform.children) { child.gameObject.Collect(list, type, includeInactive, first); if (first && list.Count > 0) return; }
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            var tree = new List<GameObject>();
            void Gather(GameObject g) { tree.Add(g); foreach (var child in g.transform.children) Gather(child.gameObject); }
            Gather(this);
            // OnDisable for the whole tree, then OnDestroy, as when Unity tears a hierarchy down.
            foreach (var g in tree) foreach (var c in g.components.ToArray()) if (c is MonoBehaviour b) b.Disable();
            foreach (var g in tree) foreach (var c in g.components.ToArray()) if (c is MonoBehaviour b) b.Destroyed();
            foreach (var g in tree)
            {
                foreach (var c in g.components) c.destroyed = true;
                g.destroyed = true;
                all.Remove(g);
            }
            transform.SetParentRaw(null);
        }
    }
}
