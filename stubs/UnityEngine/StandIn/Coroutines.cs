// Part of the Unity engine stand-in: coroutines. A coroutine runs at once up to its first yield,
// then resumes after Update (null, WaitForSeconds, custom yield instructions, other coroutines,
// async operations), after the fixed step (WaitForFixedUpdate) or at the end of the frame
// (WaitForEndOfFrame). Nested IEnumerators run inside their parent. A coroutine stops with its
// owner's GameObject being deactivated or destroyed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        internal enum Phase { Fixed, Update, EndOfFrame }

        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static void Clear() => running.Clear();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string invokeName = null)
        {
            if (routine == null)
            {
                Debug.LogError("Coroutine continue failure");
                return null;
            }
            if (!Runtime.IsLive(owner.gameObject))
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, routine = routine, invokeName = invokeName };
            co.stack.Push(routine);
            running.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            co.steppedFrame = Time.frameCount;
            while (!co.finished)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.finished) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        Finish(co);
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.waitFor = current;
                if (current is WaitForSeconds wait) co.resumeAt = Time.timeD + wait.seconds - 1e-6;
                return;
            }
        }

        static void Finish(Coroutine co)
        {
            co.finished = true;
            running.Remove(co);
        }

        static bool Ready(Coroutine co, Phase phase)
        {
            switch (co.waitFor)
            {
                case WaitForFixedUpdate _:
                    return phase == Phase.Fixed;
                case WaitForEndOfFrame _:
                    return phase == Phase.EndOfFrame;
                case WaitForSeconds _:
                    return phase == Phase.Update && Time.timeD >= co.resumeAt;
                case Coroutine other:
                    return phase == Phase.Update && other.finished;
                case AsyncOperation op:
                    return phase == Phase.Update && op.isDone;
                default:
                    return phase == Phase.Update && co.steppedFrame != Time.frameCount;
            }
        }

        internal static void Resume(Phase phase)
        {
            foreach (Coroutine co in running.ToArray())
            {
                if (co.finished || !Ready(co, phase)) continue;
                if (co.owner == null || !Runtime.IsLive(co.owner.gameObject))
                {
                    Finish(co);
                    continue;
                }
                co.waitFor = null;
                Step(co);
            }
        }

        internal static void Stop(Coroutine co)
        {
            if (co != null) Finish(co);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in running.Where(c => c.owner == (object)owner && c.routine == routine).ToArray()) Finish(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in running.Where(c => c.owner == (object)owner && c.invokeName == null).ToArray()) Finish(co);
        }

        internal static void StopInvokes(MonoBehaviour owner, string name)
        {
            foreach (Coroutine co in running.Where(c => c.owner == (object)owner && c.invokeName != null && (name == null || c.invokeName == name)).ToArray()) Finish(co);
        }

        /// <summary>
        /// A null name here matches only entries without an invoke name, which are plain
        /// coroutines, while Unity's IsInvoking() with no name reports whether any Invoke is
        /// pending on the behaviour.
        /// </summary>
        internal static bool IsInvoking(MonoBehaviour owner, string name) =>
            running.Any(c => c.owner == (object)owner && c.invokeName == name && !c.finished);
    }
}
