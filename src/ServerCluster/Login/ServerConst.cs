/*
 * Names shared by client and server. The first seven are ClientCredential field keys. The last two
 * are the service names that a server publishes under wcf/, so both services of one server share a
 * URL head and hence a session.
 */
namespace PELDEBEX.ServerCluster.Login
{
    public static class ServerConst
    {
        public const string UserName = "UserName";
        public const string Password = "Password";
        public const string ClientType = "ClientType";
        public const string PublicIp = "PublicIp";
        public const string LocalIp = "LocalIp";
        public const string OrganizationId = "OrganizationId";
        public const string ClientId = "ClientId";

        // URL segments: a login URL is tcp://host:port/wcf/LoginService
        public const string LoginService = "LoginService";
        public const string MsgService = "MsgService";
    }
}
