// Stand-in for Unity's player loop, Time, Application and Debug. It is not Unity: it runs the game's
// behaviours frame by frame in Unity's documented order (Start, Update, coroutines, LateUpdate, camera
// rendering, OnGUI, end-of-frame coroutines, deferred destroys), on the real clock.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>The host's side of the stand-in: stubs/UnityPlayer and the tests drive frames through it.</summary>
    public static class PlayerLoop
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static bool sorted;
        internal static bool quitting;
        /// <summary>The exit code of Application.Quit once it was called, else null.</summary>
        public static int? ExitCode { get; internal set; }

        /// <summary>Calls every [RuntimeInitializeOnLoadMethod] of the given assemblies, as the engine does at scene load.</summary>
        public static void Start(params Assembly[] assemblies)
        {
            Time.Begin();
            // SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen and BeforeSceneLoad
            // methods all run together in reflection order before AfterSceneLoad. Unity runs those
            // four load types as separate stages in that order.
            var calls = assemblies.SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(p => p.a != null)
                .OrderBy(p => p.a.loadType == RuntimeInitializeLoadType.AfterSceneLoad ? 1 : 0).ToList();
            foreach (var (method, _) in calls) Guard(() => method.Invoke(null, null));
        }

        /// <summary>Runs frames until Application.Quit and returns its exit code.</summary>
        public static int Run()
        {
            while (ExitCode == null) Frame();
            return ExitCode ?? 0;
        }

        /// <summary>Destroys every object and clears the loop's state, so that a test starts from an empty scene.</summary>
        public static void Reset()
        {
            foreach (var o in objects.ToArray()) if (o && o.transform.parent == null) o.Dispose();
            objects.Clear(); behaviours.Clear(); doomed.Clear();
            ExitCode = null; quitting = false;
            Application.Reset(); Input.Release(); Screen.Reset(); AudioSettings.Reset(); Resources.Reset();
        }

        public static void Frame()
        {
            if (Application.targetFrameRate > 0)
            {
                float wait = Time.frameStart + 1f / Application.targetFrameRate - Time.Clock;
                if (wait > 0) Thread.Sleep((int)(wait * 1000));
            }
            Time.Tick();
            Input.Tick();
            if (!sorted) { behaviours.Sort((a, b) => Order(a).CompareTo(Order(b))); sorted = true; }
            foreach (var b in Live()) if (b.started == 0) { b.started = 1; if (b.Send("Start") is System.Collections.IEnumerator routine && b is MonoBehaviour mono) mono.StartCoroutine(routine); }
            foreach (var b in Live()) if (b.started == 1) b.Send("Update");
            Coroutines(false);
            foreach (var b in Live()) if (b.started == 1) b.Send("LateUpdate");
            foreach (var camera in Camera.allCameras) if (camera.isActiveAndEnabled && camera.targetTexture == null) camera.Render();
            GUI.BeginFrame();
            // OnGUI is called once per frame here. Unity calls it once for each GUI event, which
            // means at least a layout and a repaint pass per frame.
            foreach (var b in Live()) if (b.started == 1 && HasMethod(b, "OnGUI")) { GUI.Reset(); b.Send("OnGUI"); }
            Coroutines(true);
            // Objects passed to Destroy are disposed here, after rendering and OnGUI. Unity
            // completes the destruction after the Update loop but before rendering.
            DestroyDeferred();
            AudioSettings.Mix(Time.unscaledDeltaTime);
            Screen.Show(GUI.EndFrame());
            if (ExitCode != null && !quitting)
            {
                quitting = true;
                // The loop then stops with every object still alive. Unity follows
                // OnApplicationQuit with OnDisable and OnDestroy.
                foreach (var b in Live()) b.Send("OnApplicationQuit");
            }
        }

        static IEnumerable<Behaviour> Live() { foreach (var b in behaviours.ToArray()) if (b && b.isActiveAndEnabled) yield return b; }
        static int Order(Behaviour b) => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
        static void Coroutines(bool endOfFrame)
        {
            foreach (var b in behaviours.ToArray())
                if (b is MonoBehaviour m && m)
                {
                    foreach (var c in m.coroutines.ToArray()) if (c.Ready(endOfFrame)) c.Step();
                    m.coroutines.RemoveAll(c => c.Done);
                }
        }
        static void DestroyDeferred()
        {
            var now = doomed.ToArray(); doomed.Clear();
            foreach (var o in now) if (o) o.Dispose();
        }

        internal static void Defer(Object o) { if (!doomed.Contains(o)) doomed.Add(o); }
        internal static void Register(GameObject o) => objects.Add(o);
        internal static void Unregister(GameObject o) => objects.Remove(o);
        internal static void Add(Behaviour b) { behaviours.Add(b); sorted = false; }
        internal static void Remove(Behaviour b) => behaviours.Remove(b);
        internal static T Find<T>() where T : Object
        {
            foreach (var o in objects) { if (!o || !o.activeInHierarchy) continue; if (o is T t) return t; var c = o.GetComponent(typeof(T)); if (c) return (T)(Object)c; }
            return null;
        }
        internal static IEnumerable<T> All<T>() where T : Component { foreach (var o in objects.ToArray()) if (o && o.activeInHierarchy) foreach (var c in o.GetComponents<T>()) yield return c; }

        static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == name);
            return methods[(type, name)] = found;
        }
        internal static bool HasMethod(Behaviour b, string name) => Method(b.GetType(), name) != null;
        /// <summary>Calls a message method if the behaviour has one; an exception is logged and the frame goes on.</summary>
        internal static object Send(Behaviour b, string message, object[] args)
        {
            var method = Method(b.GetType(), message);
            if (method == null) return null;
            object result = null;
            Guard(() => result = method.Invoke(b, method.GetParameters().Length == 0 ? null : args));
            return result;
        }
        internal static void Guard(Action action)
        {
            try { action(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = new Stopwatch();
        internal static float frameStart;
        internal static float Clock => (float)clock.Elapsed.TotalSeconds;
        internal static void Begin() { if (!clock.IsRunning) clock.Start(); frameStart = Clock; }
        internal static void Tick()
        {
            if (!clock.IsRunning) Begin(); // Begin would reset frameStart and zero the frame's delta
            float now = Clock;
            unscaledDeltaTime = frameCount == 0 ? 0.02f : Mathf.Max(0f, now - frameStart);
            frameStart = now; unscaledTime = now;
            frameCount++;
        }
        public static float realtimeSinceStartup => Clock;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        internal static int frameCount { get; private set; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// This is a fixed value. Unity returns the version set in the project's Player Settings.
        /// </summary>
        public static string version => "0.1";
        public static string unityVersion => "stand-in";
        /// <summary>The Assets folder of the project that holds this run's placeholders.</summary>
        public static string dataPath => Resources.Root;
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { if (PlayerLoop.ExitCode == null) PlayerLoop.ExitCode = exitCode; }
        internal static void Log(string message, string stack, LogType type) => logMessageReceived?.Invoke(message, stack, type);
        internal static void Reset() { logMessageReceived = null; targetFrameRate = -1; }
    }

    public static class Debug
    {
        /// <summary>Set false to keep plain Debug.Log lines off the console (errors still print).</summary>
        public static bool Echo = true;
        static void Write(string text, LogType type, string stack = "")
        {
            if (Echo || type != LogType.Log) Console.Error.WriteLine((type == LogType.Log ? "" : type + ": ") + text);
            Application.Log(text, stack, type);
        }
        public static void Log(object message) => Write(message?.ToString() ?? "Null", LogType.Log);
        public static void LogError(object message) => Write(message?.ToString() ?? "Null", LogType.Error);
        public static void LogException(Exception e) => Write(e.GetType().Name + ": " + e.Message, LogType.Exception, e.StackTrace ?? "");
        public static void Assert(bool condition, string message = "Assertion failed") { if (!condition) Write(message, LogType.Assert); }
    }
}
