/*
 * Registers a client's ClientEvent, passed by reference, with a message server.
 */
using PELDEBEX.Client.Access.Event;

namespace PELDEBEX.ServerCluster.Message
{
    public interface IMessageServer
    {
        void AttachClient(ClientEvent clientEvent);
    }
}
