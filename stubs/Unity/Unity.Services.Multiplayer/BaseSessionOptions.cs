// Stand-in for Unity Multiplayer Services: what creating and joining a session share.
namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// Options common to creating and joining a session.
    /// </summary>
    public abstract class BaseSessionOptions
    {
        public string Type { get; set; }

        internal INetworkHandler NetworkHandler { get; set; }
    }
}
