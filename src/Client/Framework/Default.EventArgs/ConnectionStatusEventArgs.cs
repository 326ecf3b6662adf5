/*
 * Carries a connection status, a message and an optional payload to ConnectionStatusEvent
 * handlers, which cast the plain EventArgs they receive to this type.
 */
using PELDEBEX.Client.Framework.Default.Types;

namespace PELDEBEX.Client.Framework.Default.EventArgs
{
    public class ConnectionStatusEventArgs : System.EventArgs
    {
        public ConnectionStatusEventArgs(ConnectionStatus status, string message, object data)
        {
            Status = status;
            Message = message;
            Data = data;
        }

        public ConnectionStatus Status { get; }

        public string Message { get; }

        public object Data { get; }
    }
}
