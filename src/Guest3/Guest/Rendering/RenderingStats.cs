/*
 * Plain holder of receive-side rendering figures: receive and decode rates, bitrate, and running
 * totals of packets, frames and bytes.
 */
using System.Net.NetworkInformation;

namespace ZalmeTro.Guest.Rendering
{
    /// <summary>
    /// 수신 렌더링 통계 정보
    /// </summary>
    public class RenderingStats
    {
        public double ReceiveFps { get; set; }
        public double DecodeFps { get; set; }
        public long Bitrate { get; set; }
        public int TotalPackets { get; set; }
        public int TotalFrames { get; set; }
        public long TotalBytes { get; set; }
    }
}
