using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalmeTro.PcRoom.Network
{
    /// <summary>
    /// Simple XOR-based FEC (Forward Error Correction)
    /// 별도 라이브러리 없이 간단한 XOR 구현 사용
    /// 그룹당 손실된 패킷 하나를 복구할 수 있음 (XOR parity)
    /// </summary>
    public sealed class ReedSolomonFEC
    {
        /// <summary>
        /// Generate FEC (XOR parity) packet
        /// </summary>
        /// <param name="dataPackets">원본 데이터 패킷 리스트</param>
        /// <param name="fecCount">생성할 FEC 패킷 수</param>
        /// <returns>FEC 패킷 리스트</returns>
        public static List<byte[]> EncodeFEC(List<byte[]> dataPackets, int fecCount)
        {
            if (dataPackets.Count == 0 || fecCount <= 0)
                return new List<byte[]>();

            var fecPackets = new List<byte[]>();
            int maxPacketSize = 0;

            // Find maximum packet size
            foreach (var packet in dataPackets)
            {
                if (packet.Length > maxPacketSize)
                    maxPacketSize = packet.Length;
            }

            // Generate FEC packets using XOR parity
            // Simple approach: generate fecCount XOR parity packets
            // Each parity packet is XOR of groups of data packets
            for (int i = 0; i < fecCount; i++)
            {
                byte[] fecPacket = new byte[maxPacketSize];

                // XOR all data packets at positions that belong to this FEC packet
                // Distribute data packets across FEC packets
                for (int j = i; j < dataPackets.Count; j += fecCount)
                {
                    byte[] dataPacket = dataPackets[j];
                    for (int k = 0; k < dataPacket.Length; k++)
                    {
                        fecPacket[k] ^= dataPacket[k];
                    }
                }

                fecPackets.Add(fecPacket);
            }

            return fecPackets;
        }

        /// <summary>
        /// Verify that data packets are missing and recover them with FEC packets.
        /// </summary>
        /// <param name="allPackets">All packets that have already been received (entered lost by null)</param>
        /// <param name="fecPackets">Received FEC packet</param>
        /// <param name="totalDataPackets">Total number of data packets</param>
        /// <returns>Recovery successful and complete packet list</returns>
        public static (bool success, List<byte[]> recoveredPackets) DecodeFEC(
            List<byte[]> allPackets,
            List<byte[]> fecPackets,
            int totalDataPackets)
        {
            if (allPackets.Count != totalDataPackets)
                return (false, allPackets);

            int fecCount = fecPackets.Count;
            if (fecCount == 0)
                return (false, allPackets);

            // Identify missing indices
            var missingIndices = new List<int>();
            for (int i = 0; i < allPackets.Count; i++)
            {
                if (allPackets[i] == null)
                    missingIndices.Add(i);
            }

            // If no packets missing, nothing to recover
            if (missingIndices.Count == 0)
                return (true, allPackets);

            // If more packets missing than FEC packets, recovery impossible (XOR parity limitation)
            if (missingIndices.Count > fecCount)
                return (false, allPackets);

            // XOR-based recovery for missing packets
            foreach (int missingIndex in missingIndices)
            {
                // Determine which FEC packet covers this missing data packet
                int fecIndex = missingIndex % fecCount;

                // Only one missing packet per group can be recovered
                if (missingIndices.Count(m => m % fecCount == fecIndex) > 1)
                    continue;

                if (fecIndex < fecPackets.Count)
                {
                    byte[] fecPacket = fecPackets[fecIndex];

                    // Create recovery packet starting with FEC XOR parity
                    byte[] recovered = new byte[fecPacket.Length];
                    Array.Copy(fecPacket, recovered, fecPacket.Length);

                    // XOR with all known packets in the same group
                    // Group consists of packets at positions: fecIndex, fecIndex + fecCount, fecIndex + 2*fecCount, ...
                    for (int j = fecIndex; j < allPackets.Count; j += fecCount)
                    {
                        if (j != missingIndex && allPackets[j] != null)
                        {
                            byte[] knownPacket = allPackets[j];
                            for (int k = 0; k < Math.Min(recovered.Length, knownPacket.Length); k++)
                            {
                                recovered[k] ^= knownPacket[k];
                            }
                        }
                    }

                    // Store recovered packet
                    allPackets[missingIndex] = recovered;
                }
            }

            // Check if all packets are now recovered
            foreach (var packet in allPackets)
            {
                if (packet == null)
                    return (false, allPackets);
            }

            return (true, allPackets);
        }

        /// <summary>
        /// Calculate optimal FEC packet count based on data packet count
        /// </summary>
        public static int CalculateFECCount(int dataPacketCount, double fecPercentage = 0.2)
        {
            // Default 20% FEC overhead
            int fecCount = (int)Math.Ceiling(dataPacketCount * fecPercentage);
            return Math.Max(1, fecCount); // At least 1 FEC packet
        }
    }
}
