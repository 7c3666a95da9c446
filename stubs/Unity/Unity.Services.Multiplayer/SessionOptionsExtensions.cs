// Stand-in for Unity Multiplayer Services: the fluent setters of session options.
namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// Chains network settings onto session options. Every stand-in session is a loopback Relay
    /// session, so only the network handler is kept.
    /// </summary>
    public static class SessionOptionsExtensions
    {
        public static T WithNetworkOptions<T>(this T options, NetworkOptions networkOptions)
            where T : BaseSessionOptions
        {
            return options;
        }

        public static SessionOptions WithRelayNetwork(this SessionOptions options, RelayNetworkOptions relayNetworkOptions)
        {
            return options;
        }

        public static T WithNetworkHandler<T>(this T options, INetworkHandler networkHandler)
            where T : BaseSessionOptions
        {
            options.NetworkHandler = networkHandler;
            return options;
        }
    }
}
