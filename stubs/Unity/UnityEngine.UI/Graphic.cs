// Stand-in for the Unity engine: the base of drawable UI, state only.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// A drawable UI element: colour, material and raycast target, held as state. Without a
    /// material of its own it reports the shared default UI material, as Unity does.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour
    {
        private static Material defaultMaterial;

        private Material customMaterial;

        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public Material material
        {
            get
            {
                if (customMaterial)
                {
                    return customMaterial;
                }

                if (!defaultMaterial)
                {
                    defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                }

                return defaultMaterial;
            }
            set => customMaterial = value;
        }

        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas => GetComponentInParent<Canvas>();

        /// <summary>Would rebuild the drawn material; nothing is drawn.</summary>
        public void SetMaterialDirty()
        {
        }
    }
}
