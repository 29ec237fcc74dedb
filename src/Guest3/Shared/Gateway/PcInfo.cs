namespace ZalmeTro.Shared.Gateway
{
    /// <summary>
    /// PC information detailed by Daemon
    /// </summary>
    public class PcInfo
    {
        public long UniqueId { get; set; }

        public string PublicIp { get; set; } = "";

        public int Port { get; set; }

        public int LoginNum { get; set; }

        public bool IsInUse { get; set; }
    }
}
