// Stand-in for Belikov.GenuineChannels (no registry serves it): the members that PELDEBEX calls, over .NET Remoting's TcpChannel.
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization;

namespace Belikov.GenuineChannels
{
    [Serializable]
    public class OperationException : Exception
    {
        public OperationException(string message) : base(message)
        {
        }

        protected OperationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

namespace Belikov.GenuineChannels.GenuineTcp
{
    public class GenuineTcpChannel : TcpChannel
    {
        public GenuineTcpChannel(IDictionary properties, IClientChannelSinkProvider clientSinkProvider, IServerChannelSinkProvider serverSinkProvider)
            : base(properties, clientSinkProvider, serverSinkProvider)
        {
        }
    }
}

namespace Belikov.GenuineChannels.Parameters
{
    /// <summary>
    /// Empty here, unlike the library's enum, which names its channel parameters.
    /// </summary>
    public enum GenuineParameter
    {
    }
}
