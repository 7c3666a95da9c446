// Stand-in for the Unity engine: a 2D physics body, state only (no simulation).
namespace UnityEngine
{
    /// <summary>
    /// A 2D body's values. No physics runs, so velocities are only stored; position reads and
    /// writes the transform, where Unity's step would put the body.
    /// </summary>
    public class Rigidbody2D : Component
    {
        public Vector2 linearVelocity { get; set; }

        public float angularVelocity { get; set; }

        public bool simulated { get; set; } = true;

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }
    }
}
