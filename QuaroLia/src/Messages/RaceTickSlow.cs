/*
 * Carries a slow-changing race snapshot: track wetness, temperature and, for a subset of cars,
 * fuel and gap time. A 32-bit mask with one bit per car index records which cars are present.
 * Serialize writes the mask, the two bytes, then each car's fuel and gap; Deserialize sizes the
 * car array from the mask's bit count and restores each car's index from its set bits.
 */
using System;
using System.Linq;
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages
{
    public class RaceTickSlow : UDPUnreliableMessageBase
    {
        public byte TrackWetness;
        public byte Temperature;
        /// <summary>
        /// Bit n is set when car index n is present, so indices must lie in 0 to 31; cars 0 and 3
        /// give mask 9.
        /// </summary>
        public uint carIndicesMask;
        public CarTickSlow[] CarUpdates;

        public RaceTickSlow(byte trackWetness, byte temperature, CarTickSlow[] carUpdates)
        {
            TrackWetness = trackWetness;
            Temperature = temperature;
            CarUpdates = carUpdates;
            for (uint i = 0; i < carUpdates.Length; i++)
            {
                carIndicesMask |= (uint)(1 << carUpdates[i].Index);
            }
        }
        
        public RaceTickSlow(ByteArrayReader reader)
        {
            Deserialize(reader);
        }
        
        public override int GetProtocolId()
        {
            return (int) Zalnovia.Core.UDP.ProtocolIds.F1;
        }

        public override int GetMessagePayloadType()
        {
            return (int)F1MessageTypes.RaceTickSlow;
        }

        public override void Serialize(ByteWriter writer)
        {
            // 4 bytes - mask of car indices
            writer.Write(carIndicesMask);
            writer.Write(TrackWetness);
            writer.Write(Temperature);
            
            foreach (var carUpdate in CarUpdates)
            {
                writer.Write(carUpdate.Fuel);
                writer.Write(carUpdate.GapTime);
            }
        }

        public override void Deserialize(ByteArrayReader reader)
        {
            carIndicesMask = reader.ReadUInt32();
            TrackWetness = reader.ReadByte();
            Temperature = reader.ReadByte();
            CarUpdates = new CarTickSlow[ByteHelpers.Bitcount (carIndicesMask)];
            int fill = 0;
            byte index = 0;
            // Walks bits from index 0 upward and pairs each set bit with the next payload, so the
            // wire order must follow ascending car index; the loop ends once every entry is
            // filled.
            while (fill < CarUpdates.Length)
            {
                if ((carIndicesMask & (1 << index)) > 0)
                {
                    var carUpdate = new CarTickSlow();
                    carUpdate.Index = index;
                    carUpdate.Fuel = reader.ReadUInt16();
                    carUpdate.GapTime = reader.ReadFloat();
                    CarUpdates[fill] = carUpdate;
                    fill++;
                }
                index++;
            }
        }  
        
        public override int GetMessageSizeBytes()
        {
            // Mask 4 bytes, wetness and temperature 2, then 2 bytes of fuel and 4 of gap per car:
            // three cars give 4 + 2 + 18 = 24.
            return 4 + 2 + 2*CarUpdates.Length + 4 *CarUpdates.Length;
        }
    }
}
