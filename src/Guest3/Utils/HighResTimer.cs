using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalmeTro.Utils
{
    /// <summary>
    /// 마이크로초 정밀도 Performance Counter 기반 타이머
    /// 초저지연 게임 스트리밍을 위한 마이크로초 단위 타이밍
    /// </summary>
    public class HighResTimer
    {
        [DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long counter);

        [DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long frequency);

        private static readonly long _frequency;
        private static readonly double _frequencyReciprocal;  // 1.0 / (double)_frequency for faster division

        private readonly long _startTime;

        static HighResTimer()
        {
            if (!QueryPerformanceFrequency(out _frequency))
            {
                throw new NotSupportedException("QueryPerformanceFrequency not supported on this system");
            }

            // Precompute reciprocal for faster GetSeconds()
            _frequencyReciprocal = 1.0 / _frequency;
            Console.WriteLine($"[HighResTimer] Initialized: {_frequency} Hz ({1000000.0 / _frequency:F3} μs/tick)");
        }

        /// <summary>
        /// 타이머 시작 시각 기록 후 생성
        /// </summary>
        public HighResTimer()
        {
            _startTime = GetTicks();
        }

        /// <summary>
        /// 현재 틱 반환 (Performance Counter)
        /// </summary>
        public static long GetTicks()
        {
            QueryPerformanceCounter(out long ticks);
            return ticks;
        }

        /// <summary>
        /// 타이머 시작 이후 경과 시간 (마이크로초)
        /// </summary>
        public long GetMicroseconds()
        {
            return (GetTicks() - _startTime) * 1000000 / _frequency;
        }

        /// <summary>
        /// 타이머 시작 이후 경과 시간 (밀리초)
        /// </summary>
        public long GetMilliseconds()
        {
            return (GetTicks() - _startTime) * 1000 / _frequency;
        }

        /// <summary>
        /// 타이머 시작 이후 경과 시간 (초, 소수점)
        /// </summary>
        public double GetSeconds()
        {
            return (GetTicks() - _startTime) * _frequencyReciprocal;
        }

        /// <summary>
        /// 절대 시간 (마이크로초)
        /// </summary>
        public static long GetAbsoluteMicroseconds()
        {
            long ticks = GetTicks();
            return ticks / _frequency * 1000000 + ticks % _frequency * 1000000 / _frequency;
        }

        /// <summary>
        /// 두 시각 간 경과 시간 (마이크로초)
        /// </summary>
        public static long GetElapsedMicroseconds(long startTicks, long endTicks)
        {
            return (endTicks - startTicks) * 1000000 / _frequency;
        }

        /// <summary>
        /// 두 시각 간 경과 시간 (밀리초)
        /// </summary>
        public static long GetElapsedMilliseconds(long startTicks, long endTicks)
        {
            return (endTicks - startTicks) * 1000 / _frequency;
        }

        /// <summary>
        /// 정밀한 대기 (마이크로초 단위)
        /// Thread.Sleep 대신 사용 - 더 정확한 타이밍 제공
        /// 하이브리드 접근: 긴 대기에는 Sleep, 짧은 대기에는 SpinWait
        /// </summary>
        public static void PreciseSleep(long microseconds)
        {
            if (microseconds <= 0)
                return;

            long targetTicks = GetTicks() + (microseconds * _frequency / 1000000);

            // 1ms 이상 남았으면 Thread.Sleep 사용 (CPU 절약)
            if (microseconds > 1000)
            {
                // Thread.Sleep은 밀리초 단위이므로 1ms 이전까지만 Sleep
                int sleepMs = (int)(microseconds / 1000) - 1;
                if (sleepMs > 0)
                {
                    Thread.Sleep(sleepMs);
                }
            }

            // 남은 시간은 SpinWait로 정밀하게 대기
            while (GetTicks() < targetTicks)
            {
                Thread.SpinWait(10);
            }
        }
    }
}
