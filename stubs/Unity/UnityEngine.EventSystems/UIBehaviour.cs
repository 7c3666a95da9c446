// Stand-in for the Unity engine: the base of UI components.
namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components.</summary>
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }
}
