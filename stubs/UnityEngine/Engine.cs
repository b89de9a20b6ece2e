// Stand-in for the Unity engine's player loop (UnityEngine), so the project's components run
// without the engine. Engine is the stand-in's own: Engine.Step advances one frame and sends the
// scripts their messages (Start, FixedUpdate, Update, invokes and coroutines, LateUpdate,
// Camera.onPreCull, then the frame's destroys); Engine.Clear destroys everything.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private class Timer
        {
            public MonoBehaviour Owner;
            public string Method;
            public IEnumerator Routine;
            public double Due;
            public int Frame;
        }

        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Object> s_destroyQueue = new List<Object>();
        private static readonly List<Timer> s_timers = new List<Timer>();
        private static double s_time;

        /// <summary>Advances the game by one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime)
        {
            s_time += deltaTime;
            Time.time = (float)s_time;
            Time.unscaledTime = (float)s_time;
            Time.deltaTime = deltaTime;
            // FixedUpdate runs exactly once per Step, with fixedDeltaTime set to the frame's
            // deltaTime. Unity instead runs it zero or more times a frame on its own fixed step.
            Time.fixedDeltaTime = deltaTime;
            Time.frameCount++;

            List<MonoBehaviour> live = new List<MonoBehaviour>();
            foreach (GameObject go in s_objects.ToArray())
            {
                if (!go.activeInHierarchy)
                    continue;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is MonoBehaviour)
                        live.Add((MonoBehaviour)c);
                }
            }
            foreach (MonoBehaviour b in live)
            {
                if (!b.m_started && b.isActiveAndEnabled)
                {
                    b.m_started = true;
                    Send(b, "Start", null);
                }
            }
            SendAll(live, "FixedUpdate");
            SendAll(live, "Update");
            RunTimers();
            SendAll(live, "LateUpdate");
            if (Camera.onPreCull != null)
                Camera.onPreCull(null);
            FlushDestroyed();
        }

        /// <summary>Destroys every object, so the next scene starts empty.</summary>
        public static void Clear()
        {
            foreach (GameObject go in s_objects.ToArray())
            {
                if ((object)go.transform.parent == null)
                    QueueDestroy(go);
            }
            FlushDestroyed();
            s_timers.Clear();
        }

        internal static void Register(GameObject go)
        {
            s_objects.Add(go);
        }

        internal static void QueueDestroy(Object obj)
        {
            s_destroyQueue.Add(obj);
        }

        /// <summary>Awake once, then OnEnable while the script is enabled and its object active.</summary>
        internal static void Wake(MonoBehaviour b)
        {
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                Send(b, "Awake", null);
            }
            if (b.isActiveAndEnabled)
                Send(b, "OnEnable", null);
        }

        /// <summary>The object and its active children have just turned active or inactive.</summary>
        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b == null)
                    continue;
                if (active)
                {
                    // A script's Awake may switch its own object off again.
                    if (!go.activeInHierarchy)
                        return;
                    Wake(b);
                }
                else if (b.m_awoken && b.m_enabled)
                {
                    Send(b, "OnDisable", null);
                    RemoveTimers(b, true);
                }
            }
            for (int i = 0; i < go.transform.childCount; i++)
            {
                GameObject child = go.transform.GetChild(i).gameObject;
                if (child.activeSelf)
                    HierarchyActiveChanged(child, active);
            }
        }

        /// <summary>Calls a script's method by name, private ones too; as in Unity an exception is logged.</summary>
        internal static void Send(MonoBehaviour b, string message, object value)
        {
            Type[] args = value == null ? Type.EmptyTypes : new Type[] { value.GetType() };
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
                if (m == null)
                    continue;
                try
                {
                    m.Invoke(b, value == null ? null : new object[] { value });
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError(e.InnerException);
                }
                return;
            }
        }

        private static void SendAll(List<MonoBehaviour> live, string message)
        {
            foreach (MonoBehaviour b in live)
            {
                if (b.isActiveAndEnabled)
                    Send(b, message, null);
            }
        }

        internal static void AddTimer(MonoBehaviour owner, string method, IEnumerator routine, float delay)
        {
            Timer timer = new Timer();
            timer.Owner = owner;
            timer.Method = method;
            timer.Routine = routine;
            timer.Due = s_time + delay;
            timer.Frame = Time.frameCount;
            if (routine == null || Resume(timer))
                s_timers.Add(timer);
        }

        internal static void RemoveTimers(MonoBehaviour owner, bool coroutines)
        {
            s_timers.RemoveAll(t => t.Owner == owner && (t.Routine != null) == coroutines);
        }

        private static void RunTimers()
        {
            foreach (Timer timer in s_timers.ToArray())
            {
                if (timer.Frame == Time.frameCount || s_time < timer.Due || !s_timers.Contains(timer))
                    continue;
                s_timers.Remove(timer);
                if (timer.Routine == null)
                    Send(timer.Owner, timer.Method, null);
                else if (Resume(timer))
                    s_timers.Add(timer);
            }
        }

        /// <summary>Runs a coroutine to its next yield; true while it has more to run.</summary>
        private static bool Resume(Timer timer)
        {
            if (!timer.Routine.MoveNext())
                return false;
            // Only WaitForSeconds is waited out. Any other yielded value, null or a nested
            // coroutine alike, resumes the routine next frame, whereas Unity waits for a nested
            // coroutine to finish.
            WaitForSeconds wait = timer.Routine.Current as WaitForSeconds;
            timer.Due = s_time + (wait != null ? wait.m_seconds : 0f);
            timer.Frame = Time.frameCount;
            return true;
        }

        private static void FlushDestroyed()
        {
            while (s_destroyQueue.Count > 0)
            {
                Object obj = s_destroyQueue[0];
                s_destroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed)
                return;
            GameObject go = obj as GameObject;
            Component component = obj as Component;
            if (go != null)
            {
                while (go.transform.childCount > 0)
                    DestroyNow(go.transform.GetChild(go.transform.childCount - 1).gameObject);
                foreach (Component c in go.m_components.ToArray())
                    DestroyNow(c);
                go.m_destroyed = true;
                go.transform.SetParent(null, false);
                s_objects.Remove(go);
            }
            else if (component != null)
            {
                MonoBehaviour b = component as MonoBehaviour;
                if (b != null && b.m_awoken)
                {
                    if (b.isActiveAndEnabled)
                        Send(b, "OnDisable", null);
                    Send(b, "OnDestroy", null);
                    s_timers.RemoveAll(t => t.Owner == b);
                }
                if (!(component is Transform))
                    component.gameObject.m_components.Remove(component);
            }
            obj.m_destroyed = true;
        }
    }

    public static class Time
    {
        public static float time;
        public static float unscaledTime;
        public static float deltaTime;
        public static float fixedDeltaTime = 0.02f;
        public static int frameCount;
    }

    public static class Application
    {
        /// <summary>
        /// Always true here, unlike Unity, where it is false in edit mode.
        /// </summary>
        public static bool isPlaying { get { return true; } }
    }

    public static class Random
    {
        private static System.Random s_random = new System.Random();

        public static void InitState(int seed)
        {
            // A seed gives a repeatable sequence, but not the numbers Unity's generator gives for
            // the same seed. value also comes only in steps of one millionth.
            s_random = new System.Random(seed);
        }

        /// <summary>0 to 1 inclusive.</summary>
        public static float value { get { return (float)s_random.Next(0, 1000001) / 1000000f; } }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        /// <summary>The top is excluded.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive > minInclusive ? s_random.Next(minInclusive, maxExclusive) : minInclusive;
        }
    }

    /// <summary>Writes to the console.</summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogWarning(object message, Object context)
        {
            // The context object is dropped, and only the message is written.
            LogWarning(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }
}
