/*
 * A reliable message carrying one ready flag, written and read as a single bool that the size
 * counts as 1 byte.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class QualifyingPlayerReadyUp : UDPReliableMessageBase
    {
        public bool Ready;

        public QualifyingPlayerReadyUp(bool ready)
        {
            Ready = ready;
        }

        public QualifyingPlayerReadyUp(ByteArrayReader reader)
        {
            Deserialize(reader);
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.QualifyingPlayerReadyUp;
        }

        public override int GetProtocolId()
        {
            return (int)ProtocolIds.F1;
        }

        public override void Serialize(ByteWriter writer)
        {
            writer.Write(Ready);
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            // Must read the bool at the same position Serialize wrote it, which is straightforward
            // because it is the only field.
            Ready = reader.ReadBool();
        }

        public override int GetMessageSizeBytes()
        {
            // Ready
            return 1;
        }
    }
}
