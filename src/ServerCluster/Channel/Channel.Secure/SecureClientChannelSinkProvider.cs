/*
 * Builds one sink per channel and target URL, and each sink keeps the URL's head (scheme, host and
 * port) as its session key. The session is looked up again for every call. A relogin that replaces
 * the session therefore switches keys without rebuilding sinks. A failed lookup, or a factory that
 * returns null, sends the message unchanged. Only synchronous calls are handled.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using PELDEBEX.ServerCluster.Login;

namespace PELDEBEX.ServerCluster.Channel.Secure
{
    /// <summary>
    /// Client sink after the binary formatter: while encryption is on, every request but the handshake carries its session id
    /// and goes out encrypted with the shared key of the session that its URL's head names; its reply comes back decrypted.
    /// </summary>
    public class SecureClientChannelSinkProvider : IClientChannelSinkProvider
    {
        /// <summary>
        /// The session id travels in plain text because the server needs it to pick the key before
        /// it can decrypt anything.
        /// </summary>
        public const string SessionIdHeader = "PELDEBEX-SessionId";

        private readonly EncryptionProviderFactory encryptionProviderFactory;
        private readonly IClientSessionManager sessionManager;

        public SecureClientChannelSinkProvider(EncryptionProviderFactory encryptionProviderFactory, IClientSessionManager sessionManager)
        {
            this.encryptionProviderFactory = encryptionProviderFactory;
            this.sessionManager = sessionManager;
        }

        public IClientChannelSinkProvider Next { get; set; }

        public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData) =>
            new SecureClientChannelSink(Next.CreateSink(channel, url, remoteChannelData), SessionInfo.GetUrlHead(url), this);

        private class SecureClientChannelSink : IClientChannelSink
        {
            private readonly string serverUri;
            private readonly SecureClientChannelSinkProvider provider;

            public SecureClientChannelSink(IClientChannelSink next, string serverUri, SecureClientChannelSinkProvider provider)
            {
                NextChannelSink = next;
                this.serverUri = serverUri;
                this.provider = provider;
            }

            public IClientChannelSink NextChannelSink { get; }

            public IDictionary Properties => null;

            public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
            {
                // Handshake goes plain because it is the call that creates the session and its
                // key; the match is on the method name alone.
                var session = ((IMethodMessage)msg).MethodName == nameof(ILoginService.Handshake) ? null : provider.sessionManager.GetSessionByUri(serverUri);
                // Null when no session is registered under the head or when the settings turn
                // encryption off.
                var encryptor = session == null ? null : provider.encryptionProviderFactory.CreateProvider(session.SharedKey);
                if (encryptor == null)
                {
                    NextChannelSink.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
                    return;
                }

                // Added only on encrypted requests, so the header's presence tells the server sink
                // that the body is encrypted.
                requestHeaders[SessionIdHeader] = session.SessionId.ToString();
                NextChannelSink.ProcessMessage(msg, requestHeaders, encryptor.Encrypt(requestStream), out responseHeaders, out var encryptedResponse);
                // Decrypt checks the reply's tag first, so a reply not made with this session's
                // key throws instead of reaching the formatter.
                responseStream = encryptor.Decrypt(encryptedResponse);
            }

            /// <summary>
            /// Only synchronous calls pass through this sink; asynchronous remoting calls throw
            /// NotSupportedException.
            /// </summary>
            public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream) => throw new NotSupportedException();

            public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream) => throw new NotSupportedException();

            /// <summary>
            /// Returning null lets the formatter serialize into a stream of its own and pass that
            /// to ProcessMessage.
            /// </summary>
            public Stream GetRequestStream(IMessage msg, ITransportHeaders headers) => null;
        }
    }
}
