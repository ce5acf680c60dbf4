// Plain stand-in for the Unity engine, written from the mod's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // The frame loop the host steps. Lifecycle methods are found by name with any access level,
    // the most derived declaration winning, and run on each enabled behaviour of an active object.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedLeft;

        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++) Step();
        }

        public static void Step()
        {
            Time.frameCount++;
            // Every frame lasts exactly one fixed step: real time grows by fixedDeltaTime and
            // scaled time by fixedDeltaTime times timeScale, whereas Unity measures frame time, so
            // here frame length never varies.
            Time.realtimeSinceStartup += Time.fixedDeltaTime;
            Time.deltaTime = Time.fixedDeltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            StartPending();
            // Fixed steps follow scaled time: one per frame at time scale 1.
            fixedLeft += Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && fixedLeft >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedLeft -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Run("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                Resume(0);
            }
            StartPending();
            Run("Update");
            Resume(1);
            Run("LateUpdate");
            GUI.BeginFrame();
            Run("OnGUI");
            GUI.EndFrame();
            Resume(2);
            foreach ((Object obj, float at) in doomed.ToArray())
            {
                if (Time.time < at) continue;
                doomed.Remove((obj, at));
                Object.DestroyImmediate(obj);
            }
            Input.EndFrame();
        }

        // Destroys every object but those kept by DontDestroyOnLoad and puts Input and the time
        // step back to their start values.
        public static void Reset()
        {
            foreach (GameObject g in objects.ToArray())
                if (g.transform.parentT is null && !g.keep) Object.DestroyImmediate(g);
            objects.RemoveAll(g => g == null);
            routines.Clear();
            doomed.Clear();
            AssetBundle.loaded.Clear();
            fixedLeft = 0f;
            Time.Reset();
            Input.Reset();
            GUI.Reset();
        }

        internal static void DestroyLater(Object obj, float at) => doomed.Add((obj, at));

        private static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject g in objects.ToArray())
                if (g.activeInHierarchy) list.AddRange(g.GetComponents<MonoBehaviour>());
            return list;
        }

        private static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        private static void StartPending()
        {
            foreach (MonoBehaviour b in Behaviours())
            {
                if (b.started || !Live(b)) continue;
                b.started = true;
                Call(b, "Start");
            }
        }

        private static void Run(string method)
        {
            foreach (MonoBehaviour b in Behaviours())
                if (b.started && Live(b)) Call(b, method);
        }

        internal static void Wake(MonoBehaviour b)
        {
            if (!b.awake)
            {
                b.awake = true;
                Call(b, "Awake");
            }
            if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Call(b, "OnEnable");
        }

        // Exceptions are logged and the frame goes on, like the engine does.
        internal static void Call(MonoBehaviour b, string method)
        {
            MethodInfo m = Lookup(b.GetType(), method);
            if (m == null) return;
            try
            {
                // The return value is dropped, so a Start written as an IEnumerator never runs its
                // body in this stub, while Unity runs such a Start as a coroutine.
                m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        private static MethodInfo Lookup(Type type, string method)
        {
            if (methods.TryGetValue((type, method), out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(method, flags, null, Type.EmptyTypes, null);
            methods[(type, method)] = found;
            return found;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            routines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner) => routines.RemoveAll(c => c.owner == owner);

        // Runs the routine to its next yield; a yielded IEnumerator runs nested until it ends.
        private static void Advance(Coroutine c)
        {
            c.frame = Time.frameCount;
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    break;
                }
                if (!more)
                {
                    c.stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.wait = top.Current;
                if (c.wait is WaitForSeconds w) c.until = Time.time + w.seconds;
                return;
            }
            c.done = true;
            routines.Remove(c);
        }

        // Phase 0: after a fixed step, 1: after Update, 2: at the end of the frame.
        private static void Resume(int phase)
        {
            foreach (Coroutine c in routines.ToArray())
            {
                if (!routines.Contains(c)) continue;
                object w = c.wait;
                bool later = c.frame < Time.frameCount;
                bool ready;
                if (w is WaitForEndOfFrame) ready = phase == 2;
                else if (w is WaitForFixedUpdate) ready = phase == 0 && later;
                else if (w is WaitForSeconds) ready = phase == 1 && later && Time.time >= c.until;
                else if (w is Coroutine other) ready = phase == 1 && other.done;
                else ready = phase == 1 && later;
                if (ready) Advance(c);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Reset()
        {
            // Time never runs backwards in a process: only the step and scale go back.
            deltaTime = fixedDeltaTime = 0.02f;
            timeScale = 1f;
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float until;
        internal int frame;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
}
