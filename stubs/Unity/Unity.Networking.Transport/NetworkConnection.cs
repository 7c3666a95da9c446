// Stand-in for Unity Transport: the handle of one connection of a driver.
using System;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// A handle into the driver that made it; the default value names no connection.
    /// </summary>
    public struct NetworkConnection : IEquatable<NetworkConnection>
    {
        internal NetworkConnection(int id)
        {
            Id = id;
        }

        internal int Id { get; }

        public bool IsCreated => Id != 0;

        public NetworkEvent.Type PopEvent(NetworkDriver driver, out DataStreamReader reader, out NetworkPipeline pipeline)
        {
            return driver.PopEventForConnection(this, out reader, out pipeline);
        }

        public int Disconnect(NetworkDriver driver)
        {
            return driver.Disconnect(this);
        }

        public bool Equals(NetworkConnection other)
        {
            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return obj is NetworkConnection other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Id;
        }

        public static bool operator ==(NetworkConnection left, NetworkConnection right)
        {
            return left.Id == right.Id;
        }

        public static bool operator !=(NetworkConnection left, NetworkConnection right)
        {
            return left.Id != right.Id;
        }
    }
}
