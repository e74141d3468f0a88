// Stand-in for the Unity engine: its frame loop (run here one frame at a time by the start, through
// Loop.Frame), its clock (Time) and its log (Debug, written to standard output).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Loop
    {
        // The game time of one frame, in seconds; also the real time between frames when Paced.
        public static float FrameTime = 0.02f;

        // Whether Frame waits so that frames come FrameTime apart in real time.
        public static bool Paced = true;

        // Every behaviour woken and not yet destroyed, in the order they were made.
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        // GameObjects and components to destroy at the end of the frame.
        private static readonly List<Object> doomed = new List<Object>();

        // The message methods found on each behaviour type, by message name; null where it has none.
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        private static readonly Stopwatch clock = Stopwatch.StartNew();
        // The real time, in seconds on the clock, when the next frame is due; below 0 before the first.
        private static double due = -1d;

        // One frame: start, fixed steps, updates, particles, sounds, cameras, destruction, time.
        public static void Frame()
        {
            Graphics.Executed.Clear();
            Time.Begin(FrameTime);

            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.started || !Runs(behaviour)) continue;
                behaviour.started = true;
                Tell(behaviour, "Start");
            }

            while (Time.FixedBehind())
            {
                foreach (MonoBehaviour behaviour in Live())
                {
                    if (behaviour.started && Runs(behaviour)) Tell(behaviour, "FixedUpdate");
                }
                Rigidbody.StepAll(Time.fixedDeltaTime);
                Time.FixedStepped();
            }

            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.started && Runs(behaviour)) Tell(behaviour, "Update");
            }
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.started && Runs(behaviour)) Tell(behaviour, "LateUpdate");
            }

            ParticleSystem.StepAll(Time.deltaTime);
            AudioSource.StepAll(Time.unscaledDeltaTime);
            Camera.RenderAll();

            // What is destroyed here may queue more (an OnDestroy destroying something else).
            while (doomed.Count > 0)
            {
                Object[] now = doomed.ToArray();
                doomed.Clear();
                foreach (Object obj in now)
                {
                    // Cast, not compared: one destroyed already (with its parent) compares as null.
                    if (obj is GameObject go) go.Unmake();
                    else ((Component)obj).Unmake();
                }
            }

            Time.End();
            if (Paced) Pace();
        }

        // Sleeps until the next frame is due; a loop that has fallen more than a frame behind
        // counts again from now.
        private static void Pace()
        {
            double now = clock.Elapsed.TotalSeconds;
            if (due < 0d || now - due > FrameTime) due = now;
            due += FrameTime;
            double wait = due - now;
            if (wait > 0d) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }

        internal static void Queue(Object obj)
        {
            if (!doomed.Contains(obj)) doomed.Add(obj);
        }

        // A new behaviour joins the loop and hears Awake at once.
        internal static void Awaken(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            Tell(behaviour, "Awake");
        }

        // Whether the loop runs the behaviour's messages now.
        private static bool Runs(MonoBehaviour behaviour)
        {
            return !behaviour.destroyed;
        }

        // The behaviours not destroyed, as they stand now: those added while the list is walked
        // wait for the next pass.
        private static MonoBehaviour[] Live()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours.ToArray();
        }

        // Calls the behaviour's method of that name (any access level, no parameters), if it has
        // one. What it throws is written to the log, and the loop goes on.
        internal static void Tell(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = Find(behaviour.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException thrown)
            {
                Debug.LogError(behaviour.GetType().Name + "." + message + " threw " + thrown.InnerException);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            Dictionary<string, MethodInfo> known;
            if (!messages.TryGetValue(type, out known))
            {
                known = new Dictionary<string, MethodInfo>();
                messages[type] = known;
            }
            MethodInfo method;
            if (known.TryGetValue(message, out method)) return method;
            // The nearest declaration wins, looking up from the type to MonoBehaviour.
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (method != null) break;
            }
            known[message] = method;
            return method;
        }
    }

    public static class Time
    {
        // Kept in doubles, so that long runs of small steps do not drift.
        private static double now;
        private static double unscaledNow;
        private static double fixedNow;
        private static float frameDelta = 0.02f;
        // True while the fixed steps run: deltaTime is then the fixed clock's.
        private static bool inFixed;

        // Frames finished so far.
        public static int frameCount { get; private set; }

        public static float deltaTime
        {
            get { return inFixed ? fixedDeltaTime : frameDelta; }
        }

        public static float unscaledTime
        {
            get { return (float)unscaledNow; }
        }

        public static float unscaledDeltaTime
        {
            get { return frameDelta; }
        }

        public static float fixedDeltaTime { get; } = 0.02f;

        internal static void Begin(float frameTime)
        {
            frameDelta = frameTime;
        }

        // Whether the fixed clock is behind the end of this frame, so another fixed step is due.
        // The fixed steps then see the fixed clock.
        internal static bool FixedBehind()
        {
            inFixed = fixedNow + fixedDeltaTime <= now + frameDelta + 1e-9;
            return inFixed;
        }

        internal static void FixedStepped()
        {
            fixedNow += fixedDeltaTime;
        }

        internal static void End()
        {
            frameCount++;
            now += frameDelta;
            unscaledNow += frameDelta;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }
}
