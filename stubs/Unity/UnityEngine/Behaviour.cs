// Stand-in for the Unity engine: a component that can be turned on and off.
namespace UnityEngine
{
    /// <summary>A component with an enabled switch; OnEnable/OnDisable follow it while its GameObject is active.</summary>
    public class Behaviour : Component
    {
        internal bool enabledSelf = true;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value)
                {
                    return;
                }

                enabledSelf = value;
                Lifecycle.OnEnabledChanged(this);
            }
        }

        /// <summary>As in Unity, a script counts as active and enabled only once its OnEnable has been sent.</summary>
        public bool isActiveAndEnabled => this is MonoBehaviour behaviour
            ? behaviour.enableSent
            : enabledSelf && owner != null && owner.activeInHierarchy;
    }
}
