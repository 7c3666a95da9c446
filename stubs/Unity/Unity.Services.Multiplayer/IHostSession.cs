// Stand-in for Unity Multiplayer Services: a session this player hosts.
using System.Threading.Tasks;

namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// The host's view of a session, which can end it for everyone.
    /// </summary>
    public interface IHostSession : ISession
    {
        Task DeleteAsync();
    }
}
