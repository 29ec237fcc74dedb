namespace ZalmeTro.Shared.Gateway
{
    /// <summary>
    /// Connection information (used in Daemon WebSocket communication)
    /// </summary>
    public class ConnectInfo
    {
        public long TargetUniqueId { get; set; }

        public string Ip { get; set; } = "";

        public string InsideIp { get; set; } = "";

        public int Port { get; set; }

        public int LoginNum { get; set; }

        public string? Name { get; set; }

        public string? Token { get; set; }
        /// <summary>
        /// The duration the user has connected (minutes) (0 = unlimited)
        /// </summary>
        public int AllowedMinutes { get; set; } = 0;

    }
}
