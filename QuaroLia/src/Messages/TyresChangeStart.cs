/*
 * Reliable message telling clients that a car has begun a tyre change, carried as two bytes, the
 * car index then the tyre type, written and read in that order.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{

    public class TyresChangeStart : UDPReliableMessageBase
    {
        
        public byte m_carIndex;
        private byte m_tyreType;
        
        public TyresChangeStart(int carIndex,ETyreType tyreType)
        {
            // Both values are narrowed to a byte, so car indices and tyre type values above 255
            // wrap.
            m_carIndex = (byte)carIndex;
            m_tyreType = (byte)tyreType;
        }
        
        public TyresChangeStart(ByteArrayReader reader)
        {
            Deserialize(reader);
        }

        /// <summary>
        /// Converts the stored byte back to ETyreType; a byte with no matching member still casts
        /// without error.
        /// </summary>
        public ETyreType TyreType
        {
            get
            {
                return (ETyreType) m_tyreType;
            }
        }
        
        
        public override int GetProtocolId()
        {
            return (int) Zalnovia.Core.UDP.ProtocolIds.F1;
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.TyresChangeStart;
        }

        public override void Serialize(ByteWriter writer)
        {
            writer.Write(m_carIndex);
            writer.Write(m_tyreType);
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            m_carIndex = reader.ReadByte();
            m_tyreType = reader.ReadByte();
        }   
        
        public override int GetMessageSizeBytes()
        {
            return 2;
        }
    }
}
