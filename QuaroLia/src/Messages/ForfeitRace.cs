/*
 * A reliable message with an empty body. Receivers can only act on its ForfeitRace payload type,
 * which is why nothing is written or read.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class ForfeitRace : UDPReliableMessageBase
    {
        public ForfeitRace()
        {
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.ForfeitRace;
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
            // no variables
            return 0;
        }
    }
}
