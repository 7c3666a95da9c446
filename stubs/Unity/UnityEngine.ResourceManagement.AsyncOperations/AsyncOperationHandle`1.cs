// Stand-in for the Unity engine: the Addressables load handle.
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>A finished load: the stand-in loads at once, so waiting only hands back the result.</summary>
    public struct AsyncOperationHandle<TObject>
    {
        private readonly TObject result;

        internal AsyncOperationHandle(TObject result)
        {
            this.result = result;
        }

        public TObject WaitForCompletion()
        {
            return result;
        }
    }
}
