/*
 * A reliable message choosing a driver's starting tyres. TyreType stays an ETyreType in memory and
 * becomes a byte only on the wire, so the body is two bytes.
 */
using System;
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class SetStartingTyres : UDPReliableMessageBase
    {
        public byte DriverIndex;
        public ETyreType TyreType;

        public SetStartingTyres(byte driverIndex, ETyreType tyreType)
        {
            DriverIndex = driverIndex;
            TyreType = tyreType;
        }

        public SetStartingTyres(ByteArrayReader reader)
        {
            Deserialize(reader);
        }

        public override int GetProtocolId()
        {
            return (int)ProtocolIds.F1;
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.SetStartingTyres;
        }

        public override void Serialize(ByteWriter writer)
        {
            writer.Write(DriverIndex);
            // Narrowed to a byte here, while Deserialize casts it back so the field keeps its enum
            // type.
            writer.Write((Byte)TyreType);

        }

        public override void Deserialize(ByteArrayReader reader)
        {
            DriverIndex = reader.ReadByte();
            // Casting the byte back does not check that it names a defined ETyreType value.
            TyreType = (ETyreType)reader.ReadByte();

        }
        public override int GetMessageSizeBytes()
        {
            // m_driverIndex + tyreType
            return 1 + 1;
        }
    }
}
