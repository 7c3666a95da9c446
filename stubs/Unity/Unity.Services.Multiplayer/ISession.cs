// Stand-in for Unity Multiplayer Services: a session this player is in.
using System.Threading.Tasks;

namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// A created or joined session.
    /// </summary>
    public interface ISession
    {
        string Id { get; }

        string Code { get; }

        bool IsHost { get; }

        IPlayer CurrentPlayer { get; }

        IHostSession AsHost();

        Task LeaveAsync();
    }
}
