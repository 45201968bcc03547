/*
 * Reliable UDPBase message with an empty payload, so its header's message type is its whole
 * content; the reader constructor consumes nothing.
 */
namespace Zalnovia.Core.UDP
{
    public class UDPBaseMakeConnectionMessage : UDPBaseReliableMessageBase {
        public UDPBaseMakeConnectionMessage(ByteArrayReader reader)
        {
        }
        public UDPBaseMakeConnectionMessage()
        {

        }

        public override int GetMessagePayloadType()
        {
            return (int)UDPBaseMessageTypes.MakeConnection;
        }

        public override void Serialize(ByteWriter writer)
        {
        }

        public override void Deserialize(ByteArrayReader reader)
        {
        }

        /// <summary>
        /// Zero payload bytes, matching the empty Serialize.
        /// </summary>
        public override int GetMessageSizeBytes()
        {
            return 0;
        }
    }
}
