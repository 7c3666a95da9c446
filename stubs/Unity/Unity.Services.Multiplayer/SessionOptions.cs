// Stand-in for Unity Multiplayer Services: the options of a created session.
namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// Options for creating a session.
    /// </summary>
    public sealed class SessionOptions : BaseSessionOptions
    {
        public string Name { get; set; }

        public int MaxPlayers { get; set; }
    }
}
