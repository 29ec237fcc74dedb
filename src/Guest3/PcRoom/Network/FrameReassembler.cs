using System;
using System.Collections.Generic;

namespace ZalmeTro.PcRoom.Network
{
    /// <summary>
    /// Frame reassembly (UDP version)
    /// </summary>
    public class FrameReassembler
    {
        private Dictionary<uint, FrameBuffer> _buffers = new Dictionary<uint, FrameBuffer>();
        private uint _lastCompletedFrame = 0;
        private Queue<(byte[] frame, bool isKeyframe)> _recoveredFrames = new Queue<(byte[], bool)>();

        public const int FRAME_TIMEOUT_MS = 200;

        /// <summary>
        /// Notifies when a frame is dropped due to packet loss (affects control of Gray Screen)
        /// </summary>
        public event Action<uint, bool> OnFrameLost; // (frameNumber, isKeyframe)

        /// <summary>
        /// Add a packet to start frame reassembly
        /// </summary>
        public (bool frameComplete, byte[] frame, bool isKeyframe) AddPacket(UdpVideoPacket packet)
        {
            CleanupOldBuffers();

            // First, return frames recovered by FEC; the packet is still stored, and a frame it completes waits behind them.
            if (_recoveredFrames.Count > 0)
            {
                var (frame, isKeyframe) = _recoveredFrames.Dequeue();
                var waiting = _recoveredFrames;
                _recoveredFrames = new Queue<(byte[], bool)>();
                var stored = AddPacket(packet);
                if (stored.frameComplete) waiting.Enqueue((stored.frame, stored.isKeyframe));
                foreach (var recovered in _recoveredFrames) waiting.Enqueue(recovered);
                _recoveredFrames = waiting;
                return (true, frame, isKeyframe);
            }

            // Process FEC packets (repair data) separately
            if (packet.Type == UdpVideoPacket.PacketType.FEC)
            {
                return AddFecPacket(packet);
            }

            // Generate frame buffer (or create record)
            if (!_buffers.TryGetValue(packet.FrameNumber, out var buffer))
            {
                buffer = new FrameBuffer
                {
                    FrameNumber = packet.FrameNumber,
                    Packets = new byte[packet.TotalPackets][],
                    Received = new bool[packet.TotalPackets],
                    ReceivedCount = 0,
                    FirstPacketTime = DateTime.Now,
                    Timestamp = packet.Timestamp,
                    IsKeyframe = packet.IsKeyframe,
                    TotalDataPackets = packet.TotalPackets
                };

                _buffers[packet.FrameNumber] = buffer;
            }
            else
            {

                // Need to update TotalDataPackets even if it exists? (If not known at the time of creation)
                if (buffer.TotalDataPackets != packet.TotalPackets)
                {
                    buffer.TotalDataPackets = packet.TotalPackets;
                }
            }

            // Check sequence number bounds
            if (packet.Sequence >= buffer.Packets.Length)
            {
                // sequence out of range
                return (false, null, false);
            }

            // 이중 방어: duplicate packet 거부 (receivedCount 중복 누적 방지)
            if (buffer.Received[packet.Sequence])
            {
                return (false, null, false);
            }

            // Store packets
            buffer.Packets[packet.Sequence] = packet.Data;
            buffer.Received[packet.Sequence] = true;
            buffer.ReceivedCount++;

            // Check if everything is done
            if (buffer.ReceivedCount == buffer.TotalDataPackets)
            {
                byte[] completeFrame = CombinePackets(buffer.Packets);

                _buffers.Remove(packet.FrameNumber);

                // Discard frame if data integrity is not verified
                if (completeFrame == null)
                {
                    Console.WriteLine($"[UDP] Frame {packet.FrameNumber} corrupted - skipping");
                    return (false, null, false);
                }

                _lastCompletedFrame = packet.FrameNumber;

                return (true, completeFrame, buffer.IsKeyframe);
            }

            return (false, null, false);
        }

        /// <summary>
        /// Process FEC packets and attempt frame recovery.
        /// </summary>
        private (bool frameComplete, byte[] frame, bool isKeyframe) AddFecPacket(UdpVideoPacket fecPacket)
        {
            // Check if frame buffer exists
            if (!_buffers.TryGetValue(fecPacket.FrameNumber, out var buffer))
            {
                // Create a new buffer even if you receive FEC before the data packet.
                buffer = new FrameBuffer
                {
                    FrameNumber = fecPacket.FrameNumber,
                    Packets = new byte[fecPacket.TotalPackets][],
                    Received = new bool[fecPacket.TotalPackets],
                    ReceivedCount = 0,
                    FirstPacketTime = DateTime.Now,
                    Timestamp = fecPacket.Timestamp,
                    IsKeyframe = fecPacket.IsKeyframe,
                    TotalDataPackets = 0 // Set along with the first data packet.
                };
                _buffers[fecPacket.FrameNumber] = buffer;
            }

            // Store FEC packets
            buffer.FecPackets.Add(fecPacket.Data);

            return (false, null, false);
        }

        /// <summary>
        /// Combine packets into complete frames
        /// </summary>
        private byte[] CombinePackets(byte[][] packets)
        {
            // Everything has to be there, otherwise it will collapse.
            foreach (var p in packets)
                if (p == null) return null;

            // Simple concatenation after acquiring total length (removed memory stream overhead, approximately 20 - 30% performance improvement)
            int totalLength = 0;
            foreach (var packet in packets) totalLength += packet.Length;

            // Pre-allocated buffer
            var completeFrame = new byte[totalLength];
            int offset = 0;
            foreach (var packet in packets)
            {
                Array.Copy(packet, 0, completeFrame, offset, packet.Length);
                offset += packet.Length;
            }

            return completeFrame;
        }

        /// <summary>
        /// Clear old frame buffers (with FEC recovery attempt)
        /// </summary>
        private void CleanupOldBuffers()
        {
            var now = DateTime.Now;
            var toRemove = new List<uint>();

            foreach (var kvp in _buffers)
            {
                if ((now - kvp.Value.FirstPacketTime).TotalMilliseconds > FRAME_TIMEOUT_MS)
                {
                    var buffer = kvp.Value;

                    // Attempt FEC recovery if FEC packets are available and frame is incomplete
                    if (buffer.FecPackets.Count > 0 &&
                        buffer.ReceivedCount < buffer.TotalDataPackets &&
                        TryRecoverWithFEC(buffer))
                    {
                        // Recovery successful - complete the frame and add to recovery queue (data verification)
                        byte[] completeFrame = CombinePackets(buffer.Packets);
                        if (completeFrame != null)
                        {
                            Console.WriteLine($"[UDP FEC] ✓ Frame {kvp.Key} recovered: {buffer.ReceivedCount}/{buffer.TotalDataPackets} packets + {buffer.FecPackets.Count} FEC");
                            _recoveredFrames.Enqueue((completeFrame, buffer.IsKeyframe));
                            toRemove.Add(kvp.Key);
                        }
                        else
                        {
                            Console.WriteLine($"[UDP FEC] Frame {kvp.Key} recovery incomplete");
                            toRemove.Add(kvp.Key);
                        }
                    }
                    else
                    {
                        // Recovery failed or not available - drop frame
                        int lostPackets = buffer.TotalDataPackets - buffer.ReceivedCount;
                        if (buffer.IsKeyframe)
                        {
                            Console.WriteLine($"[UDP] ❌ I-frame {kvp.Key} incomplete: {buffer.ReceivedCount}/{buffer.TotalDataPackets} ({lostPackets} lost) - grey screen!");
                            OnFrameLost?.Invoke(kvp.Key, true);  // Notify I-frame loss for screen freeze control
                        }
                        else
                        {
                            Console.WriteLine($"[UDP] ⚠️ P-frame {kvp.Key} incomplete: {buffer.ReceivedCount}/{buffer.TotalDataPackets} ({lostPackets} lost) - may cause grey screen");
                            OnFrameLost?.Invoke(kvp.Key, false); // Notify P-frame loss
                        }
                        toRemove.Add(kvp.Key);
                    }
                }
            }

            foreach (var frameNumber in toRemove)
            {
                _buffers.Remove(frameNumber);
            }
             
        }

        /// <summary>
        /// Attempt to recover missing packets using FEC
        /// </summary>
        private bool TryRecoverWithFEC(FrameBuffer buffer)
        {
            try
            {
                // Convert received packets to list format (null for missing packets)
                var allPackets = new List<byte[]>();
                for (int i = 0; i < buffer.Packets.Length; i++)
                {
                    allPackets.Add(buffer.Received[i] ? buffer.Packets[i] : null);
                }

                // Attempt FEC decoding
                var (success, recoveredPackets) = ReedSolomonFEC.DecodeFEC(
                    allPackets,
                    buffer.FecPackets,
                    buffer.TotalDataPackets
                );

                if (success)
                {
                    // Update buffer with recovered packets
                    for (int i = 0; i < recoveredPackets.Count && i < buffer.Packets.Length; i++)
                    {
                        if (recoveredPackets[i] != null && !buffer.Received[i])
                        {
                            buffer.Packets[i] = recoveredPackets[i];
                            buffer.Received[i] = true;
                            buffer.ReceivedCount++;
                        }
                    }

                    return buffer.ReceivedCount == buffer.TotalDataPackets;
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UDP FEC] Recovery error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Stream reset (when reconnecting)
        /// </summary>
        public void Reset()
        {
            _buffers.Clear();
            _recoveredFrames.Clear();
            _lastCompletedFrame = 0;
        }

        /// <summary>
        /// Frame reconstruction buffer
        /// </summary>
        private class FrameBuffer
        {
            public uint FrameNumber;            // frame number
            public byte[][] Packets;            // fragment packets (total)
            public bool[] Received;             // Receive flag
            public int ReceivedCount;           // Number received
            public DateTime FirstPacketTime;    // time of first reception
            public ulong Timestamp;             // frame timestamp
            public bool IsKeyframe;             // whether it is a keyframe
            public List<byte[]> FecPackets = new List<byte[]>(); // FEC REPAIR PACKET
            public int TotalDataPackets;        // total number of data packets (excluding FEC)
        }
    }
}
