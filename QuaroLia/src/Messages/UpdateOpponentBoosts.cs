/*
 * Sends up to two opponent boost GUIDs reliably. A leading flag byte marks which of the two slots
 * hold a GUID, and only those slots follow, so an empty slot costs no bytes; Deserialize leaves
 * unflagged slots at Guid.Empty.
 */
using System;
using QuaroLia.Helpers;
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class UpdateOpponentBoosts : UDPReliableMessageBase
    {
        public Guid[] BoostGuids = { Guid.Empty, Guid.Empty };

        public UpdateOpponentBoosts(ByteArrayReader reader)
        {
            Deserialize(reader);
        }
        
        /// <summary>
        /// Slot i mirrors boosts[i]; null or inactive entries stay Guid.Empty, and more than two
        /// entries would index past BoostGuids.
        /// </summary>
        public UpdateOpponentBoosts(BoostRaceData[] boosts)
        {
            for (int i = 0; i < boosts.Length; i++)
            {
                if (boosts[i] != null && boosts[i].IsActive)
                {
                    BoostGuids[i] = new Guid(boosts[i].Guid);
                }
            }
        }
        
        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.UpdateOpponentBoosts;
        }

        public override int GetProtocolId()
        {
            return (int) Zalnovia.Core.UDP.ProtocolIds.F1;
        }

        public override void Serialize(ByteWriter writer)
        {
            byte boostBits = 0;
            if (BoostGuids[0] != Guid.Empty)
            {
                boostBits = boostBits.WithBit(0);
            }

            if (BoostGuids[1] != Guid.Empty)
            {
                boostBits = boostBits.WithBit(1);
            }
            
            writer.Write(boostBits);

            // Writes occupied slots in slot order, matching the bit order Deserialize reads.
            foreach (var guid in BoostGuids)
            {
                if (guid != Guid.Empty)
                {
                    writer.Write(guid);
                }
            }
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            byte bits = reader.ReadByte();
            if (bits.IsBitSet(0))
            {
                BoostGuids[0] = new Guid(reader.ReadBytes(16));
            }

            if (bits.IsBitSet(1))
            {
                BoostGuids[1] = new Guid(reader.ReadBytes(16));
            }
        }
        
        public override int GetMessageSizeBytes()
        {
            // Counts both slots, the largest payload: 1 + 2 × 16 = 33 bytes, while one boost
            // writes 17 and none writes 1.
            return 1 + 2 * 16;
        }
    }
}
