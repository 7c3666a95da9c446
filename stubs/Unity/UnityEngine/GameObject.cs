// Stand-in for the Unity engine: the scene object that holds components.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>An object in the scene: a Transform plus components, active or not.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;

        /// <summary>Set on a prefab asset's root (EngineLoop.CreatePrefabAsset): outside the scene, never active, never found.</summary>
        internal bool isPrefabAsset;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tag = "Untagged";
            Lifecycle.Register(this);
            AddComponent(typeof(Transform));
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; internal set; }

        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not one defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; }

        /// <summary>The running scene, or none for a prefab asset's objects.</summary>
        public Scene scene => IsInPrefabAsset ? default : new Scene(1);

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelfValue)
                {
                    return false;
                }

                Transform parent = transform.parent;
                return parent is null ? !isPrefabAsset : parent.gameObject.activeInHierarchy;
            }
        }

        internal bool IsInPrefabAsset
        {
            get
            {
                Transform root = transform;
                while (!(root.parent is null))
                {
                    root = root.parent;
                }

                return root.gameObject.isPrefabAsset;
            }
        }

        /// <summary>Turns the object on or off; behaviours under it get Awake/OnEnable or OnDisable as their active state changes.</summary>
        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
            {
                return;
            }

            var before = new List<(GameObject, bool)>();
            CollectHierarchy(this, before);
            activeSelfValue = value;
            foreach ((GameObject go, bool wasActive) in before)
            {
                if (wasActive != go.activeInHierarchy)
                {
                    Lifecycle.OnActiveChanged(go, !wasActive);
                }
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Adds a component (and first those its [RequireComponent] names); an active object's behaviour gets Awake and OnEnable at once.</summary>
        public Component AddComponent(Type type)
        {
            Component component = AddComponentSilently(type);
            if (activeInHierarchy)
            {
                Lifecycle.Activate(component);
            }

            return component;
        }

        internal Component AddComponentSilently(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && !(transform is null))
            {
                if (type == transform.GetType() || !type.IsSubclassOf(transform.GetType()))
                {
                    return transform;
                }

                return ReplaceTransform(type);
            }

            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type required in require.Types)
                {
                    if (GetComponent(required) is null)
                    {
                        AddComponent(required);
                    }
                }
            }

            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            if (component is Transform created)
            {
                transform = created;
            }

            Lifecycle.Register(component);
            return component;
        }

        private Component ReplaceTransform(Type type)
        {
            Transform old = transform;
            var replacement = (Transform)Activator.CreateInstance(type, true);
            replacement.owner = this;
            replacement.TakeOver(old);
            components[components.IndexOf(old)] = replacement;
            transform = replacement;
            old.destroyed = true;
            Lifecycle.Unregister(old);
            Lifecycle.Register(replacement);
            return replacement;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match && !component.destroyed)
                {
                    return match;
                }
            }

            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
            {
                if (type.IsInstanceOfType(component) && !component.destroyed)
                {
                    return component;
                }
            }

            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return !(component is null);
        }

        public T[] GetComponents<T>()
        {
            var results = new List<T>();
            GetComponents(results);
            return results.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component component in components)
            {
                if (component is T match && !component.destroyed)
                {
                    results.Add(match);
                }
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        /// <summary>This object's and its descendants' components, depth first; inactive objects only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var results = new List<T>();
            CollectInChildren(transform, includeInactive, results);
            return results.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInParent<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var results = new List<T>();
            for (Transform current = transform; !(current is null); current = current.parent)
            {
                if (includeInactive || current.gameObject.activeInHierarchy)
                {
                    results.AddRange(current.gameObject.GetComponents<T>());
                }
            }

            return results.ToArray();
        }

        private static void CollectInChildren<T>(Transform node, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy)
            {
                return;
            }

            results.AddRange(node.gameObject.GetComponents<T>());
            foreach (Transform child in node.children)
            {
                CollectInChildren(child, includeInactive, results);
            }
        }

        private static void CollectHierarchy(GameObject root, List<(GameObject, bool)> into)
        {
            into.Add((root, root.activeInHierarchy));
            foreach (Transform child in root.transform.children)
            {
                CollectHierarchy(child.gameObject, into);
            }
        }
    }
}
