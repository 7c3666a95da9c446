// Stand-in for the Unity engine: a canvas scaler, state only.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>How a canvas scales with the screen, held as state.</summary>
    public class CanvasScaler : UIBehaviour
    {
        public float matchWidthOrHeight { get; set; }
    }
}
