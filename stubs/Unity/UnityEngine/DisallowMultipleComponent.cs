// Stand-in for the Unity engine: the [DisallowMultipleComponent] attribute (editor metadata, held for the code's sake only).
using System;

namespace UnityEngine
{
    /// <summary>Editor hint: one such component per GameObject.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }
}
