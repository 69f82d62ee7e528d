// Part of the plain stand-in for the Unity engine, not Unity: the player loop, coroutines and the host's own calls.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TMPro;
using UnityEngine.Events;
using UnityEngine.Localization.Settings;

namespace UnityEngine
{
    /// <summary>What a host program (the example, tests) uses to build a world and run its frames.</summary>
    public static class Host
    {
        internal static readonly List<Transform> roots = new List<Transform>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly ConcurrentQueue<(int, Action)> posted = new ConcurrentQueue<(int, Action)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static bool started;
        private static int frame, generation;
        private static double lastFrame;

        internal static double Now => clock.Elapsed.TotalSeconds;

        public static string ResourcesFolder { get; set; }
        public static string LocalizationFolder { get; set; }
        public static string PlayerPrefsPath { get; set; }
        public static bool QuitRequested { get; internal set; }
        public static List<string> Logs { get; } = new List<string>();
        public static List<string> OpenedUrls { get; } = new List<string>();

        public static void Reset()
        {
            // The old world's objects and loaded assets are gone, as after a restart.
            foreach (Object o in components.Concat<Object>(Resources.loaded.Values)) o.destroyed = true;
            roots.Clear();
            components.Clear();
            destroyQueue.Clear();
            coroutines.Clear();
            posted.Clear();
            generation++;
            started = false;
            frame = 0;
            lock (Logs) Logs.Clear();
            OpenedUrls.Clear();
            QuitRequested = false;
            PlayerPrefs.prefs = null;
            Resources.loaded.Clear();
            LocalizationSettings.Reset();
        }

        /// <summary>Takes a root object and all under it out of the scene: a prefab for Instantiate.</summary>
        public static void MakeTemplate(GameObject go)
        {
            go.template = true;
            Deactivate(go);
        }

        /// <summary>Thread-safe: the action runs on the loop's thread at the start of the next frame.</summary>
        public static void Post(Action action) => posted.Enqueue((generation, action));

        public static void RunFrame()
        {
            double now = Now;
            Time.deltaTime = frame == 0 ? 1 / 60f : (float)Math.Min(now - lastFrame, 1 / 3.0);
            lastFrame = now;
            frame++;
            if (!started)
            {
                started = true;
                foreach (Component c in components.ToArray())
                    if (c is MonoBehaviour b && b.go.InScene && b.go.activeInHierarchy) Enable(b);
            }
            for (int n = posted.Count; n > 0 && posted.TryDequeue(out var p); n--)
            {
                if (p.Item1 != generation) continue;
                try { p.Item2(); }
                catch (Exception e) { Debug.LogException(e); }
            }

            MonoBehaviour[] live = components.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in live)
            {
                if (!b.live || b.started) continue;
                b.started = true;
                if (Call(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
            // Only Update is called each frame; there is no FixedUpdate or LateUpdate pass as in
            // Unity's player loop.
            foreach (MonoBehaviour b in live) if (b.live && b.started) Call(b, "Update");

            foreach (Coroutine c in coroutines.ToArray())
            {
                bool ready = c.wait switch
                {
                    WaitForEndOfFrame => false,
                    AsyncOperation op => op.isDone,
                    Coroutine other => other.done,
                    _ => c.frame < frame,
                };
                if (!c.done && ready) Step(c);
            }

            foreach (Object o in destroyQueue.ToArray()) DestroyNow(o);
            destroyQueue.Clear();

            foreach (Coroutine c in coroutines.ToArray()) if (!c.done && c.wait is WaitForEndOfFrame) Step(c);
            coroutines.RemoveAll(c => c.done);
        }

        /// <summary>Runs frames (about 60 a second) until the condition holds (true), Application.Quit or the timeout (false).</summary>
        public static bool RunUntil(Func<bool> condition, double timeoutSeconds)
        {
            double end = Now + timeoutSeconds;
            while (true)
            {
                if (condition()) return true;
                if (QuitRequested || Now >= end) return false;
                double frameStart = Now;
                RunFrame();
                double left = frameStart + 1 / 60.0 - Now;
                if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
            }
        }

        public static void Run(double seconds) => RunUntil(() => false, seconds);

        /// <summary>
        /// One line per active scene object, two spaces per depth, its name and, for a text, input
        /// field or dropdown, its text or value in quotes (rich-text tags removed, new lines as \n).
        /// </summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            void Print(Transform t, int depth)
            {
                GameObject g = t.go;
                if (!g.activeSelf) return;
                sb.Append(' ', depth * 2).Append(g.name);
                string text = g.GetComponent<TextMeshProUGUI>()?.text ?? g.GetComponent<TMP_InputField>()?.text
                    ?? g.GetComponent<TMP_Dropdown>()?.value.ToString();
                if (text != null) sb.Append(" \"").Append(Regex.Replace(text, "<[^>]*>", "").Replace("\n", "\\n")).Append('"');
                sb.Append('\n');
                foreach (Transform child in t.children) Print(child, depth + 1);
            }
            foreach (Transform root in roots) if (!root.go.template) Print(root, 0);
            return sb.ToString();
        }

        /// <summary>Calls a parameterless method by name (private ones too); an exception is logged.</summary>
        internal static object Call(Object target, string name)
        {
            Type type = target.GetType();
            if (!methods.TryGetValue((type, name), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = m;
            }
            try { return m?.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        /// <summary>After a change of activity or parent: Awake/OnEnable or OnDisable for what changed.</summary>
        internal static void Refresh(GameObject go)
        {
            // Before the first RunFrame this does nothing, so Awake and OnEnable for objects
            // instantiated or activated then wait for that frame, whereas Unity calls them during
            // Instantiate or SetActive.
            if (!started || go.destroyed || !go.InScene) return;
            if (go.activeInHierarchy) Activate(go);
            else Deactivate(go);
        }

        private static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour b && !b.live && go.activeInHierarchy) Enable(b);
            foreach (Transform child in go.transform.children.ToArray())
                if (child.go.activeSelf) Activate(child.go);
        }

        private static void Enable(MonoBehaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            if (b.live || b.destroyed || !b.go.activeInHierarchy) return;
            b.live = true;
            Call(b, "OnEnable");
        }

        private static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is not MonoBehaviour { live: true } b) continue;
                b.live = false;
                StopCoroutines(b);
                Call(b, "OnDisable");
            }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.go.activeSelf) Deactivate(child.go);
        }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            // Neither branch calls OnDestroy on the destroyed behaviours, whereas Unity calls
            // OnDestroy on each destroyed MonoBehaviour that had run Awake.
            if (o is GameObject g)
            {
                Deactivate(g);
                g.transform.Siblings.Remove(g.transform);
                Kill(g);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour { live: true } b)
                {
                    b.live = false;
                    StopCoroutines(b);
                    Call(b, "OnDisable");
                }
                c.go.components.Remove(c);
                components.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }

        private static void Kill(GameObject g)
        {
            g.destroyed = true;
            foreach (Component c in g.components)
            {
                c.destroyed = true;
                components.Remove(c);
                if (c is MonoBehaviour b) StopCoroutines(b);
            }
            foreach (Transform child in g.transform.children) Kill(child.go);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines) if (c.owner == (object)owner) c.done = true;
        }

        /// <summary>Runs a coroutine to its next wait; a yielded IEnumerator runs nested, as a CustomYieldInstruction does.</summary>
        private static void Step(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.done = true;
                    return;
                }
                if (!more)
                {
                    c.stack.Pop();
                    c.done = c.stack.Count == 0;
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.wait = top.Current;
                c.frame = frame;
                return;
            }
        }

        /// <summary>
        /// Deep clone; fields (public or [SerializeField]) copied with references into the original
        /// remapped to their clones, UnityEvent listeners on original components rebound likewise.
        /// </summary>
        internal static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).go;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component)
                    foreach (FieldInfo f in Ser.Fields(pair.Key.GetType()))
                        f.SetValue(pair.Value, CopyValue(f.GetValue(pair.Key), map));
            clone.name = source.name + "(Clone)";
            clone.transform.parentT = parent;
            clone.transform.Siblings.Add(clone.transform);
            Refresh(clone);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var g = new GameObject(source.transform.GetType(), source.name) { active = source.active };
            map[source] = g;
            map[source.transform] = g.transform;
            foreach (Component c in source.components.Skip(1))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = g;
                g.components.Add(n);
                components.Add(n);
                map[c] = n;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject cg = CloneTree(child.go, map);
                cg.transform.parentT = g.transform;
                g.transform.children.Add(cg.transform);
            }
            return g;
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object m) ? m : o;
                case UnityEventBase e:
                    var copy = (UnityEventBase)Activator.CreateInstance(e.GetType(), true);
                    foreach (Delegate d in e.calls)
                        copy.calls.Add(d.Target is Object t && map.TryGetValue(t, out Object nt) ? Delegate.CreateDelegate(d.GetType(), nt, d.Method) : d);
                    return copy;
                case Array a:
                    var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) array.SetValue(CopyValue(a.GetValue(i), map), i);
                    return array;
                case IList l when l.GetType().IsGenericType:
                    var list = (IList)Activator.CreateInstance(l.GetType());
                    foreach (object item in l) list.Add(CopyValue(item, map));
                    return list;
                default:
                    return value;
            }
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int frame;
        internal bool done;
    }

    public sealed class WaitForEndOfFrame
    {
    }

    /// <summary>Yielded, it runs as a nested enumerator that waits a frame while keepWaiting.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => predicate();
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float time;
        private double until = -1;
        public WaitForSecondsRealtime(float time) => this.time = time;

        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Host.Now + time;
                if (Host.Now < until) return true;
                until = -1;
                return false;
            }
        }
    }

    public class AsyncOperation
    {
        private Action<AsyncOperation> callbacks;
        public bool isDone { get; private set; }

        /// <summary>Subscribed after the end, the callback runs at once, as in Unity.</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) Invoke(value); else callbacks += value; }
            remove => callbacks -= value;
        }

        internal void Complete()
        {
            isDone = true;
            Action<AsyncOperation> list = callbacks;
            callbacks = null;
            if (list != null) foreach (Action<AsyncOperation> a in list.GetInvocationList()) Invoke(a);
        }

        private void Invoke(Action<AsyncOperation> a)
        {
            try { a(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
