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

        public bool isActiveAndEnabled => enabledSelf && owner != null && owner.activeInHierarchy;
    }
}
