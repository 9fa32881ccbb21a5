// Stand-in for UnityEngine (CoreModule): GameObject, its components and its active state.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool selfActive = true;
        internal bool assetMark;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.go = this;
            components.Add(t);
        }

        public Transform transform => (Transform)components[0];

        /// <summary>
        /// Any int is stored in this stub, while Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted in this stub, while Unity throws when a tag that is not defined
        /// in the project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => selfActive;

        public bool activeInHierarchy
        {
            get
            {
                Transform p = transform.parentT;
                return selfActive && (p == null || p.gameObject.activeInHierarchy);
            }
        }

        // An asset (prefab) or a part of one: no messages, not found among scene objects.
        internal bool IsAsset
        {
            get
            {
                Transform p = transform.parentT;
                return assetMark || (p != null && p.gameObject.IsAsset);
            }
        }

        internal override bool InScene => !IsAsset;

        public void SetActive(bool value)
        {
            if (value == selfActive)
            {
                return;
            }
            bool was = activeInHierarchy;
            selfActive = value;
            if (was != activeInHierarchy)
            {
                Lifecycle.ActivationChanged(this);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            if (activeInHierarchy && !IsAsset && !destroyed)
            {
                Lifecycle.Wake(c);
            }
            return c;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

        // Live objects in the scene with this tag, active ones only.
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            // A tag that no object carries gives an empty array in this stub, while Unity throws
            // for a tag that is not defined in its tag list.
            List<GameObject> found = new List<GameObject>();
            foreach (Object o in Live)
            {
                if (o is GameObject g && g.tag == tag && Found(g, false))
                {
                    found.Add(g);
                }
            }
            return found.ToArray();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    return t;
                }
            }
            return default;
        }

        internal Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject g in Hierarchy(includeInactive))
            {
                T t = g.GetComponent<T>();
                if (t != null)
                {
                    return t;
                }
            }
            return default;
        }

        public Component GetComponentInChildren(Type type)
        {
            foreach (GameObject g in Hierarchy(false))
            {
                Component c = g.GetComponent(type);
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            foreach (GameObject g in Hierarchy(includeInactive))
            {
                found.AddRange(g.GetComponents<T>());
            }
            return found.ToArray();
        }

        // This object and everything under it, depth first; inactive ones only when asked.
        internal List<GameObject> Hierarchy(bool includeInactive)
        {
            List<GameObject> list = new List<GameObject>();
            Collect(this, includeInactive, list);
            return list;
        }

        private static void Collect(GameObject g, bool includeInactive, List<GameObject> list)
        {
            if (g.destroyed || (!includeInactive && !g.activeInHierarchy))
            {
                return;
            }
            list.Add(g);
            foreach (Transform child in g.transform.children.ToArray())
            {
                Collect(child.gameObject, includeInactive, list);
            }
        }
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3
    }
}
