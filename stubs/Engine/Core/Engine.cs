// Stand-in for the engine's player loop and services: the frame, Time, Debug, Application,
// Screen, scenes and the engine's plain components (camera, audio, renderers, physics).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // Runs engine frames: queued input, Update, FixedUpdate, the physics messages, coroutines,
    // LateUpdate, rendering callbacks, OnGUI, then the destruction asked for during the frame.
    // Time moves a fixed step a frame.
    public static class EngineLoop
    {
        public const float Step60 = 1f / 60f;
        internal static readonly List<Object> doomed = new List<Object>();
        public static event Action BeforeUpdate;
        public static bool QuitRequested;

        public static void Frame()
        {
            Time.Advance();
            BeforeUpdate?.Invoke();
            Canvas.FitAll();
            foreach (var b in Behaviours())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Message("Start"); }
            foreach (var b in Behaviours()) if (b.started && b.isActiveAndEnabled) b.Message("Update");
            // Runs once a frame after Update here, while Unity runs FixedUpdate before Update, as
            // many times as the fixed timestep needs, possibly none.
            foreach (var b in Behaviours()) if (b.isActiveAndEnabled) b.Message("FixedUpdate");
            Physics.Touches();
            RunCoroutines(false);
            foreach (var b in Behaviours()) if (b.started && b.isActiveAndEnabled) b.Message("LateUpdate");
            Application.BeforeRender();
            var ctx = new ScriptableRenderContext();
            foreach (var cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).OrderBy(c => c.depth))
            {
                RenderPipelineManager.Begin(ctx, cam);
                RenderPipelineManager.End(ctx, cam);
            }
            GUI.BeginFrame();
            foreach (var b in Behaviours()) if (b.isActiveAndEnabled) b.Message("OnGUI");
            GUI.EndFrame();
            RunCoroutines(true);
            foreach (var o in doomed.ToList()) Object.DestroyImmediate(o);
            doomed.Clear();
        }

        static List<MonoBehaviour> Behaviours() => GameObject.all.ToList()
            .SelectMany(g => g.components.OfType<MonoBehaviour>().ToList()).Where(b => !b.destroyed).ToList();

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var b in Behaviours())
                foreach (var c in b.routines.ToList())
                {
                    if (c.done || !b.gameObject.activeInHierarchy) continue;
                    if (endOfFrame != c.waiting is WaitForEndOfFrame) continue;
                    if (c.waiting is WaitForSeconds && Time.time < c.resume) continue;
                    if (c.waiting is WaitForSecondsRealtime && Time.realtimeSinceStartup < c.resume) continue;
                    if (c.waiting is Coroutine inner && !inner.done) continue;
                    if (c.waiting is CustomYieldInstruction ci && ci.keepWaiting) continue;
                    Step(c);
                }
        }

        // Runs one coroutine until its next yield; nested enumerators run inside it. An exception
        // is logged and ends that coroutine.
        internal static void Step(Coroutine c)
        {
            c.waiting = null;
            try
            {
                while (c.stack.Count > 0)
                {
                    var e = c.stack.Peek();
                    if (!e.MoveNext()) { c.stack.Pop(); continue; }
                    var y = e.Current;
                    if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { c.stack.Push(nested); continue; }
                    c.waiting = y;
                    if (y is WaitForSeconds w) c.resume = Time.time + w.seconds;
                    if (y is WaitForSecondsRealtime wr) c.resume = Time.realtimeSinceStartup + wr.seconds;
                    return;
                }
            }
            catch (Exception ex) { Debug.LogException(ex); }
            c.done = true;
            c.owner?.routines.Remove(c);
        }

        // Drops every object and starts the clock again (a fresh run, for tests).
        public static void Reset()
        {
            foreach (var g in GameObject.all.ToList()) Object.DestroyImmediate(g);
            doomed.Clear();
            QuitRequested = false;
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime => EngineLoop.Step60 * timeScale;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime => EngineLoop.Step60;
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale { get; set; } = 1f;
        internal static void Advance()
        {
            frameCount++;
            time += deltaTime;
            unscaledTime += EngineLoop.Step60;
            // Advances by the fixed step like the other clocks, not by the wall clock Unity reads.
            realtimeSinceStartup += EngineLoop.Step60;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object m) => Application.Log(m?.ToString() ?? "Null", LogType.Log);
        /// <summary>
        /// The context object is ignored.
        /// </summary>
        public static void Log(object m, Object context) => Log(m);
        public static void LogWarning(object m) => Application.Log(m?.ToString() ?? "Null", LogType.Warning);
        public static void LogWarning(object m, Object context) => LogWarning(m);
        public static void LogError(object m) => Application.Log(m?.ToString() ?? "Null", LogType.Error);
        public static void LogError(object m, Object context) => LogError(m);
        public static void LogException(Exception e) => Application.Log(e.ToString(), LogType.Exception);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action onBeforeRender;
        public static event Action quitting;
        public static bool runInBackground { get; set; }
        public static bool isPlaying => true;
        public static string version => "1.0";
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "splitscreen-run-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        // Where log lines go besides logMessageReceived; the console by default.
        public static Action<string, LogType> Printer = (m, t) => Console.WriteLine(t == LogType.Log ? m : t + ": " + m);

        internal static void Log(string m, LogType t)
        {
            Printer?.Invoke(m, t);
            // The stack trace passed on is always empty, while Unity passes the logged call's
            // trace.
            logMessageReceived?.Invoke(m, "", t);
        }
        internal static void BeforeRender() => onBeforeRender?.Invoke();
        /// <summary>
        /// Only raises quitting once and sets the flag, while Unity shuts the player down.
        /// </summary>
        public static void Quit() { if (!EngineLoop.QuitRequested) quitting?.Invoke(); EngineLoop.QuitRequested = true; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, while Unity's screen size is read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public struct Scene
    {
        public string name { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "" };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        // Builds a scene's objects by name: the stand-in game sets it.
        public static Action<string> sceneBuilder;
        public static Scene GetActiveScene() => active;

        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        /// <summary>
        /// Loads at once within the call, while Unity finishes a LoadScene in the next frame.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var g in GameObject.all.Where(g => g.transform.parentT == null && !g.keep).ToList()) Object.DestroyImmediate(g);
            active = new Scene { name = name };
            sceneBuilder?.Invoke(name);
            sceneLoaded?.Invoke(active, mode);
        }
    }
}
