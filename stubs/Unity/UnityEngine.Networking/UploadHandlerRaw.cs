// Stand-in for the Unity engine: the request body of a UnityWebRequest.
namespace UnityEngine.Networking
{
    /// <summary>The bytes sent as the request body.</summary>
    public class UploadHandlerRaw
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }

        public byte[] data { get; }
    }
}
