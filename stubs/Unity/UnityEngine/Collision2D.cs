// Stand-in for the Unity engine: a 2D collision report.
namespace UnityEngine
{
    /// <summary>What a 2D collision reports; no physics runs, so nothing raises one.</summary>
    public class Collision2D
    {
        private readonly ContactPoint2D[] contacts = new ContactPoint2D[0];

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
