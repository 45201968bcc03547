/*
 * Reliable message that syncs the current RaceMode as one byte.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class RaceModeSync : UDPReliableMessageBase
    {
        public RaceModeSync(RaceMode mode)
        {
            Current = mode;
        }
        public RaceModeSync(ByteArrayReader reader) { Deserialize(reader); }

        public RaceMode Current;

        public override int GetMessagePayloadType() => (int)F1MessageTypes.RaceModeSync;
        public override int GetProtocolId() => F1UDPMessageFactory.c_ProtocolVersion;
        public override void Serialize(ByteWriter writer)
        {
            // The enum is cut to a byte, so only modes with values 0 to 255 arrive unchanged;
            // Deserialize casts the byte straight back.
            writer.Write((byte)Current);
        }
        public override void Deserialize(ByteArrayReader reader)
        {
            Current = (RaceMode)reader.ReadByte();
        }
        public override int GetMessageSizeBytes() => 1;
    }
}
