// Stand-in for UnityEngine (CoreModule): Object, the base of every engine object, with Unity's
// "destroyed means null" equality and the registry of live objects.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;

        // Every live Object, in creation order.
        internal static readonly List<Object> Live = new List<Object>();

        internal int id;
        internal bool destroyed;
        private string objectName = "";

        public Object()
        {
            Register();
        }

        internal void Register()
        {
            id = ++lastId;
            Live.Add(this);
            if (this is MonoBehaviour mb)
            {
                MonoBehaviour.All.Add(mb);
            }
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => objectName;

        internal virtual void SetName(string value)
        {
            objectName = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        // False for a null reference and for an object that was destroyed.
        internal static bool Alive(Object o) => (object)o != null && !o.destroyed;

        // Not an asset and not part of one: a scene object.
        internal virtual bool InScene => true;

        public static implicit operator bool(Object exists) => Alive(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xa = Alive(x);
            bool ya = Alive(y);
            if (!xa || !ya)
            {
                return !xa && !ya;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return !Alive(this);
            }
            return other is Object o && this == o;
        }

        public override int GetHashCode() => id;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Marks obj destroyed at the end of this frame (or after t simulated seconds).
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj))
            {
                return;
            }
            Lifecycle.QueueDestroy(obj, Time.time + Math.Max(0f, t));
        }

        // There are no scene loads here, so every object already outlives them.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in Live)
            {
                if (o is T t && Found(o, false))
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            List<Object> found = new List<Object>();
            foreach (Object o in Live)
            {
                if (type.IsInstanceOfType(o) && Found(o, includeInactive))
                {
                    found.Add(o);
                }
            }
            return found.ToArray();
        }

        internal static bool Found(Object o, bool includeInactive)
        {
            if (o.destroyed || !o.InScene)
            {
                return false;
            }
            if (includeInactive)
            {
                return true;
            }
            if (o is GameObject go)
            {
                return go.activeInHierarchy;
            }
            if (o is Component c)
            {
                return c.gameObject.activeInHierarchy;
            }
            return true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, position, rotation, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, position, rotation, parent);
        }

        // How a non-GameObject object copies itself for Instantiate (Mesh and Material refine it).
        internal virtual Object CloneSelf() => Cloner.CloneLoose(this);
    }

    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        // Every live object of T: scene objects, inactive ones and assets alike.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in Object.Live)
            {
                if (o is T t && !o.destroyed)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }
    }
}
