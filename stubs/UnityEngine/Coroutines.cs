// Stand-in for Unity coroutines (UnityEngine.Coroutine, YieldInstruction, WaitForSeconds, WaitUntil, AsyncOperation, ...) and the scheduler the player loop steps.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>Resumes the coroutine once the scaled clock (Time.time) has advanced by the given seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    /// <summary>Resumes the coroutine at the end of the frame, after LateUpdate.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>Base for waits written as an enumerator that keeps waiting while <see cref="keepWaiting"/> is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    /// <summary>Waits the given seconds of unscaled real time (Time.realtimeSinceStartup).</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double m_WaitUntil = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0) m_WaitUntil = Time.realtimeSinceStartupAsDouble + waitTime;
                bool wait = Time.realtimeSinceStartupAsDouble < m_WaitUntil - 1e-9;
                if (!wait) Reset();
                return wait;
            }
        }

        public override void Reset() { m_WaitUntil = -1; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return !m_Predicate(); } }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return m_Predicate(); } }
    }

    /// <summary>An operation that completes on a later frame (scene load, web request, ...). Yielding it waits for isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> m_Completed;
        internal bool m_IsDone;
        internal float m_Progress;

        public bool isDone { get { return m_IsDone; } }
        public float progress { get { return m_IsDone ? 1f : m_Progress; } }
        public int priority { get; set; }
        /// <summary>
        /// allowSceneActivation is only stored here and nothing reads it, so setting it to false
        /// holds nothing back. In Unity, a scene load with this flag false stops at progress 0.9
        /// and isDone stays false until the flag is set to true.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;

        /// <summary>Raised when the operation completes; a handler added after completion is called at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone) { InvokeHandler(value); return; }
                m_Completed += value;
            }
            remove { m_Completed -= value; }
        }

        internal void StandInComplete()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            m_Progress = 1f;
            Action<AsyncOperation> handlers = m_Completed;
            m_Completed = null;
            if (handlers == null) return;
            foreach (Action<AsyncOperation> h in handlers.GetInvocationList()) InvokeHandler(h);
        }

        private void InvokeHandler(Action<AsyncOperation> h)
        {
            if (h == null) return;
            try { h(this); }
            catch (Exception e) { Debug.LogError(e); }
        }
    }

    /// <summary>A running coroutine, returned by MonoBehaviour.StartCoroutine. Yield it to wait for it to finish.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum WaitKind { NextFrame, Time, EndOfFrame, Async, Coroutine }

        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal WaitKind m_Wait;
        internal double m_ResumeAt;
        internal int m_LastFrame;
        internal int m_EndOfFrameAt;
        internal AsyncOperation m_Async;
        internal Coroutine m_WaitCo;
        internal List<Coroutine> m_Waiters;

        internal Coroutine() { }
    }

    /// <summary>Steps coroutines: the first step runs inside StartCoroutine, later steps in the player loop.</summary>
    internal static class Coroutines
    {
        private static readonly List<Coroutine> s_All = new List<Coroutine>();

        internal static void Clear()
        {
            foreach (Coroutine c in s_All) c.m_Done = true;
            s_All.Clear();
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner is null || owner.m_Destroyed) throw new MissingReferenceException("The MonoBehaviour has been destroyed but you are still trying to start a coroutine on it.");
            if (owner.m_GameObject is null || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine { m_Owner = owner, m_Routine = routine, m_MethodName = methodName };
            c.m_Stack.Push(routine);
            s_All.Add(c);
            owner.m_Coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c == null || c.m_Done) return;
            Finish(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            if (owner.m_Coroutines.Count == 0) return;
            foreach (Coroutine c in owner.m_Coroutines.ToArray()) Finish(c);
            owner.m_Coroutines.Clear();
        }

        private static void Finish(Coroutine c)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            c.m_Stack.Clear();
            if (!(c.m_Owner is null)) c.m_Owner.m_Coroutines.Remove(c);
            if (c.m_Waiters != null)
            {
                foreach (Coroutine w in c.m_Waiters)
                {
                    if (!w.m_Done && w.m_Wait == Coroutine.WaitKind.Coroutine && ReferenceEquals(w.m_WaitCo, c))
                    {
                        w.m_Wait = Coroutine.WaitKind.NextFrame;
                        w.m_WaitCo = null;
                    }
                }
                c.m_Waiters = null;
            }
        }

        private static void Step(Coroutine c)
        {
            if (c.m_Done) return;
            c.m_LastFrame = Time.frameCount;
            int guard = 0;
            while (true)
            {
                if (c.m_Done) return;
                if (c.m_Stack.Count == 0)
                {
                    Finish(c);
                    return;
                }
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    Finish(c);
                    return;
                }
                if (c.m_Done) return;
                if (!moved)
                {
                    if (c.m_Stack.Count > 0 && ReferenceEquals(c.m_Stack.Peek(), top)) c.m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y == null)
                {
                    c.m_Wait = Coroutine.WaitKind.NextFrame;
                    return;
                }
                if (y is WaitForSeconds ws)
                {
                    c.m_Wait = Coroutine.WaitKind.Time;
                    c.m_ResumeAt = Time.timeAsDouble + ws.m_Seconds;
                    return;
                }
                if (y is WaitForEndOfFrame)
                {
                    c.m_Wait = Coroutine.WaitKind.EndOfFrame;
                    c.m_EndOfFrameAt = Engine.InFrame && !Engine.InEndOfFrame ? Time.frameCount : Time.frameCount + 1;
                    return;
                }
                if (y is Coroutine co)
                {
                    if (co.m_Done) continue;
                    c.m_Wait = Coroutine.WaitKind.Coroutine;
                    c.m_WaitCo = co;
                    if (co.m_Waiters == null) co.m_Waiters = new List<Coroutine>();
                    co.m_Waiters.Add(c);
                    return;
                }
                if (y is AsyncOperation op)
                {
                    c.m_Wait = Coroutine.WaitKind.Async;
                    c.m_Async = op;
                    return;
                }
                if (y is IEnumerator nested)
                {
                    if (++guard > 100000)
                    {
                        Debug.LogError("Coroutine nests enumerators without end; stopped.");
                        Finish(c);
                        return;
                    }
                    c.m_Stack.Push(nested);
                    continue;
                }
                c.m_Wait = Coroutine.WaitKind.NextFrame;
                return;
            }
        }

        private static bool Ready(Coroutine c)
        {
            if (c.m_Done) return false;
            int frame = Time.frameCount;
            switch (c.m_Wait)
            {
                case Coroutine.WaitKind.NextFrame:
                    return frame > c.m_LastFrame;
                case Coroutine.WaitKind.Time:
                    return frame > c.m_LastFrame && Time.timeAsDouble + 1e-9 >= c.m_ResumeAt;
                case Coroutine.WaitKind.Async:
                    return frame > c.m_LastFrame && c.m_Async.isDone;
                case Coroutine.WaitKind.Coroutine:
                    return c.m_WaitCo == null || c.m_WaitCo.m_Done;
                default:
                    return false;
            }
        }

        private static bool OwnerAlive(Coroutine c)
        {
            MonoBehaviour o = c.m_Owner;
            return !(o is null) && !o.m_Destroyed && !(o.m_GameObject is null) && o.m_GameObject.activeInHierarchy;
        }

        internal static void RunPhase()
        {
            if (s_All.Count == 0) return;
            Coroutine[] snap = s_All.ToArray();
            foreach (Coroutine c in snap)
            {
                if (c.m_Done) continue;
                if (!OwnerAlive(c))
                {
                    Finish(c);
                    continue;
                }
                if (c.m_Wait == Coroutine.WaitKind.EndOfFrame) continue;
                if (Ready(c)) Step(c);
            }
            s_All.RemoveAll(c => c.m_Done);
        }

        internal static void RunEndOfFrame()
        {
            if (s_All.Count == 0) return;
            Coroutine[] snap = s_All.ToArray();
            int frame = Time.frameCount;
            foreach (Coroutine c in snap)
            {
                if (c.m_Done || c.m_Wait != Coroutine.WaitKind.EndOfFrame || c.m_EndOfFrameAt > frame) continue;
                if (!OwnerAlive(c))
                {
                    Finish(c);
                    continue;
                }
                Step(c);
            }
            s_All.RemoveAll(c => c.m_Done);
        }
    }
}
