/*
 * Contract for a session's backend side: it takes in received packets, validates and handles base
 * commands, hands out messages to send and its SessionInfo, and flags itself for removal.
 */
using System.Collections.Generic;

namespace Zalnovia.Core.UDP
{
    public interface IBackendSessionMessageHandler
    {
        void RecievePacket(ReceivedPacket packet);

        IList<UDPMessageBase> GetMessagesToSend();

		SessionInfo GetSessionInfo();

        bool ValidateMessage(UDPMessageBase messageBase);

        void ProccessBaseCommand(UDPMessageBase messageBase);

        bool ShouldUnregister
        {
            get;
            set;
        }
    }
}
