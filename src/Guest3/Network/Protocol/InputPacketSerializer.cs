using System;
using System.Runtime.CompilerServices;
using System.Buffers.Binary;

namespace ZalmeTro.Network.Protocol
{
    /// <summary>
    /// 입력 패킷 직렬화 (ZERO COPY)
    /// Span을 사용하여 메모리 복사 제거
    /// </summary>
    public static class InputPacketSerializer
    {
        /// <summary>
        /// Deserialize mouse input packet (ZERO COPY using unsafe struct cast)
        /// MouseInputPacket is the payload struct only (16 bytes)
        /// </summary>
        public static unsafe MouseInputPacket DeserializeMouse(ReadOnlySpan<byte> data)
        {
            if (data.Length < 16)
                throw new System.ArgumentException($"Data too small for MouseInputPacket (expected 16, got {data.Length})");

            // Direct struct cast - compiler generates optimized memory copy instruction
            fixed (byte* ptr = &data.GetPinnableReference())
            {
                return *(MouseInputPacket*)ptr;
            }
        }

        /// <summary>
        /// Deserialize keyboard input packet (ZERO COPY using unsafe struct cast)
        /// KeyboardInputPacket is the payload struct only (8 bytes)
        /// </summary>
        public static unsafe KeyboardInputPacket DeserializeKeyboard(ReadOnlySpan<byte> data)
        {
            if (data.Length < 8)
                throw new System.ArgumentException($"Data too small for KeyboardInputPacket (expected 8, got {data.Length})");

            // Direct struct cast - compiler generates optimized memory copy instruction
            fixed (byte* ptr = &data.GetPinnableReference())
            {
                return *(KeyboardInputPacket*)ptr;
            }
        }

        /// <summary>
        /// Serialize mouse input packet (inverse of DeserializeMouse, 16 bytes)
        /// </summary>
        public static unsafe byte[] SerializeMouse(MouseInputPacket packet)
        {
            byte[] data = new byte[16];
            fixed (byte* ptr = data)
            {
                *(MouseInputPacket*)ptr = packet;
            }
            return data;
        }

        /// <summary>
        /// Serialize keyboard input packet (inverse of DeserializeKeyboard, 8 bytes)
        /// </summary>
        public static unsafe byte[] SerializeKeyboard(KeyboardInputPacket packet)
        {
            byte[] data = new byte[8];
            fixed (byte* ptr = data)
            {
                *(KeyboardInputPacket*)ptr = packet;
            }
            return data;
        }
    }
}
