namespace ZalmeTro.Utils
{
    /// <summary>
    /// 마이크로초 정밀도 FPS 제어
    /// 정확한 타이밍으로 프레임 레이트 수립
    /// </summary>
    public class FpsLimiter
    {
        private readonly long _targetFrameTimeMicroseconds;
        private long _lastFrameTicks;

        /// <summary>
        /// FpsLimiter 생성
        /// </summary>
        /// <param name="targetFps">목표 FPS (예: 120, 240)</param>
        public FpsLimiter(int targetFps)
        {
            _targetFrameTimeMicroseconds = 1000000 / targetFps;
            _lastFrameTicks = HighResTimer.GetTicks();
        }

        /// <summary>
        /// 프레임 타이밍 제어 - 다음 프레임까지 정확하게 대기
        /// </summary>
        public void WaitForNextFrame()
        {
            long currentTicks = HighResTimer.GetTicks();
            long elapsedMicroseconds = HighResTimer.GetElapsedMicroseconds(_lastFrameTicks, currentTicks);

            if (elapsedMicroseconds < _targetFrameTimeMicroseconds)
            {
                long remainingMicroseconds = _targetFrameTimeMicroseconds - elapsedMicroseconds;
                HighResTimer.PreciseSleep(remainingMicroseconds);
            }

            _lastFrameTicks = HighResTimer.GetTicks();
        }

        /// <summary>
        /// 현재 FPS 계산 (측정용)
        /// </summary>
        public double GetCurrentFps()
        {
            long currentTicks = HighResTimer.GetTicks();
            long elapsedMicroseconds = HighResTimer.GetElapsedMicroseconds(_lastFrameTicks, currentTicks);

            if (elapsedMicroseconds == 0)
                return 0;

            return 1000000.0 / elapsedMicroseconds;
        }
    }
}
