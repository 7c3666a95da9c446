// Stand-in for the Unity engine: the [CreateAssetMenu] attribute (editor metadata, held for the code's sake only).
using System;

namespace UnityEngine
{
    /// <summary>Editor hint: the asset type shows in the Create menu.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }

        public string menuName { get; set; }
    }
}
