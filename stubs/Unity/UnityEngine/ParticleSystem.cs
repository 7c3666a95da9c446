// Stand-in for the Unity engine: a particle system, state only.
namespace UnityEngine
{
    /// <summary>Particle settings, held as state: nothing is emitted.</summary>
    public class ParticleSystem : Component
    {
        private bool emissionEnabled = true;

        /// <summary>A view of this system's emission settings; writes go to the system.</summary>
        public EmissionModule emission => new EmissionModule(this);

        /// <summary>Removes the live particles; there are none here.</summary>
        public void Clear()
        {
        }

        /// <summary>The emission settings, a struct view onto its system as in Unity.</summary>
        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get => system.emissionEnabled;
                set => system.emissionEnabled = value;
            }
        }
    }
}
