/*
 * A reliable message carrying one car index as a single byte. Serialize, Deserialize and the
 * one-byte size must stay in step.
 */
using System;
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class DebugCarBreakdown : UDPReliableMessageBase
    {
        public Byte CarIndex;

        public DebugCarBreakdown(int carIndex)
        {
            // The int is truncated to its low 8 bits, so 300 is stored as 44.
            CarIndex = (Byte)carIndex;
        }

        public DebugCarBreakdown(ByteArrayReader reader)
        {
            Deserialize(reader);
        }

        public override int GetProtocolId()
        {
            return (int)ProtocolIds.F1;
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.DebugCarBreakdown;
        }

        public override void Serialize(ByteWriter writer)
        {
            writer.Write(CarIndex);
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            CarIndex = reader.ReadByte();
        }

        public override int GetMessageSizeBytes()
        {
            // CarIndex
            return 1;
        }
    }
}
