/*
 * A reliable message with no payload. Its payload type alone carries the request, so Serialize and
 * Deserialize do nothing and the size is 0.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class DebugMakeThisFinalLap : UDPReliableMessageBase
    {
        public DebugMakeThisFinalLap()
        {
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.DebugMakeThisFinalLap;
        }

        public override int GetProtocolId()
        {
            return (int)ProtocolIds.F1;
        }


        public override void Serialize(ByteWriter writer)
        {
        }

        public override void Deserialize(ByteArrayReader reader)
        {
        }

        public override int GetMessageSizeBytes()
        {
            // no data
            return 0;
        }
    }
}
