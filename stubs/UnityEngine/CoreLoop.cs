// The stand-in's own frame loop: not Unity API; the host (example/ and tests) calls it.
// EngineLoop.Frame(dt) plays one engine frame: Time advances, queued input is applied, pending Start calls
// run, then FixedUpdate (and trigger messages), Update, coroutines, agents' steps, LateUpdate, end-of-frame
// coroutines, due Destroy calls, and the per-frame input flags are reset. EngineLoop.Reset() destroys every live object and starts a clean world.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_starts = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> s_destroys = new List<(Object, float)>();

        /// <summary>True while Frame runs.</summary>
        public static bool InFrame { get; private set; }

        internal static void AddBehaviour(MonoBehaviour mb) => s_behaviours.Add(mb);
        internal static void QueueStart(MonoBehaviour mb) => s_starts.Add(mb);
        internal static void AddCoroutine(Coroutine c) => s_coroutines.Add(c);
        internal static void ScheduleDestroy(Object obj, float at) => s_destroys.Add((obj, at));

        /// <summary>Plays one frame of deltaTime seconds.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            InFrame = true;
            try
            {
                Time.Advance(deltaTime);
                InputSystem.InputState.BeginFrame();

                RunStarts();

                // Fixed steps at fixedDeltaTime (at most a few per frame).
                int steps = 0;
                while (Time.fixedTime + Time.fixedDeltaTime <= Time.time && steps++ < 5)
                {
                    Time.fixedTime += Time.fixedDeltaTime;
                    Time.inFixedTimeStep = true;
                    RunMessage("FixedUpdate");
                    Physics.Triggers();
                    Time.inFixedTimeStep = false;
                }
                if (Time.fixedTime + Time.fixedDeltaTime <= Time.time) Time.fixedTime = Time.time;

                RunMessage("Update");
                RunCoroutines(false);
                AI.NavMeshAgent.StepAll(); // agents walk after Update, as the engine's do
                RunMessage("LateUpdate");
                RunCoroutines(true);
                RunDestroys(false);
                InputSystem.InputState.EndFrame();
                CompactBehaviours();
            }
            finally { InFrame = false; }
        }

        /// <summary>Plays frames until seconds of game time have passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1e-6f) Frame(deltaTime);
        }

        /// <summary>Runs the Start calls of behaviours enabled since the last frame.</summary>
        public static void RunStarts()
        {
            for (int guard = 0; guard < 100 && s_starts.Count > 0; guard++)
            {
                var batch = s_starts.ToArray();
                s_starts.Clear();
                foreach (var mb in batch) mb.DoStart();
            }
        }

        static void RunMessage(string name)
        {
            var batch = s_behaviours.ToArray();
            foreach (var mb in batch)
            {
                if (mb.m_destroyed || !mb.m_started || !mb.m_enabledState) continue;
                var m = Messages.Find(mb.GetType(), name);
                if (m != null) Messages.Invoke(m, mb, null);
            }
        }

        static void CompactBehaviours()
        {
            if (Time.frameCount % 60 == 0) s_behaviours.RemoveAll(b => b.m_destroyed);
        }

        static void RunCoroutines(bool endOfFrame)
        {
            var batch = s_coroutines.ToArray();
            foreach (var c in batch)
                if (c.Ready(endOfFrame)) c.Step();
            s_coroutines.RemoveAll(c => c.m_done);
        }

        static void RunDestroys(bool all)
        {
            if (s_destroys.Count == 0) return;
            var batch = s_destroys.ToArray();
            s_destroys.Clear();
            foreach (var (obj, at) in batch)
            {
                if (obj.m_destroyed) continue;
                if (all || at <= Time.time) Object.DestroyNow(obj);
                else s_destroys.Add((obj, at));
            }
        }

        /// <summary>Makes a blank prefab asset: a GameObject in no scene that is never active in the
        /// hierarchy (so components added to it get no Awake and Find does not see it) while its
        /// activeSelf stays true, so that Instantiate makes active copies, as with the engine's prefabs.</summary>
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name, true) { m_asset = true };
            return go;
        }

        /// <summary>Destroys every live object (OnDestroy runs), clears the scenes, time, input and the
        /// engine's queues. Subscribers of SceneManager's events are kept.</summary>
        public static void Reset()
        {
            foreach (var go in Object.LiveGameObjects())
                if (!go.m_destroyed && go.transform.m_parent == null) Object.DestroyNow(go);
            foreach (var o in Object.Live(typeof(Object)))
                if (!o.m_destroyed) Object.DestroyNow(o);
            Object.ClearRegistry();
            s_behaviours.Clear(); s_starts.Clear(); s_coroutines.Clear(); s_destroys.Clear();
            SceneManagement.SceneManager.ResetScenes();
            Time.ResetTime();
            InputSystem.InputState.ResetAll();
            Application.ResetState();
        }
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        static float s_levelLoadTime;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            frameCount++;
        }
        internal static void LevelLoaded() => s_levelLoadTime = time;
        internal static void ResetTime()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = fixedTime = s_levelLoadTime = 0f;
            frameCount = 0; timeScale = 1f;
        }
    }

    public static class Application
    {
        /// <summary>Set by Quit(); the stand-in's host reads it (not Unity API: quitRequested, exitCode).</summary>
        public static bool quitRequested { get; private set; }
        public static int exitCode { get; private set; }

        public static event Action quitting;
        public static event LogCallback logMessageReceived;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (quitRequested) return;
            quitRequested = true;
            Application.exitCode = exitCode;
            quitting?.Invoke();
        }

        internal static void RaiseLog(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
        internal static void ResetState() { quitRequested = false; exitCode = 0; }
    }

    public enum LogType { Error, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>Where the log goes (the stand-in's own; default the console).</summary>
        public static Action<LogType, string> Sink = (t, s) => Console.WriteLine(t == LogType.Log ? s : $"[{t}] {s}");

        static void Write(LogType type, object message)
        {
            var s = message?.ToString() ?? "Null";
            Sink?.Invoke(type, s);
            Application.RaiseLog(s, type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }
}
