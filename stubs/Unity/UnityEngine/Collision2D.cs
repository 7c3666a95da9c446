// Stand-in for the Unity engine: a 2D collision report.
namespace UnityEngine
{
    /// <summary>What a 2D collision reports; no physics runs, so only a caller playing the physics engine makes one.</summary>
    public class Collision2D
    {
        private readonly ContactPoint2D[] contacts;

        /// <param name="collider">The other object's collider, the one this object touched.</param>
        /// <param name="contactPoints">Where the two shapes touch.</param>
        public Collision2D(Collider2D collider, params Vector2[] contactPoints)
        {
            this.collider = collider;
            contacts = System.Array.ConvertAll(contactPoints, point => new ContactPoint2D { point = point });
        }

        public Collider2D collider { get; }

        public GameObject gameObject => collider == null ? null : collider.gameObject;

        public Transform transform => collider == null ? null : collider.transform;

        public int contactCount => contacts.Length;

        public ContactPoint2D GetContact(int index)
        {
            return contacts[index];
        }
    }
}
