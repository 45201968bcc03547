/*
 * A reliable message setting the driving style for one driver. Both values travel as single bytes,
 * driver first, then style, and the properties widen or cast them back.
 */
using Zalnovia.Core.UDP;
using QuaroLia;

namespace QuaroLia.Messages
{
    public class SetDrivingStyle : UDPReliableMessageBase
    {
        private byte m_driverIndex;
        private byte m_drivingStyle;

        public SetDrivingStyle(int driverIndex, EDrivingStyle drivingStyle)
        {
            m_driverIndex = (byte)driverIndex;
            // The enum is narrowed to a byte, so only style values in 0–255 round-trip intact.
            m_drivingStyle = (byte)drivingStyle;
        }

        public SetDrivingStyle(ByteArrayReader reader)
        {
            Deserialize(reader);
        }

        public int DriverIndex
        {
            get
            {
                return m_driverIndex;
            }
        }

        public EDrivingStyle DrivingStyle
        {
            get
            {
                // Any byte is cast back, even one no EDrivingStyle member has, because the cast
                // itself does no validation.
                return (EDrivingStyle)m_drivingStyle;
            }
        }

        public override int GetProtocolId()
        {
            return (int)ProtocolIds.F1;
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.SetDrivingStyle;
        }

        public override void Serialize(ByteWriter writer)
        {
            writer.Write(m_driverIndex);
            writer.Write(m_drivingStyle);
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            m_driverIndex = reader.ReadByte();
            m_drivingStyle = reader.ReadByte();
        }

        public override int GetMessageSizeBytes()
        {
            // m_DriverIndex + m_drivingStyle
            return 1 + 1;
        }
    }
}
