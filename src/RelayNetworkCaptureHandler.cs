/*
 * Fulfils INetworkHandler without opening anything: start records the configuration, stop resets
 * it to default, and both complete immediately.
 */
using System.Threading.Tasks;
using Unity.Services.Multiplayer;

public sealed class RelayNetworkCaptureHandler : INetworkHandler
{
    public NetworkConfiguration LastConfiguration { get; private set; }

    public Task StartAsync(NetworkConfiguration configuration)
    {
        LastConfiguration = configuration;
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        LastConfiguration = default;
        return Task.CompletedTask;
    }
}
