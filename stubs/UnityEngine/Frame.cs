// Stand-in for Unity's player loop and Time, written from the plug-in's calls. Time is simulated: the host
// (example/ or a test) calls Frame.Run(deltaTime) once per frame, which advances Time, runs Start/Update/
// LateUpdate on every live, active, enabled MonoBehaviour, steps coroutines and runs delayed calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float waitUntil = -1f;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    /// <summary>The host's per-frame entry (not a Unity type).</summary>
    public static class Frame
    {
        private sealed class Delayed { internal float at; internal Action action; internal MonoBehaviour owner; }

        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Delayed> delayed = new List<Delayed>();

        /// <summary>Raised at the end of every frame (the input stand-in clears this frame's key presses here).</summary>
        public static event Action EndOfFrame;

        public static void Run(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;

            List<MonoBehaviour> live = Behaviours();
            foreach (MonoBehaviour b in live)
            {
                if (!b.isActiveAndEnabled || b.started) continue;
                b.started = true;
                Messages.Send(b, "Start");
            }
            foreach (MonoBehaviour b in live) if (b.isActiveAndEnabled) Messages.Send(b, "Update");
            foreach (MonoBehaviour b in live) if (b.isActiveAndEnabled) Messages.Send(b, "LateUpdate");

            foreach (Coroutine c in coroutines.ToList()) Step(c);
            coroutines.RemoveAll(c => c.done);

            foreach (Delayed d in delayed.Where(d => Time.time >= d.at).ToList())
            {
                delayed.Remove(d);
                d.action();
            }
            EndOfFrame?.Invoke();
        }

        private static List<MonoBehaviour> Behaviours() =>
            GameObject.Live().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            if (c.done) return;
            if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
            if (c.waitUntil >= 0f && Time.time < c.waitUntil) return;
            c.waitUntil = -1f;
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                if (!top.MoveNext()) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case WaitForSeconds wait: c.waitUntil = Time.time + wait.seconds; return;
                    default: return;
                }
            }
            c.done = true;
        }

        internal static void Schedule(float seconds, Action action, MonoBehaviour owner = null) =>
            delayed.Add(new Delayed { at = Time.time + seconds, action = action, owner = owner });
    }
}
