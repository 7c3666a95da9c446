// Stand-in for the Unity engine: an audio clip.
namespace UnityEngine
{
    /// <summary>A sound the game only holds and hands to audio sources.</summary>
    public class AudioClip : Object
    {
    }
}
