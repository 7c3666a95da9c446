// Stand-in for Unity Multiplayer Services: the game's hook that starts and stops a session's networking.
using System.Threading.Tasks;

namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// Started when a session is created or joined, stopped when it is left.
    /// </summary>
    public interface INetworkHandler
    {
        Task StartAsync(NetworkConfiguration configuration);

        Task StopAsync();
    }
}
