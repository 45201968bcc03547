/*
 * A reliable message with an empty body whose payload type is the literal 0 rather than an
 * F1MessageTypes member.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    // Use 0 so it can match any message
    public class QualifyingPlayerLoaded : UDPReliableMessageBase
    {
        public QualifyingPlayerLoaded()
        {
        }

        public override int GetProtocolId()
        {
            return (int)ProtocolIds.F1;
        }

        public override int GetMessagePayloadType()
        {
            // ClientToLocalServerNetworking rebuilds copies from this value, so a relayed copy
            // becomes whatever class the factory builds for 0.
            return 0;
        }

        public override void Serialize(ByteWriter writer)
        {
        }

        public override void Deserialize(ByteArrayReader reader)
        {
        }

        public override int GetMessageSizeBytes()
        {
            return 0;
        }
    }
}
