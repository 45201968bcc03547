/*
 * Reliable message reporting a bought boost: two GUIDs for the store entry and the boost, then the
 * amount and the currency, 34 bytes on the wire.
 */
using System;
using Zalnovia.Core.UDP;
using UnityEngineNetStandard;

namespace QuaroLia.Messages
{
    public class BoostPurchased : UDPReliableMessageBase
    {
        /// <summary>
        /// Throws FormatException if either string is not a valid GUID.
        /// </summary>
        public BoostPurchased(string storeEntryId, string boostId, int boostAmount, int currency )
        {
            StoreEntryId = new Guid(storeEntryId);
            BoostId = new Guid(boostId);
            BoostAmount = boostAmount;
            Currency = currency;
        }
        public BoostPurchased(ByteArrayReader reader) { Deserialize(reader); }

        public Guid StoreEntryId { get; private set; }
        public Guid BoostId { get; private set; }
        public int BoostAmount { get; private set; }
        /// <summary>
        /// Fixed label that is never written to or read from the wire.
        /// </summary>
        public string CurrencyType { get => "hardCurrency"; }
        public int Currency { get; private set; }

        public override int GetMessagePayloadType() => (int)F1MessageTypes.BoostPurchased;
        public override int GetProtocolId() => F1UDPMessageFactory.c_ProtocolVersion;
        public override void Serialize(ByteWriter writer)
        {
            writer.Write(StoreEntryId);
            writer.Write(BoostId);
            // Amount and currency are cut to one byte each, so values above 255 wrap; for example,
            // 300 is sent as 44.
            writer.Write((byte)BoostAmount);
            writer.Write((byte)Currency);
        }
        public override void Deserialize(ByteArrayReader reader)
        {
            byte[] data = reader.ReadBytes(16);
            // If the read returns null or nothing, the property stays at Guid.Empty.
            if(data != null && data.Length > 0) StoreEntryId = new Guid(data);

            data = reader.ReadBytes(16);
            if (data != null && data.Length > 0) BoostId = new Guid(data);

            BoostAmount = reader.ReadByte();
            Currency = reader.ReadByte();
        }
        public override int GetMessageSizeBytes() => 16 + 16 + 1 + 1;
    }
}
