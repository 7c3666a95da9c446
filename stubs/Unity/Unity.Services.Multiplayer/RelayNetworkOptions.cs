// Stand-in for Unity Multiplayer Services: the Relay options of a created session.
namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// The Relay region asked for; the stand-in has one loopback relay, so the choice is not kept.
    /// </summary>
    public sealed class RelayNetworkOptions
    {
        public RelayNetworkOptions(string region, bool preserveRegion)
        {
        }
    }
}
