// Stand-in for the Unity engine: the scene an object lives in.
namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// A scene handle; the default one is invalid, which is what a prefab asset's GameObject
    /// reports, while an object in the running scene gets a valid one.
    /// </summary>
    public struct Scene
    {
        private readonly int handle;

        internal Scene(int handle)
        {
            this.handle = handle;
        }

        public bool IsValid()
        {
            return handle != 0;
        }
    }
}
