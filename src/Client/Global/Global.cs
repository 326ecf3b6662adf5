namespace PELDEBEX.Client.Global
{
    public static class Global
    {
        /// <summary>
        /// Set by the client program when it has loaded; the ping thread waits for it.
        /// </summary>
        public static bool IsFinishedLoading { get; set; }
    }

    public static class GlobalConstants
    {
        /// <summary>
        /// Handlers cast the args to ConnectionStatusEventArgs unconditionally, so raise it only
        /// with that type.
        /// </summary>
        public const string ConnectionStatusEvent = "ConnectionStatusEvent";
        public const string RefreshOnlineUsersEvent = "RefreshOnlineUsersEvent";
    }
}
