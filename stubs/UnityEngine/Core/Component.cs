// Stand-in for UnityEngine (CoreModule): Component and Behaviour.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;
        // Awake has run (and so OnDestroy is due when it goes).
        internal bool awoken;

        public GameObject gameObject => go;

        public Transform transform => go?.transform;

        public string tag
        {
            get => go.tag;
            set => go.tag = value;
        }

        internal override string GetName() => go != null ? go.name : base.GetName();

        internal override void SetName(string value)
        {
            if (go != null)
            {
                go.name = value;
            }
            else
            {
                base.SetName(value);
            }
        }

        internal override bool InScene => go != null && go.InScene;

        public bool CompareTag(string tag) => go.tag == tag;

        public T GetComponent<T>() => go.GetComponent<T>();

        // By the class's short name, e.g. "TwoBoneIKConstraint".
        public Component GetComponent(string type)
        {
            foreach (Component c in go.components)
            {
                if (c.GetType().Name == type && !c.destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);

        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);

        // This object, then its parents; active objects only, as Unity does by default.
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parentT)
            {
                if (!t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponentInParent(Type t)
        {
            for (Transform p = transform; p != null; p = p.parentT)
            {
                if (!p.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Component found = p.gameObject.GetComponent(t);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled)
                {
                    return;
                }
                isEnabled = value;
                Lifecycle.EnabledChanged(this);
            }
        }

        // For the cloner: set without messages.
        internal void SetEnabledQuietly(bool value)
        {
            isEnabled = value;
        }
    }
}
