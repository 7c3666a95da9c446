// Stand-in for Unity Transport: the kinds of event a driver reports.
namespace Unity.Networking.Transport
{
    /// <summary>
    /// Holds the event kinds popped from a driver.
    /// </summary>
    public struct NetworkEvent
    {
        public enum Type
        {
            Empty,
            Data,
            Connect,
            Disconnect
        }
    }
}
