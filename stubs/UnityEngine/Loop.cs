// Stand-in for Unity's native player loop (not Unity API): drives MonoBehaviour messages, the
// virtual clock, one-frame input, the IMGUI pass and end-of-frame destruction.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_destroyQueue = new List<Object>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messages =
            new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static bool s_inFrame, s_quitRequested;

        /// <summary>True once <see cref="Quit"/> has run.</summary>
        public static bool HasQuit { get; private set; }

        /// <summary>One frame: clock, Start, Update, IMGUI (OnGUI), deferred destroys.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            s_inFrame = true;
            try
            {
                Time.frameCount++;
                Time.deltaTime = dt;
                Time.time += dt;
                Time.realtimeSinceStartup += dt;
                Input.BeginFrame();

                MonoBehaviour[] list = s_behaviours.ToArray();
                foreach (MonoBehaviour b in list)
                {
                    if (Runs(b) && !b.Started)
                    {
                        b.Started = true;
                        Send(b, "Start");
                    }
                }
                // No FixedUpdate or LateUpdate is ever sent in this stub, unlike Unity.
                foreach (MonoBehaviour b in list)
                {
                    if (Runs(b) && b.Started) Send(b, "Update");
                }

                // OnGUI is sent once per frame here. Unity sends it once per IMGUI event, which is
                // at least a Layout and a Repaint pass per frame, so here each control is drawn
                // and can take a click only once per frame.
                GUI.BeginPass();
                foreach (MonoBehaviour b in list)
                {
                    if (Runs(b) && b.Started) Send(b, "OnGUI");
                }

                RunDestroys();
                Input.EndFrame();
            }
            finally
            {
                s_inFrame = false;
            }
            if (s_quitRequested) Quit();
        }

        /// <summary>OnApplicationQuit on every live behaviour, then destroys every object.</summary>
        public static void Quit()
        {
            if (HasQuit) return;
            HasQuit = true;
            foreach (MonoBehaviour b in s_behaviours.ToArray())
            {
                if (!b.Destroyed) Send(b, "OnApplicationQuit");
            }
            foreach (Component c in Component.Live.ToArray())
            {
                if (c.gameObject != null) s_destroyQueue.Add(c.gameObject);
            }
            RunDestroys();
        }

        internal static void RequestQuit()
        {
            if (s_inFrame) s_quitRequested = true; else Quit();
        }

        internal static void Register(MonoBehaviour b)
        {
            s_behaviours.Add(b);
            b.Awoken = true;
            // Awake is sent at once whatever the object's active state, and no OnEnable follows.
            // Unity holds back Awake on an inactive GameObject until it is activated, and sends
            // OnEnable to an enabled behaviour.
            Send(b, "Awake");
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!s_destroyQueue.Contains(obj)) s_destroyQueue.Add(obj);
        }

        static bool Runs(MonoBehaviour b)
        {
            return !b.Destroyed && b.enabled && b.gameObject != null && b.gameObject.ActiveInHierarchy;
        }

        static void RunDestroys()
        {
            // OnDestroy may queue more objects; keep going until the queue is empty.
            while (s_destroyQueue.Count > 0)
            {
                Object[] batch = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                foreach (Object o in batch) o.DestroyNow();
            }
            s_behaviours.RemoveAll(b => b.Destroyed);
        }

        /// <summary>Calls a parameterless message declared on the behaviour's type or a base type
        /// (any visibility); an exception is printed, like Unity logging it.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m = Find(b.GetType(), message);
            if (m == null) return;
            try
            {
                m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(b.GetType().FullName + "." + message + ": " + e.InnerException);
            }
        }

        static MethodInfo Find(Type type, string message)
        {
            if (!s_messages.TryGetValue(type, out Dictionary<string, MethodInfo> map))
                s_messages[type] = map = new Dictionary<string, MethodInfo>();
            if (map.TryGetValue(message, out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            map[message] = found;
            return found;
        }
    }
}
