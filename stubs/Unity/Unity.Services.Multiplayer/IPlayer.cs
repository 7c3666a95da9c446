// Stand-in for Unity Multiplayer Services: a player in a session.
namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// A session member, known by its player id.
    /// </summary>
    public interface IPlayer
    {
        string Id { get; }
    }
}
