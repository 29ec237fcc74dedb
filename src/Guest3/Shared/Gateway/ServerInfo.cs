using System.Collections.Generic;

namespace ZalmeTro.Shared.Gateway
{
    /// <summary>
    /// Server information (Gateway → Daemon)
    /// </summary>
    public class ServerInfo
    {
        public long UniqueId { get; set; }

        public string Name { get; set; } = "";

        public string IpAddress { get; set; } = "";

        public List<string>? PrivateIps { get; set; }

        public int Port { get; set; } = 7552;

        public int PcNumber { get; set; }

        public string Status { get; set; } = "online"; // online, busy, offline

        public string StoreName { get; set; } = "";

        public string Region { get; set; } = "";

        public string GpuName { get; set; } = "";

        public int PingMs { get; set; } = -1;

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }
}
