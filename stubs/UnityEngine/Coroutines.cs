// Stand-in for the Unity engine (UnityEngine): coroutines and what they yield. Not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    // Waits in game time.
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();   // nested IEnumerators on top
        internal object waitingFor;        // null: next frame; WaitForSeconds: until resumeAt; Coroutine: until done
        internal double resumeAt;
        internal int steppedFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Engine.Log("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            (owner.runningCoroutines ??= new List<Coroutine>()).Add(co);
            running.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            if (co == null || co.done) return;
            co.done = true;
            co.owner.runningCoroutines?.Remove(co);
        }

        // Runs the coroutine until its next yield that waits.
        static void Step(Coroutine co)
        {
            co.steppedFrame = Time.frameCount;
            co.waitingFor = null;
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Engine.LogException(e);
                    Stop(co);
                    return;
                }
                if (co.done) return;
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) Stop(co);
                    continue;   // the parent resumes at once
                }
                var yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                if (yielded is Coroutine other && other.done) continue;
                if (yielded is WaitForSeconds wait) co.resumeAt = Time.Now + wait.seconds;
                co.waitingFor = yielded;
                return;
            }
        }

        // The frame's coroutine pass: resumes yield-null ones and those whose wait is over.
        internal static void Tick()
        {
            foreach (var co in running.ToArray())
            {
                if (co.done || co.steppedFrame == Time.frameCount) continue;
                if (co.owner.wasDestroyed || !co.owner.gameObject.activeInHierarchy)
                {
                    Stop(co);
                    continue;
                }
                if (co.waitingFor is WaitForSeconds && Time.Now < co.resumeAt - 1e-9) continue;
                if (co.waitingFor is Coroutine other && !other.done) continue;
                Step(co);
            }
            running.RemoveAll(c => c.done);
        }
    }
}
