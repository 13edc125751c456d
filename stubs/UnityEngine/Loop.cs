// Stand-in for the Unity engine: the player loop (script messages, coroutines, deferred Destroy, frame pacing)
// and the attributes and yield instructions that drive it. PlayerHost is the host's entry, not a Unity API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Drives scripts through a frame loop. Register looks up each behaviour's Awake, Start,
    /// Update, LateUpdate, OnGUI and OnApplicationQuit methods by reflection, caches the lookup per
    /// type, and sends Awake at once if the behaviour's object is active. Each frame advances time,
    /// sends Start once to live behaviours, then Update, then resumes coroutines, then LateUpdate,
    /// then the GUI passes and end-of-frame coroutines, and finally runs the queued destroys. A
    /// coroutine keeps a stack of enumerators, so a yielded enumerator runs nested until it
    /// finishes.
    /// </summary>
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }

        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done, endOfFrame;
        internal int afterFrame;
        internal float untilTime = float.MinValue, untilReal = float.MinValue;
        internal Coroutine waitFor;

        internal Coroutine() { }
    }

    public static class PlayerHost
    {
        internal sealed class Messages { public Action awake, start, update, lateUpdate, onGUI, quit; }

        static readonly Dictionary<Type, MethodInfo[]> methodCache = new Dictionary<Type, MethodInfo[]>();
        /// <summary>
        /// Only these six messages are ever sent; Unity also sends others such as OnEnable,
        /// OnDisable, FixedUpdate and OnDestroy, which scripts here never receive.
        /// </summary>
        static readonly string[] names = { "Awake", "Start", "Update", "LateUpdate", "OnGUI", "OnApplicationQuit" };
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Camera> cameras = new List<Camera>();
        static readonly Dictionary<string, int> errorCounts = new Dictionary<string, int>();
        internal static bool quitRequested;

        // Reads the commands of DESIGN.md "Input without a screen" from this reader, one a line, on a background thread.
        public static void StartInput(TextReader input) => Commands.Start(input);

        // Runs frames, paced to Application.targetFrameRate, until Application.Quit, then sends OnApplicationQuit.
        public static void Run()
        {
            var pace = Stopwatch.StartNew();
            while (!quitRequested)
            {
                double start = pace.Elapsed.TotalSeconds;
                Frame();
                // A targetFrameRate of zero or less paces frames at 60 per second here, whereas
                // Unity then uses the platform's default rate.
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double wait = start + 1.0 / fps - pace.Elapsed.TotalSeconds;
                if (!quitRequested && wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            foreach (MonoBehaviour b in behaviours.ToArray()) if (!b.destroyed) Call(b.msgs.quit);
        }

        // Prints an exception as Unity's log does; an exception repeated many times is printed in full once,
        // then as one line at 2, 4, 8... occurrences.
        public static void LogException(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            string key = e.GetType().Name + ": " + e.Message + " @ " + (e.StackTrace ?? "").Split('\n')[0];
            errorCounts.TryGetValue(key, out int n);
            errorCounts[key] = ++n;
            if (n == 1) Console.WriteLine(e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace);
            else if ((n & (n - 1)) == 0) Console.WriteLine(e.GetType().Name + ": " + e.Message + " (repeated " + n + " times)");
        }

        static void Call(Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception e) { LogException(e); }
        }

        static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && b.go != null && b.go.ActiveInHierarchy;

        internal static void Register(MonoBehaviour b)
        {
            Type type = b.GetType();
            if (!methodCache.TryGetValue(type, out MethodInfo[] found))
            {
                found = new MethodInfo[names.Length];
                for (int i = 0; i < names.Length; i++)
                    for (Type t = type; t != null && t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
                    {
                        MethodInfo m = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        // The void check skips a Start that returns IEnumerator, so such a Start
                        // never runs here, whereas Unity runs it as a coroutine.
                        if (m != null && m.ReturnType == typeof(void)) found[i] = m;
                    }
                methodCache[type] = found;
            }
            Action D(int i) => found[i] == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), b, found[i]);
            b.msgs = new Messages { awake = D(0), start = D(1), update = D(2), lateUpdate = D(3), onGUI = D(4), quit = D(5) };
            behaviours.Add(b);
            if (b.go.ActiveInHierarchy) Call(b.msgs.awake);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine ?? throw new NullReferenceException("routine is null"));
            coroutines.Add(co);
            Step(co);
            return co;
        }

        // Runs the coroutine up to its next yield and records what it waits for.
        static void Step(Coroutine co)
        {
            while (true)
            {
                IEnumerator e = co.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { LogException(ex); co.done = true; return; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; return; }
                    continue;
                }
                object y = e.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.afterFrame = Time.frameCount;
                co.untilTime = co.untilReal = float.MinValue;
                co.waitFor = y as Coroutine;
                if (y is WaitForSeconds ws) co.untilTime = Time.time + ws.seconds;
                else if (y is WaitForSecondsRealtime wr) co.untilReal = Time.realtimeSinceStartup + wr.seconds;
                co.endOfFrame = y is WaitForEndOfFrame;
                return;
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || co.owner.go == null || !co.owner.go.ActiveInHierarchy) { co.done = true; continue; }
                if (endOfFrame != co.endOfFrame) continue;
                if (!endOfFrame && (Time.frameCount <= co.afterFrame || Time.time < co.untilTime
                    || Time.realtimeSinceStartup < co.untilReal || co.waitFor != null && !co.waitFor.done)) continue;
                co.endOfFrame = false;
                Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        static void Frame()
        {
            Time.BeginFrame();
            Commands.BeginFrame();
            MonoBehaviour[] all = behaviours.ToArray();
            foreach (MonoBehaviour b in all)
                if (!b.started && Live(b)) { b.started = true; Call(b.msgs.start); }
            foreach (MonoBehaviour b in all) if (b.started && Live(b)) Call(b.msgs.update);
            RunCoroutines(false);
            foreach (MonoBehaviour b in behaviours.ToArray()) if (b.started && Live(b)) Call(b.msgs.lateUpdate);
            var guis = new List<Action>();
            foreach (MonoBehaviour b in behaviours) if (b.msgs.onGUI != null) guis.Add(() => { if (Live(b)) b.msgs.onGUI(); });
            GUI.RunPasses(guis, Call);
            RunCoroutines(true);
            foreach (Object o in destroyQueue.ToArray()) o.DestroyNow();
            destroyQueue.Clear();
            behaviours.RemoveAll(b => b.destroyed);
            cameras.RemoveAll(c => c.destroyed);
            Commands.EndFrame();
        }
    }
}
