using System;

namespace PELDEBEX.ServerCluster.Login
{
    public interface ILoginService
    {
        /// <summary>
        /// Returns a new session id, and in <paramref name="encryptedSharedKey"/> the session's shared key, both encrypted with <paramref name="publicKey"/>.
        /// </summary>
        string Handshake(string publicKey, out string encryptedSharedKey, out bool useEncryptedMessage);

        bool Login(ClientCredential credential, out ClientContext context);

        void Ping(Guid sessionId);

        void Logout(Guid sessionId);
    }

    public interface ISessionManager
    {
    }

    public interface IClientSessionManager
    {
        SessionInfo GetSessionByUri(string sessionUri);
    }
}
