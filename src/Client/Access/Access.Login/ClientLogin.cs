/*
 * Logs a client into a remote login service over .NET Remoting and keeps its session. The first
 * InstanceOf call builds the single instance, whose constructor registers a process-wide
 * "genuine.tcp" channel whose outgoing calls pass through a secure sink built with SessionManager.
 * SetServerUrl must run before Login, since it sets the login URL, the remote login and message
 * proxies, and the URL head used as a key. Login builds a credential, and TryLogin runs an RSA
 * handshake, registers the new session and then authenticates; the credential is kept so Relogin
 * can repeat the flow, and Logout ends the session through SessionManager.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using System.Security.Cryptography;

using PELDEBEX.Client.Access.Event;
using PELDEBEX.ServerCluster.Channel.Secure;
using PELDEBEX.ServerCluster.Login;
using PELDEBEX.ServerCluster.Message;
using PELDEBEX.Utils.Common;

using Belikov.GenuineChannels;
using Belikov.GenuineChannels.GenuineTcp;
using Belikov.GenuineChannels.Parameters;

namespace PELDEBEX.Client.Access.Login
{
    public class ClientLogin
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private ILoginService loginService;
        /// <summary>
        /// Full login service URL set by SetServerUrl; it is passed to each new SessionInfo and to
        /// SessionManager.Logout, and it supplies OrganizationId.
        /// </summary>
        private string loginUrl;
        private IMessageServer MsgServer;
        /// <summary>
        /// The login URL with the ServerConst.LoginService part replaced by ServerConst.MsgService,
        /// so both services are reached through the same host and path.
        /// </summary>
        private string MsgServerUrl;
        /// <summary>
        /// URL head of the login URL from SessionInfo.GetUrlHead; it keys the stored credential and
        /// the session id lookup in Logout.
        /// </summary>
        private string WorkingUrl;
        private static ClientLogin singleInstance;

        /// <summary>
        /// Not locked; the constructor also assigns singleInstance, so the field is already set
        /// while MakeSureConnectionAvailable runs.
        /// </summary>
        public static ClientLogin InstanceOf() => singleInstance ?? (singleInstance = new ClientLogin());

        private ClientLogin()
        {
            singleInstance = this;
            MakeSureConnectionAvailable();
        }

        public void SetServerUrl(string loginUrl)
        {
            this.loginUrl = loginUrl;
            // Activator.GetObject only builds a transparent proxy, so no network call happens
            // until a method such as Handshake is invoked.
            loginService = (ILoginService)Activator.GetObject(typeof(ILoginService), this.loginUrl);
            // String.Replace swaps every occurrence of the LoginService constant, not only the
            // last path segment.
            MsgServerUrl = this.loginUrl.Replace(ServerConst.LoginService, ServerConst.MsgService);
            MsgServer = (IMessageServer)Activator.GetObject(typeof(IMessageServer), MsgServerUrl);
            WorkingUrl = SessionInfo.GetUrlHead(loginUrl);
        }

        public bool Login(string username, string clientType, string password, string clientIp, string serverIp, out string workingUrl, out Guid userId, out string message)
        {
            // The password is not among the logged values.
            logger.LogInformation("Called with parameters {username} {clientType} {clientIp} {serverIp}", username, clientType, clientIp, serverIp);

            workingUrl = null;
            userId = Guid.Empty;

            var userDataDic = new Dictionary<string, string>
            {
                [ServerConst.UserName] = username,
                [ServerConst.Password] = password,
                [ServerConst.ClientType] = clientType,
                [ServerConst.PublicIp] = clientIp,
                [ServerConst.LocalIp] = serverIp,
                [ServerConst.OrganizationId] = loginUrl.Substring(0, loginUrl.IndexOf("/wcf/", StringComparison.Ordinal))
            };

            var userData = new ClientCredential(userDataDic);
            if (!TryLogin(userData, out var context))
            {
                // context is still null when TryLogin failed through an exception, so message is
                // then null.
                message = context?.Message;
                return false;
            }

            // The credential is stored only after a successful login, keyed by URL head, which is
            // where Relogin reads it back.
            SessionManager.Instance.AddClientCredential(WorkingUrl, userData);
            message = context.Message;
            workingUrl = (string)context.GetContext(Framework.Default.Types.ContextStringKey.WorkingUrl);
            var contextUserId = (string)context.GetContext(Framework.Default.Types.ContextStringKey.UserId);
            // A missing UserId leaves userId at Guid.Empty; a string that is not a GUID makes
            // Guid.Parse throw out of Login.
            if (contextUserId != null)
            {
                userId = Guid.Parse(contextUserId);
            }
            return true;
        }

        /// <summary>
        /// Returns false for a server rejection and for any exception; after an exception, context
        /// is null unless the server's Login call had already returned.
        /// </summary>
        private bool TryLogin(ClientCredential userData, out ClientContext context)
        {
            logger.LogInformation("Perform handshaking.");

            context = null;
            bool result;
            try
            {
                //generate key pairs for encryption
                RSAEncryptionService.GetKeyPairs(out var privateKey, out var publicKeyContent);

                // The server gets the public key and sends back the client id and shared key
                // encrypted with it, so only this private key can read them, plus a flag telling
                // whether messages are encrypted.
                var encryptedClientId = loginService.Handshake(publicKeyContent, out var encryptedSharedKey, out var useEncryptedMessage);

                var clientId = Guid.Parse(RSAEncryptionService.Decrypt(encryptedClientId, privateKey));
                var sharedKey = RSAEncryptionService.Decrypt(encryptedSharedKey, privateKey);

                // This flag lives on ClientChannelSettings.Instance, the object the channel's
                // encryption provider factory was built with, and it is set before the
                // authenticating call below.
                ClientChannelSettings.Instance.UseEncryptedChannel = useEncryptedMessage;

                logger.LogInformation("[Handshake] Generated Session ID {sessionId}.", clientId);

                var sessionInfo = new SessionInfo(clientId, sharedKey, loginUrl);
                // The session is registered before the Login call and removed again below if the
                // server rejects the login.
                SessionManager.Instance.AddSession(sessionInfo);

                // The credential carries the client id of the latest handshake; each Relogin
                // overwrites it with a new one.
                userData.SetCredential(ServerConst.ClientId, clientId.ToString());

                //authenticate
                result = loginService.Login(userData, out context);
                if (result)
                {
                    logger.LogInformation("[Login] Login to server successfully.");

                    var clientEvent = ClientEvent.Instance;

                    clientEvent.SessionId = clientId;

                    // The shared ClientEvent is stamped with this session id before it is
                    // attached; Logout resets the id to Guid.Empty.
                    MsgServer.AttachClient(clientEvent);

                    // also pass userId to session manager.
                    sessionInfo.UserId = context.GetContext(Framework.Default.Types.ContextStringKey.UserId) is string userId ? new Guid(userId) : Guid.Empty;

                    logger.LogInformation("[Login] Add context Client ID {sessionId}.", clientId);
                    context.AddProfile(ServerConst.ClientId, clientId.ToString());
                }
                else
                {
                    logger.LogInformation("[Login] Failed to login to server.");
                    // Removal uses sessionInfo.ServerUri, the same key AddSession stored it under.
                    SessionManager.Instance.RemoveSessionByUri(sessionInfo.ServerUri);
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to login");
                return false;
            }

            return result;
        }

        /// <summary>
        /// Repeats handshake and login with the credential stored for WorkingUrl, which gives a new
        /// client id and shared key. If TryLogin fails with an exception, context is null and the
        /// outputs fall back to null and Guid.Empty.
        /// </summary>
        public bool Relogin(out string workingUrl, out Guid userId)
        {
            logger.LogInformation("Called.");

            var credential = SessionManager.Instance.GetClientCredential(WorkingUrl);
            var ret = TryLogin(credential, out var context);
            workingUrl = (string)context?.GetContext(Framework.Default.Types.ContextStringKey.WorkingUrl);
            var contextUserId = (string)context?.GetContext(Framework.Default.Types.ContextStringKey.UserId);
            userId = contextUserId != null ? Guid.Parse(contextUserId) : Guid.Empty;
            return ret;
        }

        public void Logout()
        {
            logger.LogInformation("Called.");

            try
            {
                // GetSessionId matches the key exactly, here the URL head in WorkingUrl;
                // Guid.Empty means no session is stored under it.
                var id = SessionManager.Instance.GetSessionId(WorkingUrl);
                //indicates logged out; return directly without logout from server
                if (id == Guid.Empty)
                {
                    return;
                }

                // clear current session ID so that the ACL no longer send events 
                ClientEvent.Instance.SessionId = Guid.Empty;

                // SessionManager.Logout calls the server and then removes the local session under
                // the URL head of loginUrl, each step catching its own errors.
                SessionManager.Instance.Logout(loginUrl, id);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to logout.");
            }
        }

        private void MakeSureConnectionAvailable()
        {
            logger.LogInformation("Called.");

            // Remoting channels are registered per process and RegisterChannel rejects a name that
            // is already registered, so the channel is only created when none named "genuine.tcp"
            // exists.
            if (ChannelServices.GetChannel("genuine.tcp") == null)
            {
                // Port "0" lets the system choose a local port; the three numeric GenuineParameter
                // entries are passed with the fixed values shown.
                var properties = new Hashtable
                {
                    ["name"] = "genuine.tcp",
                    ["port"] = "0",
                    [((GenuineParameter)7).ToString()] = "524000000",
                    [((GenuineParameter)5).ToString()] = "524000000",
                    [((GenuineParameter)13).ToString()] = "10000000"
                };

                var sessionMgr = SessionManager.Instance;
                // Outgoing calls go through the binary formatter first and then this secure sink,
                // which is given the encryption settings and SessionManager.
                var clientSinkProvider = new SecureClientChannelSinkProvider(new EncryptionProviderFactory(ClientChannelSettings.Instance), sessionMgr);

                // A server-side formatter is also supplied, so the same channel can accept
                // incoming remoting calls.
                var serverSinkProvider = new BinaryServerFormatterSinkProvider
                {
                    TypeFilterLevel = TypeFilterLevel.Full
                };

                var clientFormatterSinkProvider = new BinaryClientFormatterSinkProvider
                {
                    Next = clientSinkProvider
                };

                // false registers the channel without requiring channel security.
                ChannelServices.RegisterChannel(new GenuineTcpChannel(properties, clientFormatterSinkProvider, serverSinkProvider), false);
            }
        }
    }
}
