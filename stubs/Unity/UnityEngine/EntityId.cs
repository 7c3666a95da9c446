// Stand-in for the Unity engine: an object's identity as a value.
using System;

namespace UnityEngine
{
    /// <summary>An object's identity, ordered and hashable (Object.GetEntityId).</summary>
    public readonly struct EntityId : IEquatable<EntityId>, IComparable<EntityId>
    {
        private readonly int value;

        internal EntityId(int value)
        {
            this.value = value;
        }

        /// <summary>No object's id.</summary>
        public static EntityId None => default;

        public static bool operator ==(EntityId a, EntityId b) => a.value == b.value;

        public static bool operator !=(EntityId a, EntityId b) => a.value != b.value;

        public static bool operator <(EntityId a, EntityId b) => a.value < b.value;

        public static bool operator >(EntityId a, EntityId b) => a.value > b.value;

        public bool Equals(EntityId other) => value == other.value;

        public int CompareTo(EntityId other) => value.CompareTo(other.value);

        public override bool Equals(object other) => other is EntityId id && Equals(id);

        public override int GetHashCode() => value;

        public override string ToString() => value.ToString();
    }
}
