// Stand-in for the Unity engine: the attribute naming a field's former serialized name.
using System;

namespace UnityEngine.Serialization
{
    /// <summary>Marks a renamed field; the scene is built in code here, so no old data needs it.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName)
        {
        }
    }
}
