/*
 * Reliable message with no payload; the factory builds it with the parameterless constructor and
 * never reads from the reader, so its size is zero.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages {

    public class PlayerSwappedForBot : UDPReliableMessageBase {

        public override int GetMessagePayloadType() => (int)F1MessageTypes.PlayerSwappedForBot;
        public override int GetProtocolId() => F1UDPMessageFactory.c_ProtocolVersion;
        public override void Serialize(ByteWriter writer) { }
        public override void Deserialize(ByteArrayReader reader) { }
        public override int GetMessageSizeBytes() => 0;
    }
}
