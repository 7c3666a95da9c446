// Stand-in for the Unity engine: which way a line renderer faces.
namespace UnityEngine
{
    /// <summary>Faces the camera or follows the transform's Z axis; held as state.</summary>
    public enum LineAlignment
    {
        TransformZ
    }
}
