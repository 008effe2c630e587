// Stand-in for Unity's Object: identity, destroyed-aware equality, Destroy, Instantiate and FindObjectsOfType.
// Hook for engine components (other stand-in files): Instantiate copies each component with
//   internal virtual void Component.CopyFrom(Component source, Func<Object, Object> remap)
// Default: MonoBehaviours copy serialized fields (public or [SerializeField], not [NonSerialized], of serializable
// types); other components (engine data classes) copy EVERY instance field declared below Component except
// [NonSerialized] ones. Object references go through remap (inside the copied hierarchy -> the copy, else shared);
// arrays, lists, dictionaries and plain classes are deep-copied. Override CopyFrom only for special needs.
// Non-component Objects (Mesh, Material...) passed to Instantiate are cloned field by field the same way.
// Asset hierarchies: set `isAssetRoot` on the root GameObject right after creating it, and parent children
// before adding components; asset objects get no messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        string m_Name = "";

        public virtual string name { get => m_Name; set => m_Name = value; }
        public int GetInstanceID() => id;
        internal int Serial => id;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object exists) => !Dead(exists);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Queued; EngineLoop destroys at the end of the current (or next) frame.
        public static void Destroy(Object obj) { if (!Dead(obj)) EngineLoop.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj.destroyed = true;
        }

        /// <summary>
        /// There is no overload taking includeInactive in this stub, though Unity has one, so
        /// inactive objects can never be found this way.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (go.destroyed || !go.InScene || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        /// <summary>
        /// Only these two overloads exist in this stub. Unity also has overloads that take a
        /// position and rotation, and one with a flag to keep world space under the parent.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

        static Object Clone(Object original, Transform parent)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Copier.Clone(original, o => o, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
                copy.name = original.name + "(Clone)";
                copy.id = ++nextId;
                copy.destroyed = false;
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            var pairs = new List<(Component, Component)>();
            foreach (var entry in map) if (entry.Key is Component c && !(c is Transform)) pairs.Add((c, (Component)entry.Value));
            Func<Object, Object> remap = o => o is object && map.TryGetValue(o, out var m) ? m : o;
            foreach (var (from, to) in pairs) to.CopyFrom(from, remap);
            var t = root.transform;
            if (parent != null) t.SetParentRaw(parent);
            else { t.localPosition = source.transform.position; t.localRotation = source.transform.rotation; }
            root.isAssetRoot = false;
            root.RefreshState();
            return map[original];
        }

        // Builds the copy without messages (the root is an asset until complete).
        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, isAssetRoot = true };
            go.activeSelf = source.activeSelf;
            map[source] = go;
            map[source.transform] = go.transform;
            var st = source.transform;
            go.transform.localPosition = st.localPosition; go.transform.localRotation = st.localRotation; go.transform.localScale = st.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (var child in st.children)
            {
                var cc = CopyTree(child.gameObject, map);
                cc.isAssetRoot = false;
                cc.transform.SetParentRaw(go.transform);
            }
            return go;
        }
    }

    // Field copying for Instantiate (see the hook note at the top of this file).
    static class Copier
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> serialized = new Dictionary<Type, FieldInfo[]>(), all = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Fields(Type type, Type stop, bool serializedOnly)
        {
            var cache = serializedOnly ? serialized : all;
            lock (cache)
            {
                if (cache.TryGetValue(type, out var list)) return list;
                var fields = new List<FieldInfo>();
                for (var t = type; t != null && t != stop && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(Declared))
                        if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(f.FieldType)
                            && (!serializedOnly || (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))))
                            fields.Add(f);
                return cache[type] = fields.ToArray();
            }
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && Serializable(t.GetElementType());
            // The element type is checked by the same rules, so List<List<int>> or List<int[]>
            // passes here. Unity does not serialize such nested containers. Arrays of arrays are
            // refused above.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsAbstract || t.IsInterface || (t.Namespace ?? "").StartsWith("System")) return false;
            return (t.IsValueType && t.Namespace == "UnityEngine") || t.IsDefined(typeof(SerializableAttribute), false);
        }

        // MonoBehaviour (and [Serializable] classes inside it): Unity's serialization rules.
        internal static void CopySerialized(object from, object to, Type stop, Func<Object, Object> remap, int depth)
        {
            foreach (var f in Fields(from.GetType(), stop, true)) f.SetValue(to, CopySerializedValue(f.GetValue(from), remap, depth));
        }

        static object CopySerializedValue(object v, Func<Object, Object> remap, int depth)
        {
            // A null field of a plain [Serializable] class stays null in the copy. Unity's
            // serializer does not keep null for such classes and gives the clone a new default
            // instance.
            if (v == null) return null;
            if (v is Object o) return remap(o);
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || (t.IsValueType && t.Namespace == "UnityEngine")) return v;
            if (depth > 10) return null;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (var i = 0; i < a.Length; i++) copy.SetValue(CopySerializedValue(a.GetValue(i), remap, depth + 1), i);
                return copy;
            }
            if (v is IList list)
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (var item in list) copy.Add(CopySerializedValue(item, remap, depth + 1));
                return copy;
            }
            var made = New(t);
            CopySerialized(v, made, null, remap, depth + 1);
            return made;
        }

        static object New(Type t) => t.IsValueType || t.GetConstructor(Declared & ~BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        // Engine components and plain Objects: every field, deep.
        internal static void CopyFields(object from, object to, Func<Object, Object> remap, Dictionary<object, object> seen)
        {
            foreach (var f in Fields(from.GetType(), null, false)) f.SetValue(to, CopyAll(f.GetValue(from), remap, seen));
        }

        internal static object CopyAll(object v, Func<Object, Object> remap, Dictionary<object, object> seen)
        {
            if (v == null) return null;
            if (v is Object o) return remap(o);
            var t = v.GetType();
            if (t.IsValueType || v is string || v is Delegate || v is Type) return v;
            if (seen.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var arr = Array.CreateInstance(t.GetElementType(), a.Length);
                seen[v] = arr;
                for (var i = 0; i < a.Length; i++) arr.SetValue(CopyAll(a.GetValue(i), remap, seen), i);
                return arr;
            }
            if (v is IDictionary d && t.IsGenericType)
            {
                var dict = (IDictionary)(seen[v] = Activator.CreateInstance(t));
                foreach (DictionaryEntry e in d) dict[CopyAll(e.Key, remap, seen)] = CopyAll(e.Value, remap, seen);
                return dict;
            }
            if (v is IList l && t.IsGenericType)
            {
                var list = (IList)(seen[v] = Activator.CreateInstance(t));
                foreach (var item in l) list.Add(CopyAll(item, remap, seen));
                return list;
            }
            return Clone(v, remap, seen);
        }

        internal static object Clone(object v, Func<Object, Object> remap, Dictionary<object, object> seen)
        {
            var copy = seen[v] = New(v.GetType());
            CopyFields(v, copy, remap, seen);
            return copy;
        }
    }
}
