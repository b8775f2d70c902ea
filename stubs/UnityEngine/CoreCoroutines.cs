// Stand-in for Unity's coroutines, yield instructions, AsyncOperation and MonoBehaviour.Invoke scheduling (UnityEngine.CoreModule), run by PlayerLoopStandIn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal CoroutineRunner.Wait m_Wait;
        internal double m_WaitTime;
        internal int m_WaitFrame;
        internal Coroutine m_WaitCoroutine;
        internal AsyncOperation m_WaitOperation;
        internal List<Coroutine> m_Waiters;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_Until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.unscaledTimeD + waitTime;
                if (Time.unscaledTimeD < m_Until) return true;
                m_Until = -1;
                return false;
            }
        }
        public override void Reset() { m_Until = -1; }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> m_Completed;
        public bool isDone { get; private set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }
        internal void Complete()
        {
            if (isDone) return;
            isDone = true; progress = 1f;
            var c = m_Completed; m_Completed = null;
            try { c?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    internal static class CoroutineRunner
    {
        internal enum Wait { None, NextFrame, Seconds, EndOfFrame, Fixed, Coroutine, Operation }
        internal enum Phase { Frame, Fixed, EndOfFrame }
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.m_Destroyed || owner.m_GameObject == null) return null;
            if (!owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = methodName };
            co.m_Stack.Push(routine);
            s_Running.Add(co);
            Step(co);
            return co;
        }

        public static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return;
            foreach (var co in s_Running) if (!co.m_Done && co.m_Owner == owner && ReferenceEquals(co.m_Root, routine)) Kill(co);
        }
        public static void Stop(MonoBehaviour owner, Coroutine co) { if (co != null && !co.m_Done && co.m_Owner == owner) Kill(co); }
        public static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (var co in s_Running) if (!co.m_Done && co.m_Owner == owner && co.m_MethodName == methodName) Kill(co);
        }
        public static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in s_Running) if (!co.m_Done && ReferenceEquals(co.m_Owner, owner)) Kill(co);
        }
        public static void Clear() => s_Running.Clear();
        static void Kill(Coroutine co) { co.m_Done = true; co.m_Stack.Clear(); }

        static bool OwnerOk(Coroutine co) => !co.m_Owner.m_Destroyed && co.m_Owner.m_GameObject != null && co.m_Owner.m_GameObject.m_ActiveCached;

        public static void Resume(Phase phase)
        {
            if (s_Running.Count == 0) return;
            foreach (var co in s_Running.ToArray())
            {
                if (co.m_Done) continue;
                if (!OwnerOk(co)) { Kill(co); continue; }
                bool ready;
                switch (phase)
                {
                    case Phase.Fixed: ready = co.m_Wait == Wait.Fixed; break;
                    case Phase.EndOfFrame: ready = co.m_Wait == Wait.EndOfFrame; break;
                    default:
                        ready = co.m_Wait switch
                        {
                            Wait.NextFrame => Time.frameCount >= co.m_WaitFrame,
                            Wait.Seconds => Time.frameCount >= co.m_WaitFrame && Time.timeD >= co.m_WaitTime,
                            Wait.Coroutine => co.m_WaitCoroutine.m_Done,
                            Wait.Operation => co.m_WaitOperation.isDone,
                            _ => false,
                        };
                        break;
                }
                if (ready) Step(co);
            }
            s_Running.RemoveAll(c => c.m_Done);
        }

        static void Step(Coroutine co)
        {
            co.m_Wait = Wait.None;
            while (!co.m_Done)
            {
                if (co.m_Stack.Count == 0) { Finish(co); return; }
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (co.m_Done) return;
                if (!moved) { co.m_Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case null: NextFrame(co); return;
                    case WaitForSeconds w:
                        co.m_Wait = Wait.Seconds; co.m_WaitTime = Time.timeD + w.m_Seconds; co.m_WaitFrame = Time.frameCount + 1; return;
                    case WaitForEndOfFrame _: co.m_Wait = Wait.EndOfFrame; return;
                    case WaitForFixedUpdate _: co.m_Wait = Wait.Fixed; return;
                    case Coroutine c:
                        if (c.m_Done) { NextFrame(co); return; }
                        co.m_Wait = Wait.Coroutine; co.m_WaitCoroutine = c;
                        (c.m_Waiters ??= new List<Coroutine>()).Add(co);
                        return;
                    case AsyncOperation op:
                        if (op.isDone) { NextFrame(co); return; }
                        co.m_Wait = Wait.Operation; co.m_WaitOperation = op; return;
                    case IEnumerator nested:
                        if (co.m_Stack.Count > 256) { Debug.LogError("Coroutine nesting too deep"); Finish(co); return; }
                        co.m_Stack.Push(nested); continue;
                    default: NextFrame(co); return;
                }
            }
        }
        static void NextFrame(Coroutine co) { co.m_Wait = Wait.NextFrame; co.m_WaitFrame = Time.frameCount + 1; }

        // A finished coroutine resumes the coroutines that wait on it at once.
        static void Finish(Coroutine co)
        {
            co.m_Done = true; co.m_Stack.Clear();
            var waiters = co.m_Waiters; co.m_Waiters = null;
            if (waiters == null) return;
            foreach (var w in waiters)
                if (!w.m_Done && w.m_Wait == Wait.Coroutine && w.m_WaitCoroutine == co && OwnerOk(w)) Step(w);
        }
    }

    internal static class InvokeScheduler
    {
        sealed class Entry { public MonoBehaviour target; public string name; public double at, repeat; public bool cancelled; }
        static readonly List<Entry> s_Entries = new List<Entry>();

        public static void Add(MonoBehaviour target, string name, float time, float repeat) =>
            s_Entries.Add(new Entry { target = target, name = name, at = Time.timeD + Math.Max(0f, time), repeat = repeat });
        public static void Cancel(MonoBehaviour target, string name)
        {
            foreach (var e in s_Entries) if (ReferenceEquals(e.target, target) && (name == null || e.name == name)) e.cancelled = true;
        }
        public static bool IsInvoking(MonoBehaviour target, string name)
        {
            foreach (var e in s_Entries) if (!e.cancelled && ReferenceEquals(e.target, target) && (name == null || e.name == name)) return true;
            return false;
        }
        public static void Clear() => s_Entries.Clear();

        public static void Run()
        {
            if (s_Entries.Count == 0) return;
            var due = s_Entries.FindAll(e => !e.cancelled && e.at <= Time.timeD);
            due.Sort((a, b) => a.at.CompareTo(b.at));
            foreach (var e in due)
            {
                if (e.cancelled) continue;
                if (e.target.m_Destroyed) { e.cancelled = true; continue; }
                var m = MessageTable.FindMethod(e.target.GetType(), e.name, 0);
                if (m == null) { Debug.LogError("Trying to Invoke method: " + e.target.GetType().Name + "." + e.name + " couldn't be called."); e.cancelled = true; continue; }
                if (e.repeat > 0) { e.at += e.repeat; if (e.at <= Time.timeD) e.at = Time.timeD + e.repeat; }
                else e.cancelled = true;
                PlayerLoopStandIn.Call(e.target, m);
            }
            s_Entries.RemoveAll(e => e.cancelled);
        }
    }
}
