/*
 * A reliable message naming a winning team as one byte. It writes and reads exactly that byte,
 * matching the reported size of 1.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class DebugEndMatch : UDPReliableMessageBase
    {
        public byte WinningTeam;

        public DebugEndMatch(int winningTeam)
        {
            // Team numbers above 255 wrap, so 256 becomes 0.
            WinningTeam = (byte)winningTeam;
        }

        public DebugEndMatch(ByteArrayReader reader)
        {
            Deserialize(reader);
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.DebugEndMatch;
        }

        public override int GetProtocolId()
        {
            return (int)ProtocolIds.F1;
        }

        public override void Serialize(ByteWriter writer)
        {
            writer.Write(WinningTeam);
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            WinningTeam = reader.ReadByte();
        }

        public override int GetMessageSizeBytes()
        {
            // Must equal the number of bytes Serialize writes.
            return 1;
        }
    }
}
