// Stand-in for UnityEngine (CoreModule): how the engine sends a component its messages (Awake,
// OnEnable, Start, Update, ..., OnDisable, OnDestroy) and carries out Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Lifecycle
    {
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<(Object obj, float due)> pending = new List<(Object, float)>();

        // The message method the type declares or inherits (private too), without parameters.
        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found))
            {
                return found;
            }
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                found = t.GetMethod(name, Declared, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    break;
                }
            }
            messages[(type, name)] = found;
            return found;
        }

        internal static bool Has(Component c, string name) => Message(c.GetType(), name) != null;

        // Sends a message; what it throws is logged, as Unity does, and the frame goes on.
        internal static object Send(Component c, string name)
        {
            MethodInfo m = Message(c.GetType(), name);
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Engine.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Engine.LogException(e);
            }
            return null;
        }

        // Awake, then OnEnable when enabled: a component's first moment on an active object.
        internal static void Wake(Component c)
        {
            if (c.awoken || c.destroyed)
            {
                return;
            }
            c.awoken = true;
            Send(c, "Awake");
            if (c is Behaviour b && b.enabled && !c.destroyed && c.gameObject.activeInHierarchy)
            {
                Send(c, "OnEnable");
            }
        }

        // go's activeInHierarchy just flipped: tell its components and its active children's.
        internal static void ActivationChanged(GameObject go)
        {
            if (go.IsAsset || go.destroyed)
            {
                return;
            }
            bool active = go.activeInHierarchy;
            foreach (Component c in go.components.ToArray())
            {
                if (c.destroyed)
                {
                    continue;
                }
                if (active)
                {
                    if (!c.awoken)
                    {
                        Wake(c);
                    }
                    else if (c is Behaviour b && b.enabled)
                    {
                        Send(c, "OnEnable");
                    }
                }
                else
                {
                    if (c is Behaviour b && b.enabled && c.awoken)
                    {
                        Send(c, "OnDisable");
                    }
                    if (c is MonoBehaviour mb)
                    {
                        Coroutines.StopAll(mb);
                    }
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                // A child switched off itself stays off whatever its parent does.
                if (child.gameObject.activeSelf)
                {
                    ActivationChanged(child.gameObject);
                }
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            GameObject go = b.gameObject;
            if (go == null || b.destroyed || !b.awoken || go.IsAsset || !go.activeInHierarchy)
            {
                return;
            }
            Send(b, b.enabled ? "OnEnable" : "OnDisable");
        }

        // Start for a MonoBehaviour that is enabled on an active object and has not started.
        internal static void StartIfDue(MonoBehaviour mb)
        {
            if (mb.started || !Runs(mb))
            {
                return;
            }
            mb.started = true;
            if (Send(mb, "Start") is IEnumerator routine && Runs(mb))
            {
                mb.StartCoroutine(routine);
            }
        }

        // Gets Update and its kin this frame.
        internal static bool Runs(MonoBehaviour mb)
        {
            return !mb.destroyed && mb.awoken && mb.enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy && !mb.gameObject.IsAsset;
        }

        internal static void QueueDestroy(Object obj, float due)
        {
            pending.Add((obj, due));
        }

        // Carries out the destroys that are due; later ones wait.
        internal static void DestroyDue()
        {
            List<(Object obj, float due)> now = pending.FindAll(p => p.due <= Time.time + Engine.TimeSlack);
            pending.RemoveAll(p => p.due <= Time.time + Engine.TimeSlack);
            foreach ((Object obj, float due) in now)
            {
                DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Transform)
            {
                Engine.LogError("Destroying the transform component is not allowed; destroy the GameObject.");
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
            }
            else
            {
                Forget(obj);
            }
        }

        private static void DestroyGameObject(GameObject root)
        {
            List<GameObject> all = root.Hierarchy(true);
            foreach (GameObject g in all)
            {
                bool active = g.activeInHierarchy && !g.IsAsset;
                foreach (Component c in g.components.ToArray())
                {
                    if (active && c.awoken && c is Behaviour b && b.enabled && !c.destroyed)
                    {
                        Send(c, "OnDisable");
                    }
                }
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c.awoken && !c.destroyed)
                    {
                        Send(c, "OnDestroy");
                    }
                }
            }
            Transform rt = root.transform;
            rt.parentT?.children.Remove(rt);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components)
                {
                    if (c is MonoBehaviour mb)
                    {
                        Coroutines.StopAll(mb);
                    }
                    Forget(c);
                }
                Forget(g);
            }
        }

        private static void DestroyComponent(Component c)
        {
            GameObject go = c.gameObject;
            bool active = go != null && go.activeInHierarchy && !go.IsAsset;
            if (active && c.awoken && c is Behaviour b && b.enabled)
            {
                Send(c, "OnDisable");
            }
            if (c.awoken)
            {
                Send(c, "OnDestroy");
            }
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
            }
            go?.components.Remove(c);
            Forget(c);
        }

        private static void Forget(Object o)
        {
            o.destroyed = true;
            Object.Live.Remove(o);
            if (o is MonoBehaviour mb)
            {
                MonoBehaviour.All.Remove(mb);
            }
        }
    }
}
