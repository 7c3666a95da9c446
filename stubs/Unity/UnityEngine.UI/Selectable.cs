// Stand-in for the Unity engine: the base of interactive UI controls.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// A control the player can use while it is active, interactable and under no
    /// non-interactable CanvasGroup.
    /// </summary>
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }

        public virtual bool IsInteractable()
        {
            if (!interactable)
            {
                return false;
            }

            foreach (CanvasGroup group in GetComponentsInParent<CanvasGroup>())
            {
                if (!group.interactable)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Would give this control the keyboard focus; there is no focus here.</summary>
        public void Select()
        {
        }
    }
}
