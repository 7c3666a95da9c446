// Stand-in for the Unity engine: Instantiate's copy of objects, done by the serializer's rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Clones a GameObject hierarchy (or a ScriptableObject) as Unity's serializer would: game scripts keep their
    /// public and [SerializeField] fields (deep-copied), engine components all their state; references to objects
    /// inside the cloned hierarchy are pointed at the clones.
    /// </summary>
    internal static class ObjectCloner
    {
        private const BindingFlags FieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private const int MaxDepth = 10;


        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        {
            if (original is null || original.destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            var map = new Dictionary<Object, Object>();
            if (original is ScriptableObject asset)
            {
                var copy = (ScriptableObject)CreateInstance(asset.GetType());
                map[asset] = copy;
                CopyFields(asset, copy, map);
                copy.name = asset.name + "(Clone)";
                Lifecycle.Register(copy);
                Lifecycle.Send(copy, "Awake");
                Lifecycle.Send(copy, "OnEnable");
                return copy;
            }

            GameObject sourceRoot = original is Component component ? component.gameObject : (GameObject)original;
            GameObject root = CloneHierarchy(sourceRoot, map);
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Component source && !(source is Transform))
                {
                    CopyFields(source, pair.Value, map);
                }
            }

            root.name = sourceRoot.name + "(Clone)";
            if (!pose.HasValue && (parent is null || worldPositionStays))
            {
                pose = (sourceRoot.transform.position, sourceRoot.transform.rotation);
            }

            root.transform.SetParent(parent, false);
            if (pose.HasValue)
            {
                root.transform.position = pose.Value.Item1;
                root.transform.rotation = pose.Value.Item2;
            }

            WakeHierarchy(root.transform);
            return map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name);
            clone.activeSelfValue = source.activeSelf;
            clone.tag = source.tag;
            map[source] = clone;
            foreach (Component component in source.components)
            {
                if (component.destroyed)
                {
                    continue;
                }

                if (component is Transform sourceTransform)
                {
                    Transform cloneTransform = (Transform)clone.AddComponentSilently(sourceTransform.GetType());
                    cloneTransform.localPosition = sourceTransform.localPosition;
                    cloneTransform.localRotation = sourceTransform.localRotation;
                    cloneTransform.localScale = sourceTransform.localScale;
                    map[sourceTransform] = cloneTransform;
                    if (sourceTransform is RectTransform)
                    {
                        CopyFields(sourceTransform, cloneTransform, map);
                    }

                    continue;
                }

                var copy = (Component)CreateInstance(component.GetType());
                copy.owner = clone;
                clone.components.Add(copy);
                Lifecycle.Register(copy);
                map[component] = copy;
            }

            foreach (Transform child in source.transform.children)
            {
                GameObject childClone = CloneHierarchy(child.gameObject, map);
                childClone.transform.SetParent(clone.transform, false);
            }

            return clone;
        }

        private static void WakeHierarchy(Transform node)
        {
            if (!node.gameObject.activeInHierarchy)
            {
                return;
            }

            Lifecycle.OnActiveChanged(node.gameObject, true);
            foreach (Transform child in node.children.ToArray())
            {
                WakeHierarchy(child);
            }
        }

        private static object CreateInstance(Type type)
        {
            return type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) is null
                ? RuntimeHelpers.GetUninitializedObject(type)
                : Activator.CreateInstance(type, true);
        }

        /// <summary>Copies the serialized fields of source into target, down the class chain to the engine's base classes.</summary>
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type type = source.GetType(); !(type is null) && type != typeof(object); type = type.BaseType)
            {
                if (type == typeof(Object) || type == typeof(Component) || type == typeof(MonoBehaviour) || type == typeof(Transform) || type == typeof(ScriptableObject))
                {
                    continue;
                }

                bool engineOwned = IsEngineType(type);
                foreach (FieldInfo field in type.GetFields(FieldFlags))
                {
                    if (!IsCopied(field, engineOwned))
                    {
                        continue;
                    }

                    if (TryCopyValue(field.GetValue(source), field.FieldType, engineOwned, map, depth, out object value))
                    {
                        field.SetValue(target, value);
                    }
                }
            }
        }

        /// <summary>Engine and package types (by namespace, since the probe builds them into the game's assembly) keep all their state.</summary>
        private static bool IsEngineType(Type type)
        {
            string space = type.Namespace ?? string.Empty;
            return space.StartsWith("UnityEngine", StringComparison.Ordinal) || space.StartsWith("TMPro", StringComparison.Ordinal) || space.StartsWith("Unity.", StringComparison.Ordinal);
        }

        private static bool IsCopied(FieldInfo field, bool engineOwned)
        {
            if (engineOwned)
            {
                return true;
            }

            if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false))
            {
                return false;
            }

            return field.IsPublic || field.IsDefined(typeof(SerializeField), false);
        }

        /// <summary>The copy of one value; false when the serializer would leave the target's own value.</summary>
        private static bool TryCopyValue(object value, Type declared, bool engineOwned, Dictionary<Object, Object> map, int depth, out object copy)
        {
            copy = value;
            if (typeof(Delegate).IsAssignableFrom(declared) || depth > MaxDepth)
            {
                return false;
            }

            // A null stays null here. Unity's serializer does not keep null for a game script's
            // field of a serializable class type: a clone gets a fresh instance there instead.
            if (value is null)
            {
                return true;
            }

            Type type = value.GetType();
            if (value is Object obj)
            {
                copy = map.TryGetValue(obj, out Object clone) ? clone : obj;
                return true;
            }

            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal || type.IsValueType && IsEngineType(type))
            {
                return true;
            }

            if (value is Array array)
            {
                Type elementType = type.GetElementType();
                Array arrayCopy = Array.CreateInstance(elementType, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    if (!TryCopyValue(array.GetValue(i), elementType, engineOwned, map, depth + 1, out object element))
                    {
                        return false;
                    }

                    arrayCopy.SetValue(element, i);
                }

                copy = arrayCopy;
                return true;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type elementType = type.GetGenericArguments()[0];
                var listCopy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    if (!TryCopyValue(item, elementType, engineOwned, map, depth + 1, out object element))
                    {
                        return false;
                    }

                    listCopy.Add(element);
                }

                copy = listCopy;
                return true;
            }

            bool ownType = IsEngineType(type) || type.IsDefined(typeof(SerializableAttribute), false) && !(type.Namespace ?? string.Empty).StartsWith("System", StringComparison.Ordinal);
            if (!ownType)
            {
                // An engine component's other state (a dictionary, say) is shared; a game script's is not serialized.
                return engineOwned;
            }

            // The copy is built from the value's runtime type. Without [SerializeReference],
            // Unity's serializer goes by the field's declared type, so a subclass instance held in
            // a base-class field comes back as the base class in Unity, while here it keeps its
            // subclass and fields.
            object nested = type.IsValueType ? value : CreateInstance(type);
            CopyFields(value, nested, map, depth + 1);
            copy = nested;
            return true;
        }
    }
}
