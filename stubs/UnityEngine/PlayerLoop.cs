// Stand-in for Unity (UnityEngine): Time and the frame driver that calls MonoBehaviour magic methods. Not the real engine; plain code so the mod can run here.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }

        public static int frameCount { get; internal set; }

    }

    public static class StandInPlayerLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> methodCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        /// <summary>
        /// Behaviours run in registration order, and only Awake, Start, Update and OnDisable are
        /// ever called. Unity also calls OnEnable, LateUpdate and FixedUpdate, and does not promise
        /// this order.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                Sync(b, false);
                if (!IsActiveAndEnabled(b))
                {
                    continue;
                }
                b.wasActiveAndEnabled = true;
                if (!b.awoken)
                {
                    b.awoken = true;
                    Call(b, "Awake");
                    if (!IsActiveAndEnabled(b))
                    {
                        continue;
                    }
                }
                if (!b.started)
                {
                    b.started = true;
                    Call(b, "Start");
                    if (!IsActiveAndEnabled(b))
                    {
                        continue;
                    }
                }
                Call(b, "Update");
            }
            behaviours.RemoveAll(b => b.destroyed);
        }

        public static void Reset()
        {
            behaviours.Clear();
            Time.frameCount = 0;
            Time.deltaTime = 0f;
        }

        internal static void Register(MonoBehaviour b)
        {
            behaviours.Add(b);
            if (b.gameObject.activeInHierarchy && b.enabled)
            {
                b.wasActiveAndEnabled = true;
                b.awoken = true;
                Call(b, "Awake");
            }
        }

        // Calls OnDisable once when a behaviour stops being active and enabled (or is about to be destroyed).
        internal static void Sync(MonoBehaviour b, bool goingAway)
        {
            if (b.wasActiveAndEnabled && (goingAway || !IsActiveAndEnabled(b)))
            {
                b.wasActiveAndEnabled = false;
                Call(b, "OnDisable");
            }
        }

        internal static void SyncTree(GameObject go, bool goingAway)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    Sync(mb, goingAway);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                SyncTree(child.gameObject, goingAway);
            }
        }

        private static bool IsActiveAndEnabled(MonoBehaviour b)
        {
            return !b.destroyed && b.enabled && !ReferenceEquals(b.gameObject, null) && !b.gameObject.destroyed && b.gameObject.activeInHierarchy;
        }

        private static void Call(MonoBehaviour b, string methodName)
        {
            MethodInfo method = FindMethod(b.GetType(), methodName);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine("Exception in " + b.GetType().Name + "." + methodName + ": " + (e.InnerException ?? e));
            }
        }

        private static MethodInfo FindMethod(Type type, string methodName)
        {
            if (!methodCache.TryGetValue(type, out Dictionary<string, MethodInfo> methods))
            {
                methods = new Dictionary<string, MethodInfo>();
                methodCache[type] = methods;
            }
            if (!methods.TryGetValue(methodName, out MethodInfo method))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(methodName, flags, null, Type.EmptyTypes, null);
                    if (method != null)
                    {
                        break;
                    }
                }
                methods[methodName] = method;
            }
            return method;
        }
    }
}
