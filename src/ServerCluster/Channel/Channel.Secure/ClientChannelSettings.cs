namespace PELDEBEX.ServerCluster.Channel.Secure
{
    /// <summary>
    /// The factory reads these settings on every CreateProvider call, so a change applies from the
    /// next request.
    /// </summary>
    public class ClientChannelSettings
    {
        public static ClientChannelSettings Instance { get; } = new ClientChannelSettings();

        // set from the server's answer to the handshake
        public bool UseEncryptedChannel { get; set; }
    }
}
