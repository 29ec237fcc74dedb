using System;
using System.Buffers;

namespace ZalmeTro.Network.Protocol
{
    /// <summary>
    /// 패킷 버퍼 풀 관리자
    /// 메모리 할당을 최소화하여 GC pressure 감소
    /// ArrayPool을 사용하여 재사용 가능한 버퍼 제공
    /// </summary>
    public static class PacketPool
    {
        private static readonly ArrayPool<byte> Pool = ArrayPool<byte>.Shared;

        /// <summary>
        /// 풀에서 버퍼 대여
        /// </summary>
        public static byte[] Rent(int minimumSize)
        {
            return Pool.Rent(minimumSize);
        }

        /// <summary>
        /// 사용 완료된 버퍼를 풀에 반환
        /// </summary>
        public static void Return(byte[] buffer, bool clearArray = false)
        {
            Pool.Return(buffer, clearArray);
        }
    }

    /// <summary>
    /// 풀링된 버퍼를 관리하는 구조체
    /// using 문으로 사용하면 자동으로 풀에 반환됨
    /// </summary>
    public readonly struct PooledBuffer : IDisposable
    {
        private readonly byte[] _buffer;
        private readonly int _length;

        public PooledBuffer(int size)
        {
            _buffer = PacketPool.Rent(size);
            _length = size;
        }

        public Span<byte> Span => _buffer.AsSpan(0, _length);
        public Memory<byte> Memory => _buffer.AsMemory(0, _length);
        public byte[] Buffer => _buffer;
        public int Length => _length;

        public void Dispose()
        {
            if (_buffer != null)
            {
                PacketPool.Return(_buffer);
            }
        }
    }
}
