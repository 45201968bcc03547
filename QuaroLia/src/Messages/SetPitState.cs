/*
 * A reliable message carrying a driver index and a tyre type as public byte fields. The two bytes
 * are written and read in that order.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class SetPitState : UDPReliableMessageBase
    {
        public byte DriverIndex;
        public byte TyreType;

        public SetPitState(int driverIndex, ETyreType tyreType)
        {
            // The int driver index is narrowed to a byte, keeping only its low 8 bits.
            DriverIndex = (byte)driverIndex;
            // The tyre enum is kept as a raw byte, so consumers must cast TyreType back to
            // ETyreType.
            TyreType = (byte)tyreType;
        }

        public SetPitState(ByteArrayReader reader)
        {
            Deserialize(reader);
        }

        public override int GetProtocolId()
        {
            return (int)ProtocolIds.F1;
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.SetPitState;
        }

        public override void Serialize(ByteWriter writer)
        {
            writer.Write(DriverIndex);
            writer.Write(TyreType);
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            DriverIndex = reader.ReadByte();
            TyreType = reader.ReadByte();
        }

        public override int GetMessageSizeBytes()
        {
            // m_driverIndex + m_tyreType
            return 1 + 1;
        }
    }
}
