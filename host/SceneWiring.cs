using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Plays Unity's serializer for a scene built in code: fills each serialized field that the scene file would
/// have set, once, by the field's type rather than field by field.
/// </summary>
public sealed class SceneWiring
{
    private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private const string PrefabSuffix = "Prefab";
    private const string OpenButtonPrefix = "open";

    // A panel (a GameObject field that the code shows and hides) is named panel or popup, or ends in Panel or Root.
    private static readonly string[] PanelNames = { "panel", "popup" };
    private static readonly string[] PanelSuffixes = { "Panel", "Root" };

    // Nested views hold views of their own; the cap stops a type that (indirectly) holds itself.
    private const int MaximumDepth = 6;

    private static readonly Assembly GameAssembly = typeof(IxleTorManager).Assembly;
    private static readonly Assembly EngineAssembly = typeof(MonoBehaviour).Assembly;

    private readonly Type[] sceneLevelTypes;
    private readonly GameObject sceneRoot;
    private readonly IReadOnlyDictionary<Type, Func<Component, IList>> listRows;
    private readonly List<Component> sceneComponents;
    private readonly Dictionary<string, GameObject> sharedObjects = new Dictionary<string, GameObject>();

    /// <param name="sceneLevelTypes">
    /// Types the scene holds at most once (or only at run time): a field of such a type gets the scene's single
    /// instance or stays empty, never an object of its own.
    /// </param>
    /// <param name="sceneRoot">The scene's root, whose components are the candidates for those fields.</param>
    /// <param name="listRows">
    /// The row, tab and indicator views that the scene lists in array fields, each with the keys of the rows that a
    /// component's list holds: one row per key, the key set in the row's first serialized field of its type.
    /// </param>
    public SceneWiring(IEnumerable<Type> sceneLevelTypes, GameObject sceneRoot, IReadOnlyDictionary<Type, Func<Component, IList>> listRows = null)
    {
        this.sceneLevelTypes = sceneLevelTypes.ToArray();
        this.listRows = listRows ?? new Dictionary<Type, Func<Component, IList>>();
        this.sceneRoot = sceneRoot;
        sceneComponents = sceneRoot.GetComponentsInChildren<Component>(true).ToList();
    }

    /// <summary>Fills the serialized fields of every component now under the root.</summary>
    public void WireAll()
    {
        foreach (Component component in sceneComponents.ToArray())
        {
            if (component.GetType().Assembly == GameAssembly)
            {
                Wire(component, component, 0, false);
            }
        }
    }

    /// <summary>
    /// What a panel shows stands under that panel, and every panel, which the code opens, is closed at load. A
    /// component's objects, each named after its field, go under the panel that contents names for them; a component
    /// that contents doesn't name puts them under its one panel of its own, if it has one, but for its open button.
    /// </summary>
    /// <param name="contents">A component, one of its panel fields, and the fields (panels too) that stand under it.</param>
    public void PlacePanels(IEnumerable<(Type Owner, string Panel, string[] Fields)> contents)
    {
        var listed = contents.ToArray();
        var allPanels = new List<GameObject>();
        foreach (Component component in sceneRoot.GetComponentsInChildren<Component>(true).Where(c => c.GetType().Assembly == GameAssembly))
        {
            Dictionary<string, GameObject> panels = PanelsOf(component);
            allPanels.AddRange(panels.Values);
            var rows = listed.Where(row => row.Owner.IsInstanceOfType(component)).ToArray();
            foreach ((Type _, string panel, string[] fields) in rows)
            {
                foreach (string field in fields)
                {
                    component.transform.Find(field).SetParent(panels[panel].transform, false);
                }
            }

            // Its own panels are those made for it; a shared one stands under the component that named it first.
            GameObject[] ownPanels = panels.Values.Where(panel => panel.transform.parent == component.transform).ToArray();
            if (rows.Length > 0 || ownPanels.Length != 1)
            {
                continue;
            }

            foreach (Transform child in component.GetComponentsInChildren<Transform>(true).Where(t => t.parent == component.transform).ToArray())
            {
                if (!panels.ContainsValue(child.gameObject) && !child.name.StartsWith(OpenButtonPrefix, StringComparison.Ordinal))
                {
                    child.SetParent(ownPanels[0].transform, false);
                }
            }
        }

        allPanels.ForEach(panel => panel.SetActive(false));
    }

    /// <summary>The component's panels that the scene holds, by field name.</summary>
    private static Dictionary<string, GameObject> PanelsOf(Component component)
    {
        var panels = new Dictionary<string, GameObject>();
        for (Type type = component.GetType(); type != null && type.Assembly == GameAssembly; type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(InstanceFields).Where(f => f.FieldType == typeof(GameObject)
                         && (PanelNames.Contains(f.Name) || PanelSuffixes.Any(suffix => f.Name.EndsWith(suffix, StringComparison.Ordinal)))))
            {
                if (field.GetValue(component) is GameObject panel && panel)
                {
                    panels[field.Name] = panel;
                }
            }
        }

        return panels;
    }

    /// <summary>Sets a field as the inspector would; a text value for an enum field names the member.</summary>
    public static void SetField(object target, string fieldName, object value)
    {
        FieldInfo field = FindField(target.GetType(), fieldName);
        field.SetValue(target, value is string text && field.FieldType.IsEnum ? Enum.Parse(field.FieldType, text, true) : value);
    }

    public static object GetField(object target, string fieldName)
    {
        return FindField(target.GetType(), fieldName).GetValue(target);
    }

    private static FieldInfo FindField(Type type, string fieldName)
    {
        for (; type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(fieldName, InstanceFields);
            if (field != null)
            {
                return field;
            }
        }

        throw new MissingFieldException(fieldName);
    }

    /// <summary>Fills the empty serialized fields of target (a component, asset or plain serializable object).</summary>
    private void Wire(object target, Component context, int depth, bool inPrefab)
    {
        for (Type type = target.GetType(); type != null && type.Assembly != EngineAssembly && type != typeof(object); type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(InstanceFields))
            {
                if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false) || !(field.IsPublic || field.IsDefined(typeof(SerializeField))))
                {
                    continue;
                }

                // An empty array is what the field's initialiser leaves before the scene's list is put in.
                object current = field.GetValue(target);
                if (current is Object unityObject ? unityObject : current != null && !(current is Array { Length: 0 }))
                {
                    continue;
                }

                object value = Resolve(field.FieldType, field.Name, context, depth, inPrefab);
                if (value != null)
                {
                    field.SetValue(target, value);
                }
            }
        }
    }

    private object Resolve(Type fieldType, string fieldName, Component context, int depth, bool inPrefab)
    {
        // Unity never leaves a serialized string, array or list null.
        if (fieldType == typeof(string))
        {
            return string.Empty;
        }

        if (fieldType.IsArray)
        {
            return context != null && !inPrefab && listRows.TryGetValue(fieldType.GetElementType(), out Func<Component, IList> keys)
                ? BuildRows(fieldType.GetElementType(), fieldName, keys(context), context, depth)
                : Array.CreateInstance(fieldType.GetElementType(), 0);
        }

        if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(List<>))
        {
            return Activator.CreateInstance(fieldType);
        }

        if (depth >= MaximumDepth)
        {
            return null;
        }

        if (typeof(ScriptableObject).IsAssignableFrom(fieldType))
        {
            if (fieldType.IsAbstract)
            {
                return null;
            }

            ScriptableObject instance = ScriptableObject.CreateInstance(fieldType);
            instance.name = fieldType.Name;
            Wire(instance, null, depth + 1, inPrefab);
            return instance;
        }

        if (typeof(Component).IsAssignableFrom(fieldType) || fieldType == typeof(GameObject))
        {
            return context == null ? null : ResolveSceneObject(fieldType, fieldName, context, depth, inPrefab);
        }

        // An asset the project would hold (mixer, clip, sprite...): a blank one, as missing art is.
        if (typeof(Object).IsAssignableFrom(fieldType) && !fieldType.IsAbstract
            && fieldType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
        {
            var asset = (Object)Activator.CreateInstance(fieldType, true);
            asset.name = fieldName;
            return asset;
        }

        if (fieldType.IsClass && fieldType.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(fieldType)
            && fieldType.GetConstructor(Type.EmptyTypes) != null && !typeof(IEnumerable).IsAssignableFrom(fieldType))
        {
            object nested = Activator.CreateInstance(fieldType);
            Wire(nested, context, depth + 1, inPrefab);
            return nested;
        }

        return null;
    }

    private object ResolveSceneObject(Type fieldType, string fieldName, Component context, int depth, bool inPrefab)
    {
        if (fieldName.EndsWith(PrefabSuffix, StringComparison.Ordinal))
        {
            return BuildPrefab(fieldType, fieldName.Substring(0, fieldName.Length - PrefabSuffix.Length), depth);
        }

        bool isGameType = fieldType.Assembly == GameAssembly;
        bool isHierarchyType = fieldType == typeof(GameObject) || typeof(Transform).IsAssignableFrom(fieldType);
        if (!isHierarchyType)
        {
            Component own = context.GetComponent(fieldType);
            if (own != null && own != context)
            {
                return own;
            }
        }

        // A collider is the shape (a box, when the field names no kind) of the object that holds it, as a contact reports it.
        if (typeof(Collider2D).IsAssignableFrom(fieldType))
        {
            return context.gameObject.AddComponent(fieldType == typeof(Collider2D) ? typeof(BoxCollider2D) : fieldType);
        }

        if (isGameType && IsSceneLevel(fieldType))
        {
            // A prefab asset cannot point into the scene; the code hands it those at run time.
            if (inPrefab)
            {
                return null;
            }

            Component[] matches = sceneComponents.Where(c => fieldType.IsInstanceOfType(c)).ToArray();
            return matches.Length == 1 ? matches[0] : null;
        }

        Type concrete = Concrete(fieldType);
        if (concrete == null)
        {
            return null;
        }

        // Panels that several components show or hide (homeMenuPanel, onlineRoot) are one object in the scene; a
        // one-word name (panel) is each component's own.
        bool shared = fieldType == typeof(GameObject) && fieldName.Any(char.IsUpper) && !inPrefab;
        if (shared && sharedObjects.TryGetValue(fieldName, out GameObject existing))
        {
            return existing;
        }

        GameObject child = new GameObject(fieldName);
        child.transform.SetParent(context.transform, false);
        if (fieldType == typeof(GameObject))
        {
            if (shared)
            {
                sharedObjects[fieldName] = child;
            }

            return child;
        }

        Component created = child.AddComponent(concrete);
        if (isGameType)
        {
            Wire(created, created, depth + 1, inPrefab);
        }

        return created;
    }

    /// <summary>The list's rows, one per key and named after it, under an object named after the field.</summary>
    private Array BuildRows(Type rowType, string fieldName, IList keys, Component context, int depth)
    {
        GameObject list = new GameObject(fieldName);
        list.transform.SetParent(context.transform, false);
        Array rows = Array.CreateInstance(rowType, keys.Count);
        for (int index = 0; index < keys.Count; index++)
        {
            object key = keys[index];
            GameObject row = new GameObject(key?.ToString() ?? (index + 1).ToString());
            row.transform.SetParent(list.transform, false);
            Component view = row.AddComponent(rowType);
            FieldInfo keyField = key == null ? null : rowType.GetFields(InstanceFields)
                .FirstOrDefault(f => f.FieldType == key.GetType() && f.IsDefined(typeof(SerializeField)));
            keyField?.SetValue(view, key);
            Wire(view, view, depth + 1, false);
            rows.SetValue(view, index);
        }

        return rows;
    }

    /// <summary>A prefab asset named after the field, holding the component that the field (or its name) asks for.</summary>
    private object BuildPrefab(Type fieldType, string baseName, int depth)
    {
        Type componentType = fieldType != typeof(GameObject)
            ? fieldType
            : GameAssembly.GetTypes().FirstOrDefault(t => typeof(Component).IsAssignableFrom(t)
                && string.Equals(t.Name, baseName, StringComparison.OrdinalIgnoreCase));
        GameObject root = EngineLoop.CreatePrefabAsset(char.ToUpperInvariant(baseName[0]) + baseName.Substring(1));
        if (componentType == null)
        {
            return fieldType == typeof(GameObject) ? root : null;
        }

        Component component = root.AddComponent(componentType);
        Wire(component, component, depth + 1, true);
        return fieldType == typeof(GameObject) ? root : component;
    }

    private bool IsSceneLevel(Type fieldType)
    {
        return sceneLevelTypes.Any(t => fieldType.IsAssignableFrom(t) || t.IsAssignableFrom(fieldType));
    }

    /// <summary>The type itself, or for an abstract engine type (Collider2D, Graphic) a concrete one of its kind.</summary>
    private static Type Concrete(Type fieldType)
    {
        if (fieldType == typeof(Component) || fieldType == typeof(Behaviour) || fieldType == typeof(MonoBehaviour))
        {
            return null;
        }

        if (!fieldType.IsAbstract)
        {
            return fieldType;
        }

        return fieldType.Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && fieldType.IsAssignableFrom(t));
    }
}
