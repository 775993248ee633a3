// Stand-in for the engine's player loop and Time (UnityEngine). Host entry: EngineLoop.RunFrames runs whole
// frames of 1/60 s: Start, FixedUpdate steps of Time.fixedDeltaTime (with bodies moved), Update, coroutines,
// LateUpdate, OnGUI with a Repaint event, then delayed Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal const float FrameSeconds = 1f / 60f;
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<Object, double>> pendingDestroy = new List<KeyValuePair<Object, double>>();
        internal static double time;
        internal static double unscaledTime;
        internal static double fixedTime;
        internal static bool inFixed;
        internal static int frameCount;
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double realOffset;
        private static double lastFrameReal;

        // Wall clock since the engine loop was first touched; a frame never takes less than 1/60 s of it.
        internal static double Real => clock.Elapsed.TotalSeconds + realOffset;

        // Behaviours in [DefaultExecutionOrder] order, then in the order they were added.
        internal static void Register(MonoBehaviour mb)
        {
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(mb.GetType(), typeof(DefaultExecutionOrder), true);
            mb.m_Order = attr != null ? attr.order : 0;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].m_Order > mb.m_Order) i--;
            behaviours.Insert(i, mb);
        }

        public static void RunFrames(int count)
        {
            for (int n = 0; n < count; n++)
            {
                frameCount++;
                // Real time is pushed forward so that each frame takes at least 1/60 s, without
                // waiting. So realtimeSinceStartup is not pure wall-clock time here, unlike in the
                // engine.
                realOffset += Math.Max(0.0, lastFrameReal + FrameSeconds - Real);
                lastFrameReal = Real;
                unscaledTime += FrameSeconds;
                Time.s_DeltaTime = FrameSeconds * Time.timeScale;
                time += Time.s_DeltaTime;
                RunStarts();
                while (Time.fixedDeltaTime > 0f && fixedTime + Time.fixedDeltaTime <= time + 1e-7)
                {
                    fixedTime += Time.fixedDeltaTime;
                    inFixed = true;
                    Call(Msg.FixedUpdate);
                    Physics.Step(Time.fixedDeltaTime);
                    inFixed = false;
                }
                RunStarts();
                Call(Msg.Update);
                Resume();
                Call(Msg.LateUpdate);
                // OnGUI runs once per frame here, with only a Repaint event. The engine calls it
                // at least twice per frame, with a Layout event before the Repaint.
                Event.current = new Event { type = EventType.Repaint };
                Call(Msg.OnGUI);
                var due = pendingDestroy.FindAll(p => p.Value <= time);
                pendingDestroy.RemoveAll(p => p.Value <= time);
                due.ForEach(p => p.Key.DestroyNow());
                behaviours.RemoveAll(b => b.m_Destroyed);
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.m_Started || !mb.m_Awoken || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                if (Messages.Send(mb, Msg.Start) is IEnumerator routine) mb.StartCoroutine(routine);
            }
        }

        private static void Call(Msg msg)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.m_Started && mb.isActiveAndEnabled && Messages.Of(mb, msg) != null) Messages.Send(mb, msg);
            }
        }

        private static void Resume()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                c.done |= !c.owner || !c.owner.gameObject.activeInHierarchy;
                if (!c.done && c.Ready()) c.Step();
            }
            coroutines.RemoveAll(c => c.done);
        }
    }

    public static class Time
    {
        internal static float s_DeltaTime = EngineLoop.FrameSeconds;

        public static float time => (float)(EngineLoop.inFixed ? EngineLoop.fixedTime : EngineLoop.time);
        public static float deltaTime => EngineLoop.inFixed ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => (float)EngineLoop.unscaledTime;
        public static float unscaledDeltaTime => EngineLoop.FrameSeconds;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => EngineLoop.frameCount;
        public static float realtimeSinceStartup => (float)EngineLoop.Real;
    }
}
