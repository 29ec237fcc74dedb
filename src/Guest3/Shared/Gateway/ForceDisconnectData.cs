namespace ZalmeTro.Shared.Gateway
{
    /// <summary>
    /// Forced disconnection data
    /// </summary>
    public class ForceDisconnectData
    {
        /// <summary>
        /// Reason for disconnection (time_limit, admin_kick)
        /// </summary>
        public string Reason { get; set; } = "";

        /// <summary>
        /// Disconnect messages to display to clients.
        /// </summary>
        public string Message { get; set; } = "";

        /// <summary>
        /// Disconnect grace period (sec) (0 = immediately)
        /// </summary>
        public int GracePeriod { get; set; } = 5;
    }
}
