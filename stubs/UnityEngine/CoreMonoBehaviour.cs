// Stand-in for the engine's MonoBehaviour (UnityEngine): script messages found by reflection, coroutines
// (yield null, WaitForSeconds, nested IEnumerator) and the yield instruction types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal enum Msg
    {
        Awake,
        OnEnable,
        Start,
        Update,
        FixedUpdate,
        LateUpdate,
        OnGUI,
        OnDisable,
        OnDestroy
    }

    internal static class Messages
    {
        private static readonly Dictionary<Type, MethodInfo[]> cache = new Dictionary<Type, MethodInfo[]>();

        // The most derived parameterless method of each message name, private ones of base classes included.
        internal static MethodInfo Of(Object target, Msg msg)
        {
            Type type = target.GetType();
            if (!cache.TryGetValue(type, out var methods))
            {
                cache[type] = methods = new MethodInfo[(int)Msg.OnDestroy + 1];
                for (Type t = type; t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                {
                    for (int i = 0; i < methods.Length; i++)
                    {
                        methods[i] = methods[i] ?? t.GetMethod(((Msg)i).ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                }
            }
            return methods[(int)msg];
        }

        // Errors in a message are logged and the frame goes on, as in the engine.
        internal static object Send(Object target, Msg msg)
        {
            try
            {
                return Of(target, msg)?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return null;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal int m_Order;

        internal void Wake()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                Messages.Send(this, Msg.Awake);
            }
            if (isActiveAndEnabled) Messages.Send(this, Msg.OnEnable);
        }

        internal void Sleep()
        {
            if (m_Awoken && m_Enabled) Messages.Send(this, Msg.OnDisable);
            StopAllCoroutines();
        }

        internal override void Teardown(bool wasActive)
        {
            if (wasActive) Sleep();
            StopAllCoroutines();
            m_Destroyed = true;
            if (m_Awoken) Messages.Send(this, Msg.OnDestroy);
        }

        // Runs the routine at once up to its first yield; the frame loop resumes it.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            c.Step();
            if (!c.done) EngineLoop.coroutines.Add(c);
            return c;
        }

        public void StopAllCoroutines() => EngineLoop.coroutines.ForEach(c => c.done |= ReferenceEquals(c.owner, this));
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal double until;
        internal bool done;

        /// <summary>
        /// Only WaitForSeconds holds a coroutine back here. Any other yielded value, including a
        /// Coroutine, counts as ready, so the routine resumes on the next step. In Unity, yielding
        /// a Coroutine waits until that coroutine has finished.
        /// </summary>
        internal bool Ready() => !(wait is WaitForSeconds) || EngineLoop.time >= until;

        internal void Step()
        {
            while (!done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                wait = top.Current;
                if (wait is WaitForSeconds w) until = EngineLoop.time + w.m_Seconds;
                return;
            }
            done = true;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }
}
