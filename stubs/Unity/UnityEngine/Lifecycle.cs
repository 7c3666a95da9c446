// Stand-in for the Unity engine: the registry of live objects and the lifecycle messages sent to scripts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Keeps every live object in creation order and sends Awake/OnEnable/Start/Update/... found by reflection.</summary>
    internal static class Lifecycle
    {
        private const BindingFlags MessageFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();

        internal static readonly List<Object> objects = new List<Object>();

        internal static void Register(Object obj)
        {
            objects.Add(obj);
        }

        internal static void Unregister(Object obj)
        {
            objects.Remove(obj);
        }

        /// <summary>Calls the named parameterless message if the object's class (or a base) declares it; an exception is logged, not thrown.</summary>
        internal static object Send(Object target, string message)
        {
            MethodInfo method = FindMessage(target.GetType(), message);
            if (method is null)
            {
                return null;
            }

            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
                return null;
            }
        }

        /// <summary>A new component on an active object: Awake, then OnEnable if enabled.</summary>
        internal static void Activate(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                Wake(behaviour);
            }
        }

        /// <summary>A GameObject became active or inactive in the hierarchy.</summary>
        internal static void OnActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Component component in go.components.ToArray())
            {
                if (!(component is MonoBehaviour behaviour) || behaviour.destroyed)
                {
                    continue;
                }

                if (nowActive)
                {
                    Wake(behaviour);
                    continue;
                }

                CoroutineRunner.StopAll(behaviour);
                Disable(behaviour);
            }
        }

        internal static void OnEnabledChanged(Behaviour target)
        {
            if (!(target is MonoBehaviour behaviour) || behaviour.destroyed || !behaviour.gameObject.activeInHierarchy)
            {
                return;
            }

            if (behaviour.enabled)
            {
                Wake(behaviour);
                return;
            }

            Disable(behaviour);
        }

        private static void Wake(MonoBehaviour behaviour)
        {
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }

            if (behaviour.enabled && !behaviour.enableSent && !behaviour.destroyed && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.enableSent = true;
                Send(behaviour, "OnEnable");
            }
        }

        private static void Disable(MonoBehaviour behaviour)
        {
            if (!behaviour.enableSent)
            {
                return;
            }

            behaviour.enableSent = false;
            Send(behaviour, "OnDisable");
        }

        /// <summary>Destroys now: a GameObject with its children and components, or one component; OnDisable then OnDestroy as Unity sends them.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed)
            {
                return;
            }

            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }

                foreach (Component component in go.components.ToArray())
                {
                    DestroyComponent(component);
                }

                go.transform.DetachFromParent();
                go.destroyed = true;
                Unregister(go);
                return;
            }

            if (obj is Transform transform)
            {
                DestroyNow(transform.gameObject);
                return;
            }

            if (obj is Component other)
            {
                DestroyComponent(other);
                other.gameObject.components.Remove(other);
                return;
            }

            if (obj is ScriptableObject)
            {
                Send(obj, "OnDisable");
                Send(obj, "OnDestroy");
            }

            obj.destroyed = true;
            Unregister(obj);
        }

        private static void DestroyComponent(Component component)
        {
            if (component.destroyed)
            {
                return;
            }

            if (component is MonoBehaviour behaviour)
            {
                CoroutineRunner.StopAll(behaviour);
                Disable(behaviour);
                if (behaviour.awoken)
                {
                    Send(behaviour, "OnDestroy");
                }
            }

            component.destroyed = true;
            Unregister(component);
        }

        /// <summary>Sends a per-frame message to every active, enabled, started behaviour in creation order.</summary>
        internal static void Broadcast(string message)
        {
            foreach (Object obj in objects.ToArray())
            {
                if (obj is MonoBehaviour behaviour && behaviour.started && !behaviour.destroyed && behaviour.isActiveAndEnabled)
                {
                    Send(behaviour, message);
                }
            }
        }

        /// <summary>Start before a behaviour's first Update; an IEnumerator Start runs as a coroutine.</summary>
        internal static void StartPending()
        {
            foreach (Object obj in objects.ToArray())
            {
                if (!(obj is MonoBehaviour behaviour) || behaviour.started || behaviour.destroyed || !behaviour.isActiveAndEnabled)
                {
                    continue;
                }

                behaviour.started = true;
                if (Send(behaviour, "Start") is IEnumerator routine)
                {
                    behaviour.StartCoroutine(routine);
                }
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (messageCache.TryGetValue((type, message), out MethodInfo cached))
            {
                return cached;
            }

            MethodInfo found = null;
            for (Type t = type; !(t is null) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                found = t.GetMethod(message, MessageFlags | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (!(found is null))
                {
                    break;
                }
            }

            messageCache[(type, message)] = found;
            return found;
        }
    }
}
