// Stand-in for the Unity engine (UnityEngine): the frame loop that the host drives (Engine.Tick), the
// life-cycle messages (Awake, Start, Update, LateUpdate, OnDestroy), Time, coroutines and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public static readonly List<string> Printed = new();
        internal static double now;
        internal static bool inFrame;
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly List<(Object obj, double at)> doomed = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        const double Slack = 1e-5;   // float frame times add up a little short

        // What a player sees or hears: one line on the console, kept for tests.
        public static void Print(string line)
        {
            Console.WriteLine(line);
            Printed.Add(line);
        }

        // One frame: Start (once) then Update for enabled behaviours on active objects, the coroutines,
        // LateUpdate, then the Destroys that are due.
        public static void Tick(float deltaTime)
        {
            now += deltaTime;
            Time.deltaTime = deltaTime;
            Time.frameCount++;
            inFrame = true;
            try
            {
                var all = behaviours.ToArray();
                foreach (var b in all) if (Runs(b) && !b.started) { b.started = true; Send(b, "Start"); }
                foreach (var b in all) if (Runs(b) && b.started) Send(b, "Update");
                foreach (var c in coroutines.ToArray()) Resume(c);
                coroutines.RemoveAll(c => c.done);
                foreach (var b in all) if (Runs(b) && b.started) Send(b, "LateUpdate");
            }
            finally { inFrame = false; }
            var due = doomed.FindAll(d => d.at <= now + Slack);
            doomed.RemoveAll(d => d.at <= now + Slack);
            foreach (var d in due) Object.DestroyImmediate(d.obj);
        }

        static bool Runs(MonoBehaviour b) => !b.destroyed && b.awakened && b.enabled && b.gameObject.activeInHierarchy;

        // Awake on every not yet woken behaviour of an object that is active in the hierarchy, and below it.
        internal static void Awaken(GameObject g)
        {
            foreach (var c in g.components.ToArray())
                if (c is MonoBehaviour b && !b.awakened && !b.destroyed && g.activeInHierarchy) { b.awakened = true; Send(b, "Awake"); }
            foreach (var ch in g.transform.children.ToArray())
                if (ch.gameObject.activeInHierarchy) Awaken(ch.gameObject);
        }

        // Calls a life-cycle method found by name (any access) on the most derived class that declares it;
        // a virtual one dispatches to the override. An exception is logged, as Unity does.
        internal static void Send(MonoBehaviour b, string message)
        {
            var type = b.GetType();
            if (!messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try { if (m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null) is IEnumerator routine) b.StartCoroutine(routine); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);   // the first step runs at once
            return c;
        }

        // A coroutine ends when its object is destroyed or no longer active in the hierarchy.
        internal static void EndInactiveCoroutines()
        {
            foreach (var c in coroutines) if (!c.owner || !c.owner.gameObject.activeInHierarchy) c.done = true;
        }

        static void Resume(Coroutine c)
        {
            if (c.done) return;
            if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
            if (c.frame == Time.frameCount || now + Slack < c.wakeAt || (c.waitFor != null && !c.waitFor.done)) return;
            Step(c);
        }

        // Runs the routine (and routines it yields) up to its next wait.
        static void Step(Coroutine c)
        {
            c.frame = Time.frameCount;
            c.wakeAt = 0;
            c.waitFor = null;
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!more)
                {
                    c.stack.Pop();
                    c.done = c.stack.Count == 0;
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w: c.wakeAt = now + w.seconds; return;
                    case Coroutine other: c.waitFor = other; return;
                    case IEnumerator inner: c.stack.Push(inner); break;
                    default: return;   // null and anything else: the next frame
                }
            }
        }
    }

    public static class Time
    {
        public static float time => (float)Engine.now;
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal int frame;
        internal double wakeAt;
        internal Coroutine waitFor;
        internal bool done;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
