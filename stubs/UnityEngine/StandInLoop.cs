// Stand-in for Unity: the player loop (Start, Update, LateUpdate, OnGUI, coroutines), stepped by the host or tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StandInLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<float, Action>> s_scheduled = new List<KeyValuePair<float, Action>>();

        internal static void Register(MonoBehaviour b) { lock (s_behaviours) s_behaviours.Add(b); }
        internal static void Unregister(MonoBehaviour b) { lock (s_behaviours) s_behaviours.Remove(b); }
        internal static void Schedule(float due, Action a) => s_scheduled.Add(new KeyValuePair<float, Action>(due, a));

        // One frame: destroys left from between frames, Time advances, Start (once) then Update, delayed Destroy, coroutines, LateUpdate, OnGUI, delayed Destroy.
        public static void Step(float dt = 0.02f)
        {
            // What the host or a test destroyed between frames is gone before this frame's Updates.
            RunScheduled();
            Time.Advance(dt);
            Input.BeginFrame();
            MonoBehaviour[] all;
            lock (s_behaviours) all = s_behaviours.ToArray();

            foreach (var b in all)
            {
                if (!b.m_live || b.m_started) continue;
                b.m_started = true;
                b.Call(b.m_life.Start);
            }
            foreach (var b in all) if (b.m_live && b.m_started) b.Call(b.m_life.Update);

            RunScheduled();
            RunCoroutines(all);
            foreach (var b in all) if (b.m_live && b.m_started) b.Call(b.m_life.LateUpdate);
            StandInScreen.BeginGUIFrame();
            foreach (var b in all)
            {
                if (!b.m_live || !b.m_started || b.m_life.OnGUI == null) continue;
                // Each behaviour's OnGUI runs once per frame here; Unity calls OnGUI several times
                // a frame, once for each GUI event such as layout and repaint.
                Event.BeginGUI();
                b.Call(b.m_life.OnGUI);
            }
            StandInScreen.EndGUIFrame();
            RunScheduled();
        }

        // Delayed Destroy calls that are due: after the Updates, and again at the end of the frame.
        private static void RunScheduled()
        {
            foreach (var s in s_scheduled.Where(s => s.Key <= Time.time).ToArray())
            {
                s_scheduled.Remove(s);
                s.Value();
            }
        }

        private static void RunCoroutines(MonoBehaviour[] all)
        {
            foreach (var b in all)
            {
                if (b.m_destroyed) continue;
                foreach (var co in b.m_coroutines.ToArray())
                {
                    if (co.m_done) { b.m_coroutines.Remove(co); continue; }
                    if (co.m_startFrame == Time.frameCount) continue;
                    if (co.IsWaiting()) continue;
                    co.Advance();
                    if (co.m_done) b.m_coroutines.Remove(co);
                }
            }
        }

        public static void Run(float seconds)
        {
            int frames = (int)Math.Ceiling(seconds / 0.02 - 1e-6);
            for (int i = 0; i < frames; i++) Step(0.02f);
        }

        // On exit: OnApplicationQuit of every live behaviour, then every object goes (OnDestroy), as Unity does.
        public static void Quit()
        {
            MonoBehaviour[] all;
            lock (s_behaviours) all = s_behaviours.ToArray();
            foreach (var b in all) if (!b.m_destroyed && b.m_awoken) b.Call(b.m_life.OnApplicationQuit);
            foreach (var go in Object.LiveOf(typeof(GameObject), true).Cast<GameObject>().Where(g => g.transform.parent == null).ToArray()) Object.DestroyImmediate(go);
        }
    }

    public class YieldInstruction
    {
        internal virtual bool KeepWaiting() => false;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private object m_wait;
        private float m_waitUntil;
        internal bool m_done;
        internal int m_startFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_root = routine;
            m_stack.Push(routine);
        }

        internal bool IsWaiting()
        {
            switch (m_wait)
            {
                case null: return false;
                case WaitForSeconds w: return Time.time < m_waitUntil;
                case Coroutine c: return !c.m_done;
                case YieldInstruction y: return y.KeepWaiting();
                default: return false;
            }
        }

        // Runs the routine until its next yield (nested IEnumerators run in place).
        internal void Advance()
        {
            m_wait = null;
            m_startFrame = -1;
            while (m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    m_done = true;
                    return;
                }
                if (m_done) return;
                if (!moved) { m_stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { m_stack.Push(nested); continue; }
                m_wait = y;
                if (y is WaitForSeconds ws) m_waitUntil = Time.time + ws.m_Seconds;
                m_startFrame = Time.frameCount;
                return;
            }
            m_done = true;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
}
