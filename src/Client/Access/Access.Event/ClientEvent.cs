using System;
using PELDEBEX.Client.Framework.Default.Types;

namespace PELDEBEX.Client.Access.Event
{
    /// <summary>
    /// The client's end of the message server's events: handed to the server at login.
    /// </summary>
    public class ClientEvent : MarshalByRefObject
    {
        public static ClientEvent Instance { get; } = new ClientEvent();

        public Guid SessionId { get; set; }

        /// <summary>
        /// Connected exactly when a session id is set; Guid.Empty counts as disconnected.
        /// </summary>
        public ConnectionStatus IfConnected => SessionId == Guid.Empty ? ConnectionStatus.Disconnected : ConnectionStatus.Connected;
    }
}
