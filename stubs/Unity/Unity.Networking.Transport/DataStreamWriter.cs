// Stand-in for Unity Transport: writes a message between BeginSend and EndSend, little-endian as Unity lays it out.
using System;
using System.Collections.Generic;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// Copies share one buffer, so what is written through the caller's copy reaches EndSend.
    /// </summary>
    public struct DataStreamWriter
    {
        internal DataStreamWriter(NetworkConnection connection, NetworkPipeline pipeline, int capacity)
        {
            Connection = connection;
            Pipeline = pipeline;
            Buffer = new List<byte>(capacity);
        }

        internal NetworkConnection Connection { get; }

        internal NetworkPipeline Pipeline { get; }

        internal List<byte> Buffer { get; }

        public void WriteByte(byte value)
        {
            Buffer.Add(value);
        }

        public void WriteUShort(ushort value)
        {
            Buffer.Add((byte)value);
            Buffer.Add((byte)(value >> 8));
        }

        public void WriteBytes(ReadOnlySpan<byte> value)
        {
            Buffer.AddRange(value);
        }
    }
}
