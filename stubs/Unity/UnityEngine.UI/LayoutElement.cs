// Stand-in for the Unity engine: a layout element, state only.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Layout size hints, held as state (no layout runs); -1 means unset, as in Unity.</summary>
    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;

        public float minHeight { get; set; } = -1f;

        public float preferredWidth { get; set; } = -1f;

        public float preferredHeight { get; set; } = -1f;

        public float flexibleWidth { get; set; } = -1f;

        public float flexibleHeight { get; set; } = -1f;
    }
}
