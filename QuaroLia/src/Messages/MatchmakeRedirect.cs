/*
 * Reliable message with no payload and a size of zero; the factory has no case for Redirect, so
 * incoming ones deserialize to null.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages {

    public class MatchmakeRedirect : UDPReliableMessageBase {

        public override int GetMessagePayloadType() => (int)F1MessageTypes.Redirect;
        public override int GetProtocolId() => F1UDPMessageFactory.c_ProtocolVersion;
        public override void Serialize(ByteWriter writer) { }
        public override void Deserialize(ByteArrayReader reader) { }
        public override int GetMessageSizeBytes() => 0;
    }
}
