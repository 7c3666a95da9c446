// Stand-in for the Unity engine: the buffered response body of a UnityWebRequest.
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>Holds the response body once the request completes.</summary>
    public class DownloadHandlerBuffer
    {
        public byte[] data { get; private set; }

        /// <summary>The body as UTF-8; empty before a response arrives.</summary>
        public string text => data == null ? string.Empty : Encoding.UTF8.GetString(data);

        internal void Receive(byte[] body)
        {
            data = body;
        }
    }
}
