/*
 * Runs the client end to end against the stub login server, started on port 39211 by the static
 * constructor and on 39212 in a second AppDomain. Each test relies on the registry state the one
 * before it leaves behind. LogIn always points ClientLogin at a URL before logging in.
 * AssertLoggedOutOnServer briefly re-registers an ended session so that its ping goes out
 * encrypted and the server itself refuses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using System.Threading;
using Belikov.GenuineChannels;
using PELDEBEX.Client.Access.Event;
using PELDEBEX.Client.Access.Login;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Framework.Default.Types;
using PELDEBEX.Client.Global;
using PELDEBEX.ServerCluster.Login;
using PELDEBEX.ServerCluster.Message;
using PELDEBEX.ServerCluster.Stub;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace PELDEBEX.Tests
{
    // The singletons and the ping thread live for the whole run: the tests run in the order of their names.
    [TestCaseOrderer("PELDEBEX.Tests.ByNameOrderer", "Tests")]
    public class ProgramTests
    {
        /// <summary>
        /// Head of the in-process server; the client registers its session and credential under
        /// this key.
        /// </summary>
        private const string Head = "tcp://localhost:39211";
        private const string LoginUrl = Head + "/wcf/" + ServerConst.LoginService;
        /// <summary>
        /// A different port gives a different head, and so a session of its own.
        /// </summary>
        private const string SecondLoginUrl = "tcp://localhost:39212/wcf/" + ServerConst.LoginService;

        /// <summary>
        /// Runs once per test run; registering the same channel name twice in one domain would
        /// throw.
        /// </summary>
        static ProgramTests()
        {
            LoginServer.Start(39211, new[] { "alice:secret" });
        }

        /// <summary>
        /// Reports the outcome of a login; the overload below asserts success and returns the
        /// session the client registered.
        /// </summary>
        private static bool LogIn(string url, string password, out string workingUrl, out Guid userId, out string message)
        {
            ClientLogin.InstanceOf().SetServerUrl(url);
            return ClientLogin.InstanceOf().Login("alice", "Test", password, null, null, out workingUrl, out userId, out message);
        }

        private static SessionInfo LogIn(string url = LoginUrl)
        {
            Assert.True(LogIn(url, "secret", out _, out _, out _));
            return SessionManager.Instance.GetSessionByUri(SessionInfo.GetUrlHead(url));
        }

        /// <summary>
        /// A transparent proxy whose calls go through the client's secure sink, encrypted with
        /// whatever session is registered for the URL's head.
        /// </summary>
        private static ILoginService LoginService(string url = LoginUrl) => (ILoginService)Activator.GetObject(typeof(ILoginService), url);

        private static void AssertLoggedOutOnServer(SessionInfo session)
        {
            // Re-registered so the ping is encrypted under that session's key, which the stub
            // keeps after logout. The refusal therefore comes from Ping itself.
            SessionManager.Instance.AddSession(session);
            var refusal = Assert.Throws<OperationException>(() => LoginService(session.GetLoginUrl()).Ping(session.SessionId));
            Assert.Equal("MessageRejectedEx", refusal.Message);
            // Removed again so the ended session does not linger for later tests.
            SessionManager.Instance.RemoveSessionByUri(session.ServerUri);
        }

        [Fact]
        public void Test1_RegistryKeepsSessionsAndCredentialsUnderTheUrlHead()
        {
            // No server listens here; only the registry is exercised.
            const string head = "tcp://registry:1";
            var session = new SessionInfo(Guid.NewGuid(), "key", head + "/wcf/" + ServerConst.LoginService);
            var credential = new ClientCredential(new Dictionary<string, string> { [ServerConst.UserName] = "bob" });
            SessionManager.Instance.AddSession(session);
            // Stored by full login URL but read back by head, which shows the URL is cut to its
            // head.
            SessionManager.Instance.AddClientCredential(session.GetLoginUrl(), credential);

            Assert.Same(session, SessionManager.Instance.GetSessionByUri(head));
            Assert.Same(session, SessionManager.Instance.GetSessionBySessionId(session.SessionId));
            Assert.Equal(session.SessionId, SessionManager.Instance.GetSessionId(head));
            Assert.Same(credential, SessionManager.Instance.GetClientCredential(head));

            SessionManager.Instance.RemoveSessionByUri(head);
            Assert.Null(SessionManager.Instance.GetSessionBySessionId(session.SessionId));
            Assert.Equal(Guid.Empty, SessionManager.Instance.GetSessionId(head));
        }

        [Fact]
        public void Test2_LoginAnswersTheServersVerdict()
        {
            Assert.False(LogIn(LoginUrl, "wrong", out _, out _, out var message));
            Assert.Equal("Wrong user name or password", message);
            // A refused login leaves no session under the head.
            Assert.Equal(Guid.Empty, SessionManager.Instance.GetSessionId(Head));

            Assert.True(LogIn(LoginUrl, "secret", out var workingUrl, out var userId, out _));
            // The stub's working URL is its channel URI, which is just the head.
            Assert.Equal(Head, workingUrl);
            Assert.NotEqual(Guid.Empty, userId);
            Assert.Equal("alice", SessionManager.Instance.GetClientCredential(Head).UserName);

            // A second pair of services under a longer path at the same head. It forwards to the
            // real server but clears UserId, so the client must fall back to Guid.Empty.
            RemotingServices.Marshal(new ServerWithoutUserIds(), "noUserIds/wcf/" + ServerConst.LoginService);
            RemotingServices.Marshal(new ServerWithoutUserIds(), "noUserIds/wcf/" + ServerConst.MsgService);
            Assert.True(LogIn(Head + "/noUserIds/wcf/" + ServerConst.LoginService, "secret", out _, out userId, out _));
            Assert.Equal(Guid.Empty, userId);
        }

        [Fact]
        public void Test3_ReloginReplacesTheSession()
        {
            var session = LogIn();

            Assert.True(SessionManager.Instance.Relogin());
            // Relogin handshakes again, so the head now maps to a new session id.
            Assert.NotEqual(session.SessionId, SessionManager.Instance.GetSessionId(Head));
        }

        [Fact]
        public void Test4_LogoutEndsTheSessionOnceAndThenReturnsQuietly()
        {
            var session = LogIn();

            ClientLogin.InstanceOf().Logout();
            Assert.Equal(Guid.Empty, SessionManager.Instance.GetSessionId(Head));
            // With no session left, a second Logout must return without throwing.
            ClientLogin.InstanceOf().Logout();
            AssertLoggedOutOnServer(session);
        }

        [Fact]
        public void Test5_PingRefusedRaisesDisconnectedAndReloginRecovers()
        {
            ConnectionStatusEventArgs status = null;
            var refreshed = new ManualResetEvent(false);
            // These subscriptions stay for the rest of the run; status keeps the last event
            // raised.
            ModuleInfoCollection.DefaultModule.SubscribeEvent(GlobalConstants.ConnectionStatusEvent, (sender, e) => status = (ConnectionStatusEventArgs)e);
            ModuleInfoCollection.DefaultModule.SubscribeEvent(GlobalConstants.RefreshOnlineUsersEvent, (sender, e) => refreshed.Set());
            // Ends the session on the server behind the client's back, so the client still holds
            // it and its next ping is refused.
            LoginService().Logout(LogIn().SessionId);

            // Releases the waiting ping thread; the refused ping is expected to raise both events.
            Global.IsFinishedLoading = true;
            // Gives the ping thread up to ten seconds to be refused and raise the refresh event.
            Assert.True(refreshed.WaitOne(10000));
            Assert.True(SessionManager.Instance.IfRejectRequests);
            Assert.Equal(ConnectionStatus.Disconnected, status.Status);
            Assert.Equal("MessageRejectedEx", status.Message);
            // Restores a live session for the tests after this one.
            Assert.True(SessionManager.Instance.Relogin());
        }

        [Fact]
        public void Test6_CloseLogsOutOfEveryServer()
        {
            // A second AppDomain, because Start registers a channel named LoginServer and one
            // domain cannot register two channels of the same name.
            AppDomain.CreateDomain("Second server", null, AppDomain.CurrentDomain.SetupInformation).DoCallBack(() => LoginServer.Start(39212, new[] { "alice:secret" }));
            var sessions = new[] { LogIn(), LogIn(SecondLoginUrl) };

            SessionManager.Instance.Close(true);
            foreach (var session in sessions)
            {
                Assert.Equal(Guid.Empty, SessionManager.Instance.GetSessionId(session.ServerUri));
                AssertLoggedOutOnServer(session);
            }
        }

        [Fact]
        public void Test7_RequestsAfterTheHandshakeTravelEncryptedWithTheSessionKey()
        {
            var session = LogIn();
            LoginService().Ping(session.SessionId);

            using (var aes = Aes.Create())
            {
                // Same session id under a random key: the server decrypts with the real key, the
                // tag check fails there, and the test expects RemotingException.
                SessionManager.Instance.AddSession(new SessionInfo(session.SessionId, Convert.ToBase64String(aes.Key), LoginUrl));
            }
            Assert.Throws<RemotingException>(() => LoginService().Ping(session.SessionId));
            // Puts the real session back.
            SessionManager.Instance.AddSession(session);
        }

        /// <summary>
        /// Runs in the test process and forwards every call to the main server, so its own calls
        /// pass through the client's sinks like any other.
        /// </summary>
        private class ServerWithoutUserIds : MarshalByRefObject, ILoginService, IMessageServer
        {
            public string Handshake(string publicKey, out string encryptedSharedKey, out bool useEncryptedMessage) => LoginService().Handshake(publicKey, out encryptedSharedKey, out useEncryptedMessage);

            public bool Login(ClientCredential credential, out ClientContext context)
            {
                var result = LoginService().Login(credential, out context);
                // Clears the user id so the test sees how the client handles a context without
                // one.
                context.SetContext(ContextStringKey.UserId, null);
                return result;
            }

            public void Ping(Guid sessionId) => LoginService().Ping(sessionId);

            public void Logout(Guid sessionId) => LoginService().Logout(sessionId);

            public void AttachClient(ClientEvent clientEvent) =>
                ((IMessageServer)Activator.GetObject(typeof(IMessageServer), Head + "/wcf/" + ServerConst.MsgService)).AttachClient(clientEvent);
        }
    }

    public class ByNameOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
            testCases.OrderBy(testCase => testCase.TestMethod.Method.Name);
    }
}
