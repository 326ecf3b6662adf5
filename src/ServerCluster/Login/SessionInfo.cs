using System;

namespace PELDEBEX.ServerCluster.Login
{
    public class SessionInfo
    {
        private readonly string loginUrl;

        public SessionInfo(Guid sessionId, string sharedKey, string loginUrl)
        {
            SessionId = sessionId;
            SharedKey = sharedKey;
            this.loginUrl = loginUrl;
            // Derived once from the login URL, so lookups by head and by login URL agree.
            ServerUri = GetUrlHead(loginUrl);
        }

        public Guid SessionId { get; }

        public string SharedKey { get; }

        public Guid UserId { get; set; }

        // key of the session and the credential: one for the login and message services of a server
        public string ServerUri { get; }

        public string GetLoginUrl() => loginUrl;

        public Guid GetSessionId() => SessionId;

        /// <summary>
        /// tcp://host:port for tcp://host:port/wcf/LoginService; a head stays as it is.
        /// </summary>
        public static string GetUrlHead(string url)
        {
            var pathStart = url.IndexOf('/', url.IndexOf("://", StringComparison.Ordinal) + 3);
            return pathStart < 0 ? url : url.Substring(0, pathStart);
        }
    }
}
