// Stand-in for the Unity engine: the operation a UnityWebRequest's send returns.
namespace UnityEngine.Networking
{
    /// <summary>Completes, on the loop thread, once its request's outcome is stored.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal void Finish()
        {
            Complete();
        }
    }
}
