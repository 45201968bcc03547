/*
 * A reliable message naming a store entry by Guid, plus a purchase index. The body is the 16 Guid
 * bytes followed by one index byte, 17 bytes in total.
 */
using System;
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class PurchaseBoosts : UDPReliableMessageBase
    {
        public PurchaseBoosts(Guid storeEntryGuid, int purchaseIndex)
        {
            StoreEntryGuid = storeEntryGuid;
            PurchaseIndex = purchaseIndex;
        }

        public PurchaseBoosts(ByteArrayReader reader)
        {
            Deserialize(reader);
        }

        public Guid StoreEntryGuid { get; private set; }
        public int PurchaseIndex { get; private set; }

        public override int GetProtocolId()
        {
            return (int)ProtocolIds.F1;
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.PurchaseBoosts;
        }

        public override void Serialize(ByteWriter writer)
        {
            writer.Write(StoreEntryGuid);
            // Only one byte is sent, so PurchaseIndex must lie in 0–255 to arrive unchanged.
            writer.Write((byte)PurchaseIndex);
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            byte[] storeEntryGUID = reader.ReadBytes(16);
            // If no bytes come back, StoreEntryGuid keeps its default value, and the index byte is
            // still read after it.
            if (storeEntryGUID != null && storeEntryGUID.Length > 0)
            {
                StoreEntryGuid = new Guid(storeEntryGUID);
            }
            PurchaseIndex = reader.ReadByte();
        }

        public override int GetMessageSizeBytes()
        {
            return 16 + 1;
        }
    }
}
