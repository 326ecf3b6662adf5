/*
 * Keeps the client's server sessions and login credentials in one process-wide instance and keeps
 * the sessions alive. Sessions are keyed by server URI and credentials by URL head, and one
 * ReaderWriterLock guards both, waiting at most ten seconds per acquisition. Creating the instance
 * starts a background thread that waits for the global loading flag, then every two minutes pings
 * each session's login service and raises disconnect events when a server rejects messages. Close
 * stops that thread and can log out every session on a separate thread, while Relogin hands back
 * to ClientLogin to repeat the whole login.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.Logging;
using PELDEBEX.Client.Access.Event;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Framework.Default.Types;
using PELDEBEX.Client.Global;
using PELDEBEX.ServerCluster.Login;
using PELDEBEX.ServerCluster.Message;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.Client.Access.Login
{
    /// <summary>
    /// Manage client sessions
    /// </summary>
    public class SessionManager : IClientSessionManager, ISessionManager
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private static SessionManager instance;
        private static readonly object lockOfInstance = new object();
        /// <summary>
        /// ReaderWriterLock throws ApplicationException if a lock is not granted within this span,
        /// so every locked method can fail that way under contention.
        /// </summary>
        private static readonly TimeSpan TryLockTimeSpan = new TimeSpan(0, 0, 10);

        // key= work URL, value is credential
        private readonly Dictionary<string, ClientCredential> mClientCredentialsByUrl;

        //to control the keepalive thread
        private readonly ManualResetEvent mClientManualResetEvent;

        //stores the SessionInfo for all servers.
        private readonly Dictionary<string, SessionInfo> mSessionsByUri;
        /// <summary>
        /// Guards both dictionaries; the thread holding the writer lock may acquire it again, which
        /// happens when LogoutSerially calls Logout and that removes a session.
        /// </summary>
        private readonly ReaderWriterLock readerWriterLock;

        /// <summary>
        /// Set by Close and read by the ping loop, which ends once it is true.
        /// </summary>
        private bool bStop;

        /// <summary>
        /// The ping loop sets this to true when a server answers "MessageRejectedEx"; this class
        /// never sets it back to false.
        /// </summary>
        private bool ifRejectRequests;

        private Thread pingThread;

        private SessionManager()
        {
            mClientCredentialsByUrl = new Dictionary<string, ClientCredential>();
            mSessionsByUri = new Dictionary<string, SessionInfo>();

            readerWriterLock = new ReaderWriterLock();

            mClientManualResetEvent = new ManualResetEvent(false);
            // Each instance starts its own ping thread; as a background thread it does not keep
            // the process alive.
            pingThread = new Thread(Ping)
            {
                Name = "Ping Thread",
                IsBackground = true
            };
            pingThread.Start();
        }

        public static SessionManager Instance
        {
            get
            {
                // The lock ensures only one instance is created when several threads ask at once;
                // every later call still takes the lock.
                lock (lockOfInstance)
                {
                    return instance ?? (instance = new SessionManager());
                }
            }
        }

        public bool IfRejectRequests
        {
            get => ifRejectRequests;
            set
            {
                logger.LogInformation("Called with parameters {value}", value ? "TRUE" : "FALSE");
                ifRejectRequests = value;
            }
        }

        /// <summary>
        /// Re-login to server
        /// </summary>
        public bool Relogin()
        {
            // The working URL and user id outputs are discarded; only success is reported.
            return ClientLogin.InstanceOf().Relogin(out _, out _);
        }

        public void UpdateSessionStatus(Guid sessionId)
        {
        }

        public SessionInfo GetSessionByUri(string sessionUri)
        {
            readerWriterLock.AcquireReaderLock(TryLockTimeSpan);
            try
            {
                // The indexer throws KeyNotFoundException for an unknown URI; the finally still
                // releases the reader lock.
                return mSessionsByUri[sessionUri];
            }
            finally
            {
                readerWriterLock.ReleaseReaderLock();
            }
        }

        public SessionInfo GetSessionBySessionId(Guid sessionId)
        {
            readerWriterLock.AcquireReaderLock(TryLockTimeSpan);
            try
            {
                // Linear scan; if several sessions share an id the first in dictionary order wins,
                // and no match returns null after the lock is released.
                foreach (var sessionInfo in mSessionsByUri.Values)
                {
                    if (sessionInfo.SessionId == sessionId)
                    {
                        return sessionInfo;
                    }
                }
            }
            finally
            {
                readerWriterLock.ReleaseReaderLock();
            }

            return null;
        }

        public void RemoveSessionByUri(string sessionUri)
        {
            readerWriterLock.AcquireWriterLock(TryLockTimeSpan);
            try
            {
                // Removing an absent key does nothing.
                mSessionsByUri.Remove(sessionUri);
                logger.LogDebug("Session {uri} removed", sessionUri);
            }
            finally
            {
                readerWriterLock.ReleaseWriterLock();
            }
        }

        public void RemoveSessionBySessionId(Guid sessionId)
        {
            throw new NotSupportedException();
        }

        public string GetSharedKey(Guid sessionId)
        {
            return null;
        }

        public void AddSession(SessionInfo session)
        {
            logger.LogDebug("Called.");
            readerWriterLock.AcquireWriterLock(TryLockTimeSpan);
            try
            {
                // Assigning through the indexer replaces any session already stored under the same
                // ServerUri, so a relogin overwrites the old session.
                mSessionsByUri[session.ServerUri] = session;
                logger.LogDebug("Session {sessionId} added.", session.SessionId);
            }
            finally
            {
                readerWriterLock.ReleaseWriterLock();
            }
        }

        public void AddClientCredential(string url, ClientCredential credential)
        {
            // Both AddClientCredential and GetClientCredential reduce the URL to its head, so a
            // full URL and its head address the same entry.
            url = SessionInfo.GetUrlHead(url);
            // credential.UserName is read before locking, so a null credential throws here.
            logger.LogInformation("Called : {user} {url}", credential.UserName, url);
            readerWriterLock.AcquireWriterLock(TryLockTimeSpan);
            try
            {
                mClientCredentialsByUrl[url] = credential;
            }
            finally
            {
                readerWriterLock.ReleaseWriterLock();
            }
        }

        public ClientCredential GetClientCredential(string url)
        {
            url = SessionInfo.GetUrlHead(url);
            logger.LogInformation("Called : {url}", url);
            readerWriterLock.AcquireReaderLock(TryLockTimeSpan);
            try
            {
                if (mClientCredentialsByUrl.TryGetValue(url, out var credential))
                {
                    return credential;
                }
            }
            finally
            {
                readerWriterLock.ReleaseReaderLock();
            }
            // null when no credential was stored under that head.
            return null;
        }

        public Guid GetSessionId(string serverUrl)
        {
            readerWriterLock.AcquireReaderLock(TryLockTimeSpan);
            try
            {
                // The URL is used as given, without GetUrlHead; a missing session gives
                // Guid.Empty.
                mSessionsByUri.TryGetValue(serverUrl, out var session);
                return session?.GetSessionId() ?? Guid.Empty;
            }
            finally
            {
                readerWriterLock.ReleaseReaderLock();
            }
        }

        private void Ping()
        {
            // Polls once a second until global loading finishes; bStop is not checked during this
            // wait.
            while (!Global.Global.IsFinishedLoading)
            {
                Thread.Sleep(1000);
            }

            while (!bStop)
            {
                try
                {
                    // While not connected nothing is pinged: the thread waits 20*6*1000 = 120000
                    // ms, two minutes, or until Close sets the event, then checks bStop again.
                    if (ClientEvent.Instance.IfConnected != ConnectionStatus.Connected)
                    {
                        mClientManualResetEvent.Reset();
                        mClientManualResetEvent.WaitOne(20 * 6 * 1000, true);
                        continue;
                    }

                    // Login URLs and ids are copied under the reader lock so the remote Ping calls
                    // run without holding it; sessions with the same login URL collapse to the
                    // last one enumerated.
                    var sessions = new Dictionary<string, Guid>();
                    readerWriterLock.AcquireReaderLock(TryLockTimeSpan);
                    try
                    {
                        foreach (var info in mSessionsByUri)
                        {
                            var value = info.Value;
                            var url = value.GetLoginUrl();
                            var sessionId = value.GetSessionId();
                            sessions[url] = sessionId;
                        }
                    }
                    finally
                    {
                        readerWriterLock.ReleaseReaderLock();
                    }

                    foreach (var kvp in sessions)
                    {
                        var url = kvp.Key;
                        var sessionId = kvp.Value;
                        try
                        {
                            // A new proxy is built for each URL every round; a failure for one
                            // server is logged and the remaining servers are still pinged.
                            var loginService = (ILoginService)Activator.GetObject(typeof(ILoginService), url);
                            loginService.Ping(sessionId);
                        }
                        catch (Belikov.GenuineChannels.OperationException opEx)
                        {
                            logger.LogError(opEx, "Failed to ping to server {url} for Session: {sessionId}", url, sessionId);
                            // Only an OperationException whose message is exactly
                            // "MessageRejectedEx" sets IfRejectRequests and raises a Disconnected
                            // status event and an online-users refresh on the default module;
                            // other failures are only logged.
                            if (opEx.Message == "MessageRejectedEx")
                            {
                                IfRejectRequests = true;
                                var connectionEvent = new ConnectionStatusEventArgs(ConnectionStatus.Disconnected, "MessageRejectedEx", null);
                                ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(GlobalConstants.ConnectionStatusEvent, this, connectionEvent);
                                ModuleInfoCollection.DefaultModule.RaiseSupportedEvent(GlobalConstants.RefreshOnlineUsersEvent, this, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Failed to ping to server {url} for Session: {sessionId}", url, sessionId);
                        }
                    }

                    // Reset clears any earlier signal, so each round waits the full two minutes
                    // unless Close sets the event during the wait.
                    mClientManualResetEvent.Reset();
                    mClientManualResetEvent.WaitOne(20 * 6 * 1000, true);
                }
                catch (ThreadAbortException ex)
                {
                    // Close aborts the thread if it has not ended within five seconds; ResetAbort
                    // stops the abort from being rethrown at the end of the catch, so the break
                    // ends the loop normally.
                    Thread.ResetAbort();
                    logger.LogError(ex, "Failed.");
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors are logged and the loop goes on to the next round.
                    logger.LogError(ex, "Failed.");
                }
            }
        }

        public void Close(bool ifLogoutRequired)
        {
            logger.LogInformation("Called.");
            if (pingThread != null)
            {
                try
                {
                    logger.LogDebug("Asking thread to terminate...");
                    // bStop is set before the event so the woken loop sees it and leaves.
                    bStop = true;
                    mClientManualResetEvent.Set();
                    //wait the thread to terminate
                    if (!pingThread.Join(5000))
                    {
                        pingThread.Abort();
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed.");
                }
                finally
                {
                    // Cleared even after a failure, so a second Close skips this block.
                    pingThread = null;
                    logger.LogDebug(" done.");
                }
            }

            if (ifLogoutRequired)
            {
                //logout through separate thread to avoid of blocking process
                var logoutThread = new Thread(LogoutSerially)
                {
                    Name = "Logout Thread",
                    IsBackground = true
                };
                // The caller waits at most five seconds; logouts still running after that go on in
                // the background thread, which does not keep the process alive.
                logoutThread.Start();
                try
                {
                    logoutThread.Join(5000);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed.");
                }
            }
        }

        /// <summary>
        /// The two steps are independent: a failed remote Logout is only logged, and the local
        /// session is still removed under the URI's head.
        /// </summary>
        public void Logout(string serverUri, Guid sessionId)
        {
            logger.LogInformation("Logout for {sessionId} from {serverUri}", sessionId, serverUri);
            try
            {
                var loginService = (ILoginService)Activator.GetObject(typeof(ILoginService), serverUri);
                loginService.Logout(sessionId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed.");
            }
            try
            {
                RemoveSessionByUri(SessionInfo.GetUrlHead(serverUri));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to clean session for {serverUri}.", serverUri);
            }
        }

        private void LogoutSerially()
        {
            // The writer lock is held across all remote logouts, so other session reads and writes
            // wait meanwhile, failing after ten seconds.
            readerWriterLock.AcquireWriterLock(TryLockTimeSpan);
            try
            {
                // Iterates a copy because each Logout removes entries from mSessionsByUri while
                // this thread holds the writer lock.
                foreach (var info in new Dictionary<string, SessionInfo>(mSessionsByUri))
                {
                    var value = info.Value;
                    var url = value.GetLoginUrl();
                    var sessionId = value.GetSessionId();
                    Logout(url, sessionId);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed logout.");
            }
            finally
            {
                // The finally empties every session even when a logout threw, before the lock is
                // released.
                mSessionsByUri.Clear();
                logger.LogDebug("Clear session info");
                readerWriterLock.ReleaseWriterLock();
            }
        }
    }
}
