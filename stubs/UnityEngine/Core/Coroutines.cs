// Stand-in for UnityEngine (CoreModule): the coroutine scheduler behind MonoBehaviour.StartCoroutine.
// yield null waits a frame, WaitForSeconds waits simulated seconds, an IEnumerator runs nested,
// a Coroutine is waited for until it ends.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Keeps the running coroutines in one list and runs each as a stack of enumerators: Start
    /// steps the body at once to its first yield, RunFrame resumes each one that is due, and Step
    /// pops finished enumerators until a yield asks to wait. A coroutine ends when its owner is
    /// destroyed or inactive, or when its body throws, which is logged.
    /// </summary>
    internal static class Coroutines
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine(owner, routine);
            Running.Add(co);
            // Like Unity, the body runs at once up to its first yield.
            Step(co);
            return co;
        }

        // Resumes every coroutine that is due this frame.
        internal static void RunFrame()
        {
            foreach (Coroutine co in Running.ToArray())
            {
                if (co.done)
                {
                    continue;
                }
                if (!Object.Alive(co.owner) || !co.owner.gameObject.activeInHierarchy)
                {
                    co.done = true;
                    continue;
                }
                if (co.lastStepFrame == Time.frameCount)
                {
                    continue;
                }
                if (co.waitingFor != null && !co.waitingFor.done)
                {
                    continue;
                }
                if (Time.time < co.resumeAt - Engine.TimeSlack)
                {
                    continue;
                }
                Step(co);
            }
            Running.RemoveAll(c => c.done);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in Running)
            {
                if (co.owner == (object)owner)
                {
                    co.done = true;
                }
            }
        }

        // A coroutine that waited for one that just ended goes on in the same frame.
        private static void ResumeWaiters(Coroutine ended)
        {
            foreach (Coroutine co in Running.ToArray())
            {
                if (co.waitingFor == ended && !co.done && Object.Alive(co.owner))
                {
                    Step(co);
                }
            }
        }

        private static void Step(Coroutine co)
        {
            co.lastStepFrame = Time.frameCount;
            co.waitingFor = null;
            co.resumeAt = 0f;
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Engine.LogException(e);
                    co.done = true;
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        co.done = true;
                        ResumeWaiters(co);
                    }
                    continue;
                }
                object y = top.Current;
                if (y is WaitForSeconds w)
                {
                    co.resumeAt = Time.time + w.seconds;
                    return;
                }
                if (y is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                if (y is Coroutine other)
                {
                    if (other.done)
                    {
                        continue;
                    }
                    co.waitingFor = other;
                    return;
                }
                // null or anything else: the next frame.
                return;
            }
        }
    }
}
