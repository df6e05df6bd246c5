// Stand-in for the Unity engine (UnityEngine): Object.Instantiate, which copies an asset, or a GameObject
// with its whole hierarchy, the way Unity's serialisation does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, false, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (original is not (GameObject or Component))
            {
                // An asset: a member-wise copy with its own arrays, lists and plain data.
                var copy = (Object)original.MemberwiseClone();
                copy.Register();
                foreach (var f in FieldsOf(copy.GetType()))
                    if (!Plain(f.FieldType)) f.SetValue(copy, CopyValue(f.GetValue(copy), map, 0));
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var src = original as GameObject ?? ((Component)original).gameObject;
            var root = CopyTree(src, map);
            foreach (var (from, to) in map)
                if (from is Component c and not Transform) CopyFields(c, to, map);
            root.name = src.name + "(Clone)";
            var tr = root.transform;
            tr.Link(parent);
            if (position is Vector3 p) { tr.position = p; tr.rotation = rotation; }
            else if (parent is null || worldPositionStays) { tr.position = src.transform.position; tr.rotation = src.transform.rotation; }
            if (root.activeInHierarchy) Engine.Awaken(root);
            return map[original];
        }

        // New GameObjects and components (constructed, so field initialisers run), local poses and hierarchy.
        static GameObject CopyTree(GameObject s, Dictionary<Object, Object> map)
        {
            var g = new GameObject(s.name) { layer = s.layer, tag = s.tag, hideFlags = s.hideFlags };
            g.active = s.active;
            map[s] = g;
            map[s.transform] = g.transform;
            g.transform.localPosition = s.transform.localPosition;
            g.transform.localRotation = s.transform.localRotation;
            g.transform.localScale = s.transform.localScale;
            foreach (var c in s.components)
                if (c is not Transform)
                {
                    var n = g.Attach(c.GetType());
                    n.hideFlags = c.hideFlags;
                    map[c] = n;
                }
            foreach (var ch in s.transform.children) CopyTree(ch.gameObject, map).transform.Link(g.transform);
            return g;
        }

        // Public and [SerializeField] instance fields, not readonly or [NonSerialized], from the most derived
        // class down to Component (so also those of stand-in base classes).
        static void CopyFields(Component from, Object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
        }

        // Objects inside the copied hierarchy map to their copies, other Objects stay; arrays, lists and
        // other collections become new ones; plain classes and structs are copied member by member.
        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || Plain(v.GetType())) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            // Delegates are shared with the original here. Unity does not serialise delegate
            // fields, so in its copy they keep what the new component's initialiser set.
            if (depth > 10 || v is Delegate) return v;
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                for (var i = 0; i < na.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(type);
                foreach (var x in (IList)v) nl.Add(CopyValue(x, map, depth + 1));
                return nl;
            }
            if (type.Namespace?.StartsWith("System") == true)
                return v is ICollection && type.IsGenericType ? Activator.CreateInstance(type, v) : v;
            // Any class or struct is copied member by member here, whether or not it is
            // [Serializable]. Unity copies only [Serializable] ones and leaves the others as the
            // new component's initialisers set them.
            var copy = type.IsValueType ? v : cloneMethod.Invoke(v, null);
            foreach (var f in FieldsOf(type))
                if (!Plain(f.FieldType)) f.SetValue(copy, CopyValue(f.GetValue(copy), map, depth + 1));
            return copy;
        }

        static readonly MethodInfo cloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static readonly Dictionary<Type, FieldInfo[]> fields = new();
        static readonly Dictionary<Type, bool> plain = new();

        static FieldInfo[] FieldsOf(Type type)
        {
            if (fields.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fields[type] = list.ToArray();
        }

        // Values that a plain assignment copies completely: primitives, enums, strings and structs of them.
        static bool Plain(Type t)
        {
            if (plain.TryGetValue(t, out var p)) return p;
            p = t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)
                || (t.IsValueType && FieldsOf(t).All(f => f.FieldType != t && Plain(f.FieldType)));
            return plain[t] = p;
        }
    }
}
