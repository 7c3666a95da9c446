// Stand-in for the Unity engine: one contact of a 2D collision.
namespace UnityEngine
{
    /// <summary>Where two 2D shapes touch.</summary>
    public struct ContactPoint2D
    {
        public Vector2 point { get; internal set; }
    }
}
