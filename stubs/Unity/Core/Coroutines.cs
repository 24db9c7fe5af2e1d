// Stand-in for UnityEngine (Unity engine): coroutines and yield instructions (Coroutine, WaitForSeconds, WaitForSecondsRealtime,
// WaitForEndOfFrame, CustomYieldInstruction, AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int kind;          // 0 next frame, 1 game time, 2 end of frame, 3 another coroutine or operation
        internal double until;
        internal object waitFor;
        internal int yieldFrame;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;   // Unity's name: the mod finds it by name
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        readonly float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < until - 1e-6) return true;
                until = -1;
                return false;
            }
        }
    }

    /// <summary>
    /// Only isDone is given here; Unity's AsyncOperation also has progress, priority,
    /// allowSceneActivation and a completed event.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        internal bool finished;
        public virtual bool isDone => finished;
        // called by whoever finishes the operation
        protected internal void Complete() => finished = true;
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            running.Add(c);
            Step(c);
            return c;
        }

        // runs the routine up to its next yield; a nested IEnumerator runs at once, inside it
        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.done = true;
                    break;
                }
                if (c.done) break;
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                object y = top.Current;
                c.yieldFrame = Time.frameCount;
                c.waitFor = null;
                switch (y)
                {
                    case WaitForSeconds w:
                        c.kind = 1;
                        c.until = Time.timeAsDouble + w.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        c.kind = 2;
                        return;
                    case Coroutine _:
                    case AsyncOperation _:
                        c.kind = 3;
                        c.waitFor = y;
                        return;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    default:
                        c.kind = 0;
                        return;
                }
            }
            running.Remove(c);
        }

        static bool Ready(Coroutine c, bool endOfFrame)
        {
            if (endOfFrame) return c.kind == 2;
            switch (c.kind)
            {
                case 0: return c.yieldFrame < Time.frameCount;
                case 1: return Time.timeAsDouble >= c.until - 1e-6;
                case 3: return c.waitFor is Coroutine o ? o.done : ((AsyncOperation)c.waitFor).isDone;
                default: return false;
            }
        }

        internal static void Resume(bool endOfFrame)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) { Kill(c); continue; }
                if (Ready(c, endOfFrame)) Step(c);
            }
        }

        static void Kill(Coroutine c)
        {
            c.done = true;
            running.Remove(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running.ToArray()) if (c.owner == owner) Kill(c);
        }

        internal static void Clear() => running.Clear();
    }
}
