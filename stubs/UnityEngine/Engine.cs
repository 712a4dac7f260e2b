// Stand-in for the Unity engine (UnityEngine): the frame loop with the script messages and coroutines, Time,
// Random, Debug, the script attributes and the yield instructions. Plain behaviour so the plug-in's code runs here.
// Stand-in only: Engine.Frame(deltaTime) runs one frame (Time, Start, Update, coroutines, LateUpdate, rendering,
// end-of-frame coroutines, destruction); Engine.Reset() destroys the scene, clears coroutines and Time, reseeds
// Random and raises Engine.Resetting so that the other stand-ins clear their static state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<(Object obj, double due)> pending = new List<(Object, double)>();
        static MonoBehaviour[] sorted;
        static int seq;
        public static event Action Resetting;

        /// <summary>
        /// Only these seven messages are looked up, so FixedUpdate, OnApplicationQuit and the other
        /// script messages never run here, unlike Unity, which sends them.
        /// </summary>
        internal sealed class Messages { public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy; public int Order; }
        static readonly Dictionary<Type, Messages> messages = new Dictionary<Type, Messages>();
        internal static Messages Of(MonoBehaviour b)
        {
            var type = b.GetType();
            if (messages.TryGetValue(type, out var m)) return m;
            MethodInfo Find(string name)
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var f = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (f != null) return f;
                }
                return null;
            }
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            return messages[type] = new Messages
            {
                Awake = Find("Awake"), OnEnable = Find("OnEnable"), Start = Find("Start"), Update = Find("Update"),
                LateUpdate = Find("LateUpdate"), OnDisable = Find("OnDisable"), OnDestroy = Find("OnDestroy"), Order = order?.order ?? 0,
            };
        }

        internal static object Send(MonoBehaviour b, MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        internal static void Register(MonoBehaviour b)
        {
            b.seq = ++seq;
            b.order = Of(b).Order;
            behaviours.Add(b);
            sorted = null;
        }

        // Awake on first activation; OnEnable/OnDisable when "enabled and active in hierarchy" changes.
        internal static void Refresh(MonoBehaviour b)
        {
            if (b.destroyed || b.go == null || b.go.isAsset) return;
            bool active = b.go.activeInHierarchy;
            if (active && !b.awoken) { b.awoken = true; Send(b, Of(b).Awake); }
            bool want = b.enabledValue && active;
            if (want == b.running) return;
            b.running = want;
            if (!active) StopRoutines(b);
            Send(b, want ? Of(b).OnEnable : Of(b).OnDisable);
        }

        internal static void RefreshTree(GameObject g)
        {
            foreach (var c in g.components.ToArray()) if (c is MonoBehaviour b) Refresh(b);
            foreach (var child in g.transform.children.ToArray()) RefreshTree(child.go);
        }

        static MonoBehaviour[] Sorted()
        {
            if (sorted != null) return sorted;
            behaviours.RemoveAll(b => b.destroyed);
            objects.RemoveAll(g => g.destroyed);
            // The sort is stable, so behaviours with the same execution order run in the order
            // they were added; Unity gives no such order for ties.
            return sorted = behaviours.OrderBy(b => b.order).ToArray();
        }

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            for (bool again = true; again;)
            {
                again = false;
                foreach (var b in Sorted())
                    if (b.running && !b.started && !b.destroyed)
                    {
                        b.started = again = true;
                        if (Send(b, Of(b).Start) is IEnumerator e) StartRoutine(b, e);
                    }
            }
            foreach (var b in Sorted()) if (b.running && b.started && !b.destroyed) Send(b, Of(b).Update);
            Resume(false);
            foreach (var b in Sorted()) if (b.running && b.started && !b.destroyed) Send(b, Of(b).LateUpdate);
            try { Rendering.RenderPipelineManager.RenderFrame(); }
            catch (Exception e) { Debug.LogException(e); }
            Resume(true);
            for (var now = (double)Time.time; ;)
            {
                var due = pending.Where(p => p.due <= now).ToList();
                if (due.Count == 0) break;
                pending.RemoveAll(p => p.due <= now);
                foreach (var p in due) DestroyNow(p.obj);
            }
        }

        public static void Reset()
        {
            foreach (var g in objects.ToArray()) if (!g.destroyed && !g.isAsset && g.transform.parentT == null) DestroyNow(g);
            objects.Clear(); behaviours.Clear(); routines.Clear(); pending.Clear();
            sorted = null;
            Time.Reset();
            Random.InitState(0);
            Resetting?.Invoke();
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is Transform) { Debug.LogError("A Transform goes only with its GameObject; " + o.name + " is kept."); return; }
            var all = new List<Component>();
            if (o is GameObject g) Subtree(g, all);
            else if (o is Component c) all.Add(c);
            else { o.destroyed = true; return; }
            foreach (var c in all) if (c is MonoBehaviour b && b.running) { b.running = false; Send(b, Of(b).OnDisable); }
            foreach (var c in all) if (c is MonoBehaviour b && b.awoken && !b.destroyed) Send(b, Of(b).OnDestroy);
            foreach (var c in all) { c.destroyed = true; if (c is Transform t) t.go.destroyed = true; }
            if (o is GameObject root)
            {
                var t = root.transform;
                t.parentT?.children.Remove(t);
                t.parentT = null;
            }
            else ((Component)o).go.components.Remove((Component)o);
            foreach (var r in routines) if (r.owner.destroyed) r.done = true;
            sorted = null;
        }

        static void Subtree(GameObject g, List<Component> list)
        {
            list.AddRange(g.components);
            foreach (var child in g.transform.children) Subtree(child.go, list);
        }

        internal static Coroutine StartRoutine(MonoBehaviour b, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (b.go == null || b.go.isAsset || !b.go.activeInHierarchy)
            {
                Debug.LogError(b.name + " is inactive, so its coroutine does not start.");
                return null;
            }
            var c = new Coroutine { owner = b };
            c.stack.Push(routine);
            routines.Add(c);
            Step(c);
            return c;
        }

        static void StopRoutines(MonoBehaviour b)
        {
            foreach (var c in routines) if (ReferenceEquals(c.owner, b)) c.done = true;
        }

        // Runs a coroutine to its next wait; a yielded IEnumerator runs to its end first.
        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                var e = c.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); c.done = true; return; }
                if (c.done) return;
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                if (e.Current is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = e.Current;
                c.frame = Time.frameCount;
                return;
            }
        }

        static void Resume(bool endOfFrame)
        {
            int frame = Time.frameCount;
            foreach (var c in routines.ToArray())
            {
                if (c.done || (c.wait is WaitForEndOfFrame) != endOfFrame) continue;
                if (!c.owner || !c.owner.go.activeInHierarchy) { c.done = true; continue; }
                bool ready = endOfFrame || (c.wait switch
                {
                    Coroutine other => other.done,
                    AsyncOperation op => op.isDone && op.doneFrame < frame && c.frame < frame,
                    _ => c.frame < frame,
                });
                if (ready) Step(c);
            }
            routines.RemoveAll(c => c.done);
        }
    }

    public static class Time
    {
        static double time_, realtime;
        public static float deltaTime { get; private set; }
        public static float time => (float)time_;
        /// <summary>
        /// This is the same value as time because this stub has no timeScale; in Unity the two
        /// differ whenever timeScale is not 1.
        /// </summary>
        public static float unscaledTime => (float)time_;
        /// <summary>
        /// This grows only by the deltaTime passed to each frame, unlike Unity, where it follows
        /// the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)realtime;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt) { frameCount++; deltaTime = dt; time_ += dt; realtime += dt; }
        internal static void Reset() { frameCount = 0; deltaTime = 0; time_ = realtime = 0; }
    }

    public static class Random
    {
        /// <summary>
        /// The generator starts from seed 0, so each run repeats the same sequence, while Unity
        /// seeds its generator anew at startup; the numbers for a given seed also differ from
        /// Unity's.
        /// </summary>
        static System.Random rng = new System.Random(0);
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// NextDouble stays below 1, so the float overload reaches maxInclusive only through
        /// rounding to float, whereas Unity counts the maximum among its possible results.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => minInclusive < maxExclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive;
    }

    public static class Debug
    {
        public static void Log(object message) => Write("Info   ", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error  ", message);
        public static void LogException(Exception exception) => Write("Error  ", exception);
        /// <summary>
        /// Messages go to standard output with a level prefix, not to Unity's console and log file;
        /// an exception is printed through its ToString.
        /// </summary>
        static void Write(string level, object message) => Console.WriteLine("[" + level + ": Unity Log] " + (message ?? "Null"));
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int frame;
        internal bool done;
        internal Coroutine() { }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal int doneFrame;
        public bool isDone { get; private set; }
        protected internal void Finish()
        {
            if (isDone) return;
            isDone = true;
            doneFrame = Time.frameCount;
        }
    }
}
