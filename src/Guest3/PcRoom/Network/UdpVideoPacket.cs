using System;

namespace ZalmeTro.PcRoom.Network
{
    /// <summary>
    /// Video data packet structure defined in UDP (for low-latency transmission)
    /// </summary>
    public struct UdpVideoPacket
    {
        /// <summary>
        /// Frame number (equalized in Fragment)
        /// </summary>
        public uint FrameNumber;

        /// <summary>
        /// Fragment Number (0, 1, 2, ...)
        /// </summary>
        public ushort Sequence;

        /// <summary>
        /// Total number of fragments in the frame
        /// </summary>
        public ushort TotalPackets;

        /// <summary>
        /// Frame timestamp (microsecond)
        /// </summary>
        public ulong Timestamp;

        /// <summary>
        /// Packet type (video data, FEC, control, etc.)
        /// </summary>
        public PacketType Type;

        /// <summary>
        /// Packet Flag (keyframe, last packet, etc.)
        /// </summary>
        public byte Flags;

        /// <summary>
        /// Fragment data length
        /// </summary>
        public ushort DataLength;

        /// <summary>
        /// Video data to fragment (up to 1200 bytes)
        /// </summary>
        public byte[] Data;

        /// <summary>
        /// Maximum packet size (MTU 1500 - UDP/IP header)
        /// </summary>
        public const int MAX_PACKET_SIZE = 1200;

        /// <summary>
        /// Convert to byte array and send over network
        /// </summary>
        public byte[] Serialize()
        {
            byte[] buffer = new byte[20 + DataLength];
            int offset = 0;

            BitConverter.GetBytes(FrameNumber).CopyTo(buffer, offset);
            offset += 4;

            BitConverter.GetBytes(Sequence).CopyTo(buffer, offset);
            offset += 2;

            BitConverter.GetBytes(TotalPackets).CopyTo(buffer, offset);
            offset += 2;

            BitConverter.GetBytes(Timestamp).CopyTo(buffer, offset);
            offset += 8;

            buffer[offset++] = (byte)Type;
            buffer[offset++] = Flags;

            BitConverter.GetBytes(DataLength).CopyTo(buffer, offset);
            offset += 2;

            if (DataLength > 0 && Data != null)
            {
                Array.Copy(Data, 0, buffer, offset, DataLength);
            }

            return buffer;

        }

        /// <summary>
        /// Receive from byte array and convert to structure
        /// </summary>
        public static UdpVideoPacket Deserialize(byte[] buffer)
        {
            if (buffer.Length < 20)
                throw new ArgumentException("Invalid packet size");

            int offset = 0;
            var packet = new UdpVideoPacket();

            packet.FrameNumber = BitConverter.ToUInt32(buffer, offset);
            offset += 4;

            packet.Sequence = BitConverter.ToUInt16(buffer, offset);
            offset += 2;

            packet.TotalPackets = BitConverter.ToUInt16(buffer, offset);
            offset += 2;

            packet.Timestamp = BitConverter.ToUInt64(buffer, offset);
            offset += 8;

            packet.Type = (PacketType)buffer[offset++];
            packet.Flags = buffer[offset++];

            packet.DataLength = BitConverter.ToUInt16(buffer, offset);
            offset += 2;

            if (packet.DataLength > 0 && buffer.Length >= 20 + packet.DataLength)
            {
                packet.Data = new byte[packet.DataLength];
                Array.Copy(buffer, offset, packet.Data, 0, packet.DataLength);
            }

            return packet;

        }

        /// <summary>
        /// Check if it is a keyframe.
        /// </summary>
        public bool IsKeyframe => (Flags & (byte)PacketFlags.IsKeyframe) != 0;

        /// <summary>
        /// It checks if it's the last packet.
        /// </summary>
        public bool IsLastPacket => (Flags & (byte)PacketFlags.LastPacket) != 0;

        /// <summary>
        /// Type of UDP packet
        /// </summary>
        public enum PacketType : byte
        {
            VideoData = 1,          // video data
            FEC = 2,                // Forward Error Correction (Repair Data)
            KeyframeRequest = 3,    // Request Keyframe
        }

        /// <summary>
        /// Packet Flag
        /// </summary>
        [Flags]
        public enum PacketFlags : byte
        {
            None = 0,
            IsKeyframe = 0x01,     // key frame
            LastPacket = 0x02,     // last packet of frame
            RequestAck = 0x04,     // ACK requested
        }

    }
}
