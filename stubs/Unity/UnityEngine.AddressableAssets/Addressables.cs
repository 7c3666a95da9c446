// Stand-in for the Unity engine: Addressables, where every key loads a blank placeholder.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    /// <summary>
    /// No asset bundles exist here, so any key gives a blank asset of the asked type: an engine
    /// object named after the key, or an empty array.
    /// </summary>
    public static class Addressables
    {
        public static AsyncOperationHandle<bool> InitializeAsync()
        {
            return new AsyncOperationHandle<bool>(true);
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            Type type = typeof(TObject);
            if (type.IsArray)
            {
                return new AsyncOperationHandle<TObject>((TObject)(object)Array.CreateInstance(type.GetElementType(), 0));
            }

            // A data asset is made as the engine makes one, so its Awake and OnEnable run.
            object asset = typeof(ScriptableObject).IsAssignableFrom(type)
                ? ScriptableObject.CreateInstance(type)
                : Activator.CreateInstance(type, true);
            if (asset is Object engineObject)
            {
                engineObject.name = Convert.ToString(key);
            }

            return new AsyncOperationHandle<TObject>((TObject)asset);
        }

        /// <summary>Nothing is held, so releasing frees nothing.</summary>
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
        }
    }
}
