// Stand-in for Unity Multiplayer Services: the options of a joined session.
namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// Options for joining a session.
    /// </summary>
    public sealed class JoinSessionOptions : BaseSessionOptions
    {
    }
}
