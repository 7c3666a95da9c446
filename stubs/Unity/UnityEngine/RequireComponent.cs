// Stand-in for the Unity engine: names components that AddComponent adds first.
using System;

namespace UnityEngine
{
    /// <summary>Components that must be on the same GameObject; AddComponent adds the missing ones first.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
            Types = new[] { requiredComponent };
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            Types = new[] { requiredComponent, requiredComponent2 };
        }

        internal Type[] Types { get; }
    }
}
