// Stand-in for the Unity engine (UnityEngine): Object with Unity's null semantics, Destroy, Find and Instantiate.
// Plain behaviour so the plug-in's code runs here. Instantiate copies component fields as Unity's serializer
// would (stand-in component types: all their fields) and points references inside the copied tree at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        string nameValue = "";
        internal bool destroyed;

        public string name
        {
            get => this is Component c && c.go != null ? c.go.name : nameValue;
            set { if (this is Component c && c.go != null) c.go.name = value; else nameValue = value; }
        }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);

        protected internal virtual Object CloneData() => throw new NotSupportedException("Instantiate is not supported for " + GetType().Name);

        public static void Destroy(Object obj, float t = 0) { if (obj) Engine.pending.Add((obj, (double)Time.time + t)); }
        /// <summary>
        /// The allowDestroyingAssets argument is ignored here. In Unity, passing false for an asset
        /// makes the call refuse with an error instead of destroying it.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Engine.DestroyNow(obj);
        /// <summary>
        /// This body is empty, so nothing happens. In Unity, the object is moved to a scene that
        /// survives later scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type)
        {
            var list = new List<Object>();
            foreach (var g in Engine.objects)
            {
                if (g.destroyed || g.isAsset || !g.activeInHierarchy) continue;
                if (type.IsInstanceOfType(g)) list.Add(g);
                foreach (var c in g.components) if (!c.destroyed && type.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original);

        static Object Clone(Object original)
        {
            if (!original) throw new ArgumentException("Nothing to copy: the original is null or destroyed.");
            var source = original as GameObject ?? (original as Component)?.go;
            if (source == null)
            {
                var copy = original.CloneData();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform))
                {
                    var to = (Component)pair.Value;
                    if (from is Behaviour b) ((Behaviour)to).enabledValue = b.enabledValue;
                    foreach (var f in Fields(from.GetType(), true)) f.SetValue(to, Copy(f.GetValue(from), map, 0));
                }
            Engine.RefreshTree(root);
            return original is Component oc ? map[oc] : root;
        }

        static GameObject CloneTree(GameObject s, Dictionary<Object, Object> map)
        {
            var g = new GameObject(s.name) { layer = s.layer, activeValue = s.activeValue };
            map[s] = g;
            map[s.transform] = g.transform;
            g.transform.SetLocalPositionAndRotation(s.transform.localPosition, s.transform.localRotation);
            g.transform.localScale = s.transform.localScale;
            foreach (var c in s.components)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = g;
                g.components.Add(n);
                map[c] = n;
                if (n is MonoBehaviour mb) Engine.Register(mb);
            }
            foreach (var child in s.transform.children) CloneTree(child.go, map).transform.SetParentCore(g.transform, false);
            return g;
        }

        static readonly Assembly Stubs = typeof(Object).Assembly;
        static readonly Dictionary<(Type, bool), FieldInfo[]> fieldCache = new Dictionary<(Type, bool), FieldInfo[]>();

        // Fields copied by Instantiate: all fields of stand-in types, else Unity's serialized ones.
        static FieldInfo[] Fields(Type type, bool component)
        {
            if (fieldCache.TryGetValue((type, component), out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                if (component && (t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component))) break;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (t.Assembly == Stubs || (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsNotSerialized && !f.IsInitOnly && Serializable(f.FieldType))
                        list.Add(f);
            }
            return fieldCache[(type, component)] = list.ToArray();
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.Assembly == Stubs) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsSerializable && !t.IsAbstract && !t.IsGenericType && t.Assembly != typeof(object).Assembly;
        }

        static object Copy(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || v is string) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            // Structs are returned as they are, so a reference-type field inside a struct, such as
            // a list, is shared between the copy and the original. Unity's serializer gives the
            // copy its own instance.
            if (t.IsValueType || v is Delegate) return v;
            if (depth > 10) return null;
            if (v is Array a)
            {
                if (a.Rank != 1) return a.Clone();
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) n.Add(Copy(e, map, depth + 1));
                return n;
            }
            if (v is IDictionary d && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var n = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in d) n[Copy(e.Key, map, depth + 1)] = Copy(e.Value, map, depth + 1);
                return n;
            }
            if (t.IsSerializable && t.Assembly != typeof(object).Assembly)
            {
                var n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true) : FormatterServices.GetUninitializedObject(t);
                foreach (var f in Fields(t, false)) f.SetValue(n, Copy(f.GetValue(v), map, depth + 1));
                return n;
            }
            return v;
        }
    }
}
