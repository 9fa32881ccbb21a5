// Stand-in for UnityEngine (CoreModule): MonoBehaviour, coroutines and their yield instructions.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// StartCoroutine gives Unity's error when the object is inactive or destroyed, and otherwise
    /// hands the routine to Coroutines. Coroutine holds a stack of nested enumerators and its wait
    /// state.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        // Every live MonoBehaviour, in creation order (the frame loop walks it).
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();

        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                return null;
            }
            if (gameObject == null || !gameObject.activeInHierarchy || destroyed)
            {
                Engine.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
    }

    public class YieldInstruction
    {
    }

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
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt;
        internal Coroutine waitingFor;
        internal bool done;
        internal int lastStepFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }
}
