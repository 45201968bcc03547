/*
 * A reliable message that sends a driver out in qualifying with a tyre choice and two float
 * settings. The body is the driver byte, the tyre byte, then two 4-byte floats, 10 bytes in total.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class QualifyingSendOut : UDPReliableMessageBase
    {
        public byte DriverIndex;
        public byte Tyres;
        public float Aero;
        public float Gearing;

        public QualifyingSendOut(byte driverIndex, ETyreType tyres, float aero, float gearing)
        {
            DriverIndex = driverIndex;
            // The tyre enum is stored as its byte value, so readers must cast Tyres back to
            // ETyreType themselves.
            Tyres = (byte)tyres;
            Aero = aero;
            Gearing = gearing;
        }

        public QualifyingSendOut(ByteArrayReader reader)
        {
            Deserialize(reader);
        }

        public override int GetProtocolId()
        {
            return (int)ProtocolIds.F1;
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.QualifyingSendOut;
        }

        public override void Serialize(ByteWriter writer)
        {
            writer.Write(DriverIndex);
            writer.Write(Tyres);
            writer.Write(Aero);
            writer.Write(Gearing);
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            // Fields are read in exactly the order Serialize writes them. Swapping Aero and
            // Gearing on one side would silently exchange the two values.
            DriverIndex = reader.ReadByte();
            Tyres = reader.ReadByte();
            Aero = reader.ReadFloat();
            Gearing = reader.ReadFloat();
        }

        public override int GetMessageSizeBytes()
        {
            // DriverIndex + Tyres + Aero + Gearing
            return 1 + 1 + 4 + 4;
        }
    }
}
