/*
 * A reliable message assigning a boost, identified by Guid, to a driver. The fields are private
 * and exposed read-only. The body is one driver byte followed by 16 Guid bytes.
 */
using Zalnovia.Core.UDP;
using System;
using QuaroLia;

namespace QuaroLia.Messages
{
    public class SetBoost : UDPReliableMessageBase
    {
        private byte m_driverIndex;
        private Guid m_boostId;

        public SetBoost(int driverIndex, Guid boostId)
        {
            // Driver indices are cut to one byte, so only 0–255 survive. DriverIndex later widens
            // the byte back to int.
            m_driverIndex = (byte)driverIndex;
            m_boostId = boostId;
        }
        public SetBoost(ByteArrayReader reader)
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

        public Guid BoostId
        {
            get
            {
                return m_boostId;
            }
        }

        public override int GetProtocolId()
        {
            return (int)ProtocolIds.F1;
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.SetBoost;
        }

        public override void Serialize(ByteWriter writer)
        {
            writer.Write(m_driverIndex);
            writer.Write(m_boostId);
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            m_driverIndex = reader.ReadByte();
            byte[] boostGuidBytes = reader.ReadBytes(16);
            // When the read yields no bytes, m_boostId keeps its default value rather than
            // throwing.
            if (boostGuidBytes != null && boostGuidBytes.Length > 0)
            {
                m_boostId = new Guid(boostGuidBytes);
            }
        }
        public override int GetMessageSizeBytes()
        {
            // m_driverIndex + m_boostId
            return 1 + 16;
        }
    }
}
