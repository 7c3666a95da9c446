// Stand-in for the Unity engine: the UnityEngine namespace.
namespace UnityEngine { }
