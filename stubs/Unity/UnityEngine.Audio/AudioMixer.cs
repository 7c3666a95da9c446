// Stand-in for the Unity engine: an audio mixer, state only.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    /// <summary>Exposed mixer parameters by name, held as state (nothing sounds).</summary>
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

        /// <summary>True when the name is an exposed parameter; here every name is.</summary>
        public bool SetFloat(string name, float value)
        {
            parameters[name] = value;
            return true;
        }
    }
}
