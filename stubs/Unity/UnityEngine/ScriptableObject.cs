// Stand-in for the Unity engine: a data asset object.
using System;

namespace UnityEngine
{
    /// <summary>A data object outside any GameObject; CreateInstance calls its Awake and OnEnable as Unity does.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = string.Empty;
            Lifecycle.Register(instance);
            Lifecycle.Send(instance, "Awake");
            Lifecycle.Send(instance, "OnEnable");
            return instance;
        }
    }
}
