namespace ZalmeTro.Shared.Gateway
{
    /// <summary>
    /// Connection command data (Gateway → Daemon)
    /// </summary>
    public class ConnectCommandData
    {
        public long TargetUniqueId { get; set; }

        public string TargetIp { get; set; } = "";

        public int TargetPort { get; set; }

        public string? Token { get; set; }
    }
}
