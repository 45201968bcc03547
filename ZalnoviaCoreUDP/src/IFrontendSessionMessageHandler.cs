/*
 * Contract for queueing outgoing messages, with a success flag, and for collecting received ones.
 */
using System.Collections.Generic;

namespace Zalnovia.Core.UDP
{
    public interface IFrontendSessionMessageHandler
    {
        bool QueueSendMessage(UDPMessageBase message);

        IList<UDPMessageBase> GetReceivedMessages();
    }
}
