/*
 * Unreliable message holding a single countdown byte, so counts range from 0 to 255. The factory
 * maps F1MessageTypes.RaceCountdown to this class, whose name differs in casing.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class RaceCountDown : UDPUnreliableMessageBase
    {
        public RaceCountDown(byte count) { Count = count; }
        public RaceCountDown(ByteArrayReader reader) { Deserialize(reader); }
        public byte Count;
        public override int GetProtocolId() { return F1UDPMessageFactory.c_ProtocolVersion; }
        public override int GetMessagePayloadType() { return (int)F1MessageTypes.RaceCountdown; }
        public override void Serialize(ByteWriter writer) { writer.Write(Count); }
        public override void Deserialize(ByteArrayReader reader) { Count = reader.ReadByte(); }
        public override int GetMessageSizeBytes() { return sizeof(byte); }
    }
}
