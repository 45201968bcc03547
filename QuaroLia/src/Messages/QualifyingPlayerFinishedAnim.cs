/*
 * A reliable message with no fields. Its payload type is the whole signal, so both serialization
 * methods are empty and the size is 0.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class QualifyingPlayerFinishedAnim : UDPReliableMessageBase
    {
        public QualifyingPlayerFinishedAnim()
        {
        }

        public override int GetProtocolId()
        {
            return (int)ProtocolIds.F1;
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.QualifyingPlayerFinishedAnim;
        }

        public override void Serialize(ByteWriter writer)
        {
        }

        public override void Deserialize(ByteArrayReader reader)
        {
        }

        public override int GetMessageSizeBytes()
        {
            // no set variables in this message
            return 0;
        }
    }
}
