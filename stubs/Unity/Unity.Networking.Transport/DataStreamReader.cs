// Stand-in for Unity Transport: reads a received message, little-endian as Unity lays it out.
using System;
using System.Buffers.Binary;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// Reads one received message from its start; each read moves past what it read.
    /// </summary>
    public struct DataStreamReader
    {
        private readonly byte[] data;
        private int position;

        internal DataStreamReader(byte[] data)
        {
            this.data = data;
            position = 0;
        }

        public int Length => data?.Length ?? 0;

        public byte ReadByte()
        {
            return data[position++];
        }

        public ushort ReadUShort()
        {
            ushort value = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position, 2));
            position += 2;
            return value;
        }

        public void ReadBytes(Span<byte> destination)
        {
            data.AsSpan(position, destination.Length).CopyTo(destination);
            position += destination.Length;
        }
    }
}
