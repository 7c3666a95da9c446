// Stand-in for Unity Transport: the handle of a pipeline made by CreatePipeline.
using System;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// Pipelines are numbered in the order they are made, so both ends must make them in the same
    /// order; the default value is the plain pipeline with no stage.
    /// </summary>
    public struct NetworkPipeline : IEquatable<NetworkPipeline>
    {
        internal NetworkPipeline(int id)
        {
            Id = id;
        }

        internal int Id { get; }

        public bool Equals(NetworkPipeline other)
        {
            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return obj is NetworkPipeline other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Id;
        }

        public static bool operator ==(NetworkPipeline left, NetworkPipeline right)
        {
            return left.Id == right.Id;
        }

        public static bool operator !=(NetworkPipeline left, NetworkPipeline right)
        {
            return left.Id != right.Id;
        }
    }
}
