// Stand-in for Unity Multiplayer Services: a session kept by this process (not a Unity type).
using System;
using System.Threading.Tasks;
using Unity.Services.Authentication;

namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// A session whose id comes from its join code, so host and guest agree on it across processes.
    /// </summary>
    internal sealed class LocalSession : IHostSession
    {
        private readonly INetworkHandler networkHandler;

        public LocalSession(string code, bool isHost, INetworkHandler networkHandler)
        {
            this.networkHandler = networkHandler;
            Id = "session-" + code;
            Code = code;
            IsHost = isHost;
            CurrentPlayer = new SessionPlayer(AuthenticationService.Instance.PlayerId);
        }

        public string Id { get; }

        public string Code { get; }

        public bool IsHost { get; }

        public IPlayer CurrentPlayer { get; }

        public IHostSession AsHost()
        {
            if (!IsHost)
            {
                throw new InvalidOperationException("Only the host of a session can act as its host.");
            }

            return this;
        }

        public Task LeaveAsync()
        {
            return networkHandler?.StopAsync() ?? Task.CompletedTask;
        }

        public Task DeleteAsync()
        {
            return LeaveAsync();
        }

        private sealed class SessionPlayer : IPlayer
        {
            public SessionPlayer(string id)
            {
                Id = id;
            }

            public string Id { get; }
        }
    }
}
