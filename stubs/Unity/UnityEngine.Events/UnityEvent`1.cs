// Stand-in for the Unity engine: UnityEvent<T0>, a list of runtime listeners invoked in order.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>An event that passes one value to listeners added and removed at run time.</summary>
    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            listeners.Add(call);
        }

        /// <summary>Removes one registration; method groups compare equal by target and method.</summary>
        public void RemoveListener(UnityAction<T0> call)
        {
            listeners.Remove(call);
        }

        /// <summary>Calls a snapshot, so listeners may add or remove listeners while it runs.</summary>
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}
