// Stand-in for Unity (UnityEngine): Object, GameObject, Component, Behaviour and MonoBehaviour. Not the real engine; plain code so the mod can run here.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId;

        private readonly int instanceId;
        private string nameValue = "";
        internal bool destroyed;

        public Object()
        {
            instanceId = ++nextInstanceId;
        }

        public virtual string name
        {
            get => nameValue;
            set => nameValue = value;
        }

        public int GetInstanceID() => instanceId;

        /// <summary>
        /// This runs at once, unlike Unity, which delays destruction until the end of the frame. It
        /// also calls only OnDisable and never OnDestroy, which Unity does call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject go)
            {
                // OnDisable runs while the objects are still alive, then everything is marked destroyed.
                StandInPlayerLoop.SyncTree(go, true);
                Transform parent = go.transform.parentValue;
                if (!ReferenceEquals(parent, null))
                {
                    parent.children.Remove(go.transform);
                    go.transform.parentValue = null;
                }
                MarkDestroyed(go);
            }
            else if (obj is Transform)
            {
                Console.Error.WriteLine("Destroying the transform component is not allowed; destroy the GameObject instead.");
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    StandInPlayerLoop.Sync(mb, true);
                }
                c.destroyed = true;
                c.gameObject?.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void MarkDestroyed(GameObject go)
        {
            foreach (Transform child in go.transform.children.ToArray())
            {
                MarkDestroyed(child.gameObject);
            }
            foreach (Component c in go.components)
            {
                c.destroyed = true;
            }
            go.components.Clear();
            go.destroyed = true;
        }

        private static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = IsAlive(a);
            bool aliveB = IsAlive(b);
            if (!aliveA || !aliveB)
            {
                return aliveA == aliveB;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
        }

        public Transform transform { get; }

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = transform.parentValue;
                return activeSelfValue && (ReferenceEquals(parent, null) || parent.gameObject.activeInHierarchy);
            }
        }

        /// <summary>
        /// Turning an object back on calls no OnEnable here, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
            {
                return;
            }
            activeSelfValue = value;
            if (!value)
            {
                StandInPlayerLoop.SyncTree(this, false);
            }
        }

        /// <summary>
        /// Only Awake runs here, through Register; OnEnable is never called, unlike Unity's
        /// AddComponent on an active object.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                StandInPlayerLoop.Register(mb);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default;
            }
            return FindInChildren<T>(this, includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                CollectInChildren(this, includeInactive, found);
            }
            return found.ToArray();
        }

        private static T FindInChildren<T>(GameObject go, bool includeInactive)
        {
            T own = go.GetComponent<T>();
            if (own != null)
            {
                return own;
            }
            foreach (Transform child in go.transform.children)
            {
                if (includeInactive || child.gameObject.activeSelf)
                {
                    T found = FindInChildren<T>(child.gameObject, includeInactive);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> found)
        {
            foreach (Component c in go.components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            foreach (Transform child in go.transform.children)
            {
                if (includeInactive || child.gameObject.activeSelf)
                {
                    CollectInChildren(child.gameObject, includeInactive, found);
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject?.transform;

        public override string name
        {
            get => gameObject?.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            // Setting this back to true calls no OnEnable in this stub, unlike Unity.
            set
            {
                if (enabledValue == value)
                {
                    return;
                }
                enabledValue = value;
                if (!value && this is MonoBehaviour mb)
                {
                    StandInPlayerLoop.Sync(mb, false);
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Player loop bookkeeping.
        internal bool awoken;
        internal bool started;
        internal bool wasActiveAndEnabled;
    }
}
