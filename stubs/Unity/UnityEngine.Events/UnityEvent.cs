// Stand-in for the Unity engine: UnityEvent, a list of runtime listeners invoked in order.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>A parameterless event whose listeners are added and removed at run time.</summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        /// <summary>Removes one registration; method groups compare equal by target and method.</summary>
        public void RemoveListener(UnityAction call)
        {
            listeners.Remove(call);
        }

        /// <summary>Calls a snapshot, so listeners may add or remove listeners while it runs.</summary>
        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray())
            {
                listener();
            }
        }
    }
}
