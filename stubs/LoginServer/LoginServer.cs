// Stand-in for the PELDEBEX server cluster's login and message services, written from the client's calls:
// LoginServer <port> <user>:<password>...  Each call is written on the console.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters;
using System.Security.Cryptography;
using System.Threading;
using Belikov.GenuineChannels;
using PELDEBEX.Client.Access.Event;
using PELDEBEX.Client.Framework.Default.Types;
using PELDEBEX.ServerCluster.Channel.Secure;
using PELDEBEX.ServerCluster.Login;
using PELDEBEX.ServerCluster.Message;

namespace PELDEBEX.ServerCluster.Stub
{
    public class LoginServer : MarshalByRefObject, ILoginService
    {
        // shared keys by session id: kept after logout, so the session's later requests are read and refused
        private static readonly ConcurrentDictionary<Guid, string> sharedKeys = new ConcurrentDictionary<Guid, string>();
        private readonly ConcurrentDictionary<Guid, string> usersBySession = new ConcurrentDictionary<Guid, string>();
        private readonly Dictionary<string, string> passwords;
        private readonly Dictionary<string, Guid> userIds;
        private readonly string workingUrl;

        private LoginServer(string workingUrl, IEnumerable<string> users)
        {
            this.workingUrl = workingUrl;
            passwords = users.Select(user => user.Split(new[] { ':' }, 2)).ToDictionary(pair => pair[0], pair => pair[1]);
            userIds = passwords.Keys.ToDictionary(user => user, user => Guid.NewGuid());
        }

        private static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args.Skip(1));
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int port, IEnumerable<string> users)
        {
            var channel = new TcpServerChannel(new Hashtable { ["name"] = "LoginServer", ["port"] = port, ["machineName"] = "localhost" },
                new SecureServerSinkProvider { Next = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full } });
            ChannelServices.RegisterChannel(channel, false);
            var workingUrl = channel.GetChannelUri();
            RemotingServices.Marshal(new LoginServer(workingUrl, users), "wcf/" + ServerConst.LoginService);
            RemotingServices.Marshal(new MessageServer(), "wcf/" + ServerConst.MsgService);
            Console.WriteLine("LoginServer listening at {0}", workingUrl);
        }

        public override object InitializeLifetimeService() => null;

        public string Handshake(string publicKey, out string encryptedSharedKey, out bool useEncryptedMessage)
        {
            var sessionId = Guid.NewGuid();
            using (var aes = Aes.Create())
            {
                sharedKeys[sessionId] = Convert.ToBase64String(aes.Key);
            }
            Console.WriteLine("Handshake: new session {0}", sessionId);
            encryptedSharedKey = RSAEncryptionService.Encrypt(sharedKeys[sessionId], publicKey);
            useEncryptedMessage = true;
            return RSAEncryptionService.Encrypt(sessionId.ToString(), publicKey);
        }

        public bool Login(ClientCredential credential, out ClientContext context)
        {
            var userName = credential.GetCredential(ServerConst.UserName);
            context = new ClientContext();
            if (!Guid.TryParse(credential.GetCredential(ServerConst.ClientId), out var sessionId) || !sharedKeys.ContainsKey(sessionId))
            {
                context.Message = "Unknown session: handshake first";
            }
            else if (!passwords.TryGetValue(userName, out var password) || password != credential.GetCredential(ServerConst.Password))
            {
                context.Message = "Wrong user name or password";
            }
            else
            {
                usersBySession[sessionId] = userName;
                context.Message = "Welcome, " + userName;
                context.SetContext(ContextStringKey.WorkingUrl, workingUrl);
                context.SetContext(ContextStringKey.UserId, userIds[userName].ToString());
            }
            Console.WriteLine("Login: {0} in session {1}: {2}", userName, sessionId, context.Message);
            return usersBySession.ContainsKey(sessionId);
        }

        public void Ping(Guid sessionId)
        {
            var loggedIn = usersBySession.ContainsKey(sessionId);
            Console.WriteLine("Ping: session {0} {1}", sessionId, loggedIn ? "alive" : "rejected");
            if (!loggedIn)
            {
                throw new OperationException("MessageRejectedEx");
            }
        }

        public void Logout(Guid sessionId)
        {
            Console.WriteLine("Logout: session {0} {1}", sessionId, usersBySession.TryRemove(sessionId, out _) ? "ended" : "was not logged in");
        }

        private class MessageServer : MarshalByRefObject, IMessageServer
        {
            private readonly List<ClientEvent> clients = new List<ClientEvent>();

            public override object InitializeLifetimeService() => null;

            public void AttachClient(ClientEvent clientEvent)
            {
                lock (clients)
                {
                    clients.Add(clientEvent);
                }
                Console.WriteLine("AttachClient: session {0}", clientEvent.SessionId);
            }
        }

        // before the binary formatter: a request with a session header is decrypted with that session's key, and its reply encrypted
        private class SecureServerSinkProvider : IServerChannelSinkProvider
        {
            public IServerChannelSinkProvider Next { get; set; }

            public IServerChannelSink CreateSink(IChannelReceiver channel) => new SecureServerSink(Next.CreateSink(channel));

            public void GetChannelData(IChannelDataStore channelData)
            {
            }
        }

        private class SecureServerSink : IServerChannelSink
        {
            public SecureServerSink(IServerChannelSink next)
            {
                NextChannelSink = next;
            }

            public IServerChannelSink NextChannelSink { get; }

            public IDictionary Properties => null;

            public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream,
                out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
            {
                var sessionId = requestHeaders[SecureClientChannelSinkProvider.SessionIdHeader] as string;
                if (sessionId == null)
                {
                    return NextChannelSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
                }

                var encryptor = new EncryptionProvider(sharedKeys[Guid.Parse(sessionId)]);
                var processing = NextChannelSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, encryptor.Decrypt(requestStream), out responseMsg, out responseHeaders, out var response);
                responseStream = encryptor.Encrypt(response);
                return processing;
            }

            public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream) => throw new NotSupportedException();

            public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers) => null;
        }
    }
}
