// Stand-in for the Unity engine (UnityEngine): Object, the base of every engine object (registry of live
// objects, null once destroyed, Destroy, Find), ScriptableObject, Resources and small asset and enum types.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        internal static readonly List<Object> live = new();
        static int lastId;
        int id;
        internal bool destroyed;
        string objectName = "";

        public Object() => Register();

        internal void Register() { id = ++lastId; destroyed = false; live.Add(this); }

        // A component's name is its GameObject's name.
        public string name
        {
            get => this is Component c && c.gameObject is not null ? ((Object)c.gameObject).objectName : objectName;
            set { if (this is Component c && c.gameObject is not null) ((Object)c.gameObject).objectName = value; else objectName = value; }
        }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => $"{name} ({GetType().Name})";

        // A destroyed object compares equal to null, as in Unity (`x is null` stays false).
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (a is null ? !b : b is null && !a);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;

        // Destroy happens at the end of the current frame (or `t` seconds later); outside a frame, at once.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!obj) return;
            if (t <= 0f && !Engine.inFrame) DestroyImmediate(obj);
            else Engine.doomed.Add((obj, Engine.now + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj || obj is Transform) return;
            var dying = new List<Object>();
            if (obj is GameObject go)
                foreach (var g in go.transform.Tree()) { dying.Add(g); dying.AddRange(g.components); }
            else dying.Add(obj);
            foreach (var o in dying)
                if (o is MonoBehaviour b && b.awakened && !b.destroyed) Engine.Send(b, "OnDestroy");
            if (obj is GameObject root) root.transform.Link(null);
            foreach (var o in dying)
            {
                o.destroyed = true;
                live.Remove(o);
                if (o is Component c) c.gameObject?.components.Remove(c);
                if (o is MonoBehaviour b) Engine.behaviours.Remove(b);
            }
        }

        // Live scene objects: components (or GameObjects) on objects active in the hierarchy unless
        // inactive ones are asked for; objects marked DontSave are left out, as in Unity.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) =>
            live.Where(o => o is T && InScene(o, findObjectsInactive == FindObjectsInactive.Include)).Cast<T>().ToArray();

        static bool InScene(Object o, bool inactive)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            return go is not null && (inactive || go.activeInHierarchy) && ((o.hideFlags | go.hideFlags) & HideFlags.DontSave) == 0;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public class Sprite : Object { }
    public class Texture : Object { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [Flags]
    public enum HideFlags
    {
        None = 0, DontSave = 52
    }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }
}
