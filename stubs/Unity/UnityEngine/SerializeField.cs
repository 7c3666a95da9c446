// Stand-in for the Unity engine: the [SerializeField] attribute, which Instantiate honours when it copies fields.
using System;

namespace UnityEngine
{
    /// <summary>Marks a private field as serialized: Instantiate copies it.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
