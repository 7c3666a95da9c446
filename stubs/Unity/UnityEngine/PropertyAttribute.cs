// Stand-in for the Unity engine: the base of the inspector attributes (editor metadata, held for the code's sake only).
using System;

namespace UnityEngine
{
    /// <summary>Base of the inspector's field attributes.</summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public abstract class PropertyAttribute : Attribute
    {
    }
}
