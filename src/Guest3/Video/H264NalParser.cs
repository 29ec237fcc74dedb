using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalmeTro.Video
{
    /// <summary>
    /// Represents a NAL unit extracted from H.264 bitstream
    /// </summary>
    public struct NalUnit
    {
        /// <summary>
        /// NAL unit type (SPS, PPS, Slice, etc.)
        /// </summary>
        public NalUnitType Type;

        /// <summary>
        /// NAL unit data (including start code)
        /// </summary>
        public byte[] Data;

        /// <summary>
        /// Start code length (3 or 4 bytes)
        /// </summary>
        public int StartCodeLength;

        /// <summary>
        /// Reference IDC (0-3, higher values indicate more important frames)
        /// </summary>
        public byte RefIdc;

        /// <summary>
        /// Returns true if this NAL unit is a keyframe (IDR frame)
        /// </summary>
        public bool IsKeyFrame => Type == NalUnitType.CodedSliceIDR;

        /// <summary>
        /// Returns true if this NAL unit is an SPS (Sequence Parameter Set)
        /// </summary>
        public bool IsSPS => Type == NalUnitType.SPS;

        /// <summary>
        /// Returns true if this NAL unit is a PPS (Picture Parameter Set)
        /// </summary>
        public bool IsPPS => Type == NalUnitType.PPS;

        /// <summary>
        /// Returns true if this NAL unit contains slice (video) data
        /// </summary>
        public bool IsSlice => Type == NalUnitType.CodedSliceIDR || Type == NalUnitType.CodedSliceNonIDR;

        /// <summary>
        /// Returns true if this NAL unit is SEI (supplemental enhancement information)
        /// </summary>
        public bool IsSEI => Type == NalUnitType.SEI;

        /// <summary>
        /// Get the payload size excluding start code
        /// </summary>
        public int PayloadSize => Data.Length - StartCodeLength;

        /// <summary>
        /// Get span of the NAL unit without start code
        /// </summary>
        public ReadOnlySpan<byte> Payload => Data.AsSpan(StartCodeLength);

        public override string ToString() =>
            $"NAL {Type} ({Data.Length} bytes, RefIdc={RefIdc}, StartCode={StartCodeLength}B)";
    }

    /// <summary>
    /// Utility class for parsing H.264 bitstreams into individual NAL units
    /// </summary>
    public static class H264NalParser
    {
        /// <summary>
        /// Parse H.264 bitstream into individual NAL units
        /// Separates SPS, PPS, Slice, and other NAL units
        /// </summary>
        public static List<NalUnit> ParseNalUnits(byte[] bitstream)
        {
            if (bitstream == null || bitstream.Length == 0)
            {
                return new List<NalUnit>();
            }

            var nalUnits = new List<NalUnit>();
            int pos = 0;

            while (pos < bitstream.Length)
            {
                // Find next start code
                int startCodeLength = FindStartCode(bitstream, pos, out int startCodePos);
                if (startCodeLength == 0)
                {
                    break;
                }

                // Find next start code (or end of data)
                int nextStartCodeLength = FindStartCode(bitstream, startCodePos + startCodeLength, out int nextStartCodePos);
                int nalEnd = nextStartCodeLength > 0 ? nextStartCodePos : bitstream.Length;

                // Extract NAL unit data
                int nalLength = nalEnd - startCodePos;
                if (nalLength <= startCodeLength)
                {
                    pos = nalEnd;
                    continue;
                }

                byte[] nalData = new byte[nalLength];
                Buffer.BlockCopy(bitstream, startCodePos, nalData, 0, nalLength);

                // Parse NAL unit header
                byte nalHeader = bitstream[startCodePos + startCodeLength];

                // Bit 7 (0x80) must be 0, bits 5-6 are RefIdc, bits 0-4 are NAL type
                pos = nalEnd;

                NalUnitType type = (NalUnitType)(nalHeader & 0x1F);
                byte refIdc = (byte)((nalHeader >> 5) & 0x03);

                // Skip invalid NAL units
                if ((nalHeader & 0x80) != 0)
                {
                    Console.WriteLine($"[H264Parser] ⚠️ Invalid NAL at offset {startCodePos}: forbidden bit set");
                    continue;
                }

                nalUnits.Add(new NalUnit
                {
                    Type = type,
                    Data = nalData,
                    StartCodeLength = startCodeLength,
                    RefIdc = refIdc
                });


            }

            return nalUnits;
        }

        /// <summary>
        /// Find H.264 start code (0x000001 or 0x00000001) starting from offset
        /// Returns the length of the start code, or 0 if not found
        /// </summary>
        private static int FindStartCode(byte[] data, int offset, out int startPosition)
        {
            startPosition = offset;

            for (int i = offset; i < data.Length - 2; i++)
            {
                if (data[i] == 0x00 && data[i + 1] == 0x00)
                {
                    if (data[i + 2] == 0x01)
                    {
                        startPosition = i;
                        return 3; // 3-byte start code
                    }
                    else if (i < data.Length - 3 && data[i + 2] == 0x00 && data[i + 3] == 0x01)
                    {
                        startPosition = i;
                        return 4; // 4-byte start code
                    }
                }
            }

            return 0; // Not found
        }

        /// <summary>
        /// Combine NAL units back into a single byte array
        /// </summary>
        public static byte[] CombineNalUnits(List<NalUnit> nalUnits)
        {
            if (nalUnits == null || nalUnits.Count == 0)
            {
                return Array.Empty<byte>();
            }

            // Calculate total size
            int totalSize = 0;
            foreach (var nal in nalUnits)
            {
                totalSize += nal.Data.Length;
            }

            // Combine
            byte[] combined = new byte[totalSize];
            int offset = 0;

            foreach (var nal in nalUnits)
            {
                Buffer.BlockCopy(nal.Data, 0, combined, offset, nal.Data.Length);
                offset += nal.Data.Length;
            }

            return combined;
        }

        /// <summary>
        /// Build a complete keyframe with SPS, PPS, and Slice NAL units
        /// Useful for ensuring decoder has necessary parameter sets for NVDEC
        /// </summary>
        public static byte[] BuildFrame(NalUnit? sps, NalUnit? pps, NalUnit slice)
        {
            var combined = new List<NalUnit>();

            // Parameter sets only precede keyframes
            if (slice.IsKeyFrame)
            {
                // Add SPS if available
                if (sps.HasValue && sps.Value.IsSPS)
                {
                    combined.Add(sps.Value);
                }

                // Add PPS if available
                if (pps.HasValue && pps.Value.IsPPS)
                {
                    combined.Add(pps.Value);
                }
            }

            // Add slice (frame data)
            if (slice.IsSlice)
            {
                combined.Add(slice);
            }

            return CombineNalUnits(combined);
        }

        /// <summary>
        /// Get NAL unit statistics
        /// </summary>
        public static Dictionary<NalUnitType, int> GetNalStatistics(List<NalUnit> nalUnits)
        {
            var stats = new Dictionary<NalUnitType, int>();

            foreach (var nal in nalUnits)
            {
                if (!stats.ContainsKey(nal.Type))
                    stats[nal.Type] = 0;
                stats[nal.Type]++;
            }

            return stats;
        }

        /// <summary>
        /// Get a readable description of NAL units
        /// </summary>
        public static string DescribeNalUnits(List<NalUnit> nalUnits)
        {
            if (nalUnits == null || nalUnits.Count == 0)
                return "No NAL units";

            var descriptions = new List<string>();
            foreach (var nal in nalUnits)
            {
                descriptions.Add($"{nal.Type}({nal.Data.Length}B)");
            }

            return string.Join(" + ", descriptions);
        }
    }
}
