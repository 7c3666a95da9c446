// Stand-in for the Unity engine: a canvas group.
namespace UnityEngine
{
    /// <summary>
    /// Alpha and input switches of a UI subtree; interactable really gates the Selectables under it.
    /// </summary>
    public class CanvasGroup : Behaviour
    {
        private float alphaValue = 1f;

        public float alpha
        {
            get => alphaValue;
            set => alphaValue = Mathf.Clamp01(value);
        }

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }
}
