// Stand-in for the Unity engine: an audio source, state only.
namespace UnityEngine
{
    /// <summary>
    /// Plays clips, as state only: nothing sounds and a playing clip never ends by itself, so
    /// isPlaying holds from Play to Stop.
    /// </summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public bool isPlaying { get; private set; }

        /// <summary>Without a clip there is nothing to play, as in Unity.</summary>
        public void Play()
        {
            isPlaying = clip != null;
        }

        public void Stop()
        {
            isPlaying = false;
        }

        /// <summary>A one-shot leaves the source's own clip and state alone.</summary>
        public void PlayOneShot(AudioClip oneShotClip, float volumeScale = 1f)
        {
        }
    }
}
