// Stand-in for Unity.Collections: the allocator kinds of native containers.
namespace Unity.Collections
{
    /// <summary>
    /// How long a native container's memory lives; managed memory here, so it only names the intent.
    /// </summary>
    public enum Allocator
    {
        Persistent
    }
}
