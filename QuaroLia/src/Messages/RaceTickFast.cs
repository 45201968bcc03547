/*
 * Unreliable snapshot of every car at one race time. On the wire it is a float race time, then a
 * 32-bit mask with one bit per car index, then a 16-byte CarTickFast block per set bit.
 * Deserialize walks the mask upward from bit 0 and gives each block the index of its bit, so
 * senders must order TickUpdates by ascending, distinct indices below 32. WithAdjustments and
 * WithPredictionDataFrom return modified copies built on a copied struct array, so the original
 * tick stays unchanged.
 */
using System;
using Zalnovia.Core.UDP;
using UnityEngineNetStandard;

namespace QuaroLia.Messages {
    public class RaceTickFast : UDPUnreliableMessageBase {

        public RaceTickFast(CarTickFast[] fastTicks, float raceTime) {
            if (fastTicks == null)
                throw new ArgumentNullException();

            RaceTime = raceTime;
            TickUpdates = fastTicks;
            carIndiciesMask = 0;
            for (uint i = 0; i < TickUpdates.Length; i++) {
                // Builds the mask from each car's index; for example, indices 0, 2 and 5 give 1 +
                // 4 + 32 = 37. A repeated index sets the same bit only once.
                carIndiciesMask |= (1u << TickUpdates[i].index);
            }
        }

        public RaceTickFast(ByteArrayReader reader) { Deserialize(reader); }

        /// <summary>
        /// Reads the sequence from the inherited Header, or 0 when no header is set.
        /// </summary>
        public UInt32 Sequence => Header == null ? 0 : Header.sequence;


        public float RaceTime;
        
        public CarTickFast[] TickUpdates;
        public UInt32 carIndiciesMask;

        /// <summary>
        /// Local flag only; neither Serialize nor Deserialize touches it.
        /// </summary>
        public bool FakeTick;

        public override int GetProtocolId() {
            return F1UDPMessageFactory.c_ProtocolVersion;

        }
        public override int GetMessagePayloadType() {
            return (int)F1MessageTypes.RaceTickFast;
        }
        public override void Serialize(ByteWriter writer) {

            writer.Write(RaceTime);
            writer.Write(carIndiciesMask);
            // Blocks go out in array order while the reader assigns indices in bit order, so the
            // two orders have to agree.
            for (int i = 0; i < TickUpdates.Length; i++) {
                CarTickFast t = TickUpdates[i];

                writer.Write(t.GetYawAsByte());
                // Same packing as CarTickFast.Serialize; any change must be mirrored in
                // Deserialize below.
                writer.Write(t.TyreCondition.WithBit(7, t.Skidding));
                writer.Write(t.NextSpan);
                t.WriteWorldPos(writer);
                t.WriteVelocity(writer);
                writer.Write(t.ElapsedSectors);

                byte tyres = 0;
                tyres = tyres.WithValue(0, 2, (byte)t.CurrentTyres);
                tyres = tyres.WithValue(2, 2, (byte)t.NextTyres);
                tyres = tyres.WithValue(4, 2, (byte)t.DrivingStyle);
                tyres = tyres.WithValue(6, 2, (byte)t.PitState);
                writer.Write(tyres);

                byte raceStatus = 0;
                raceStatus = raceStatus.WithBit(0, t.ComponentBreakdown);     //is broken
                raceStatus = raceStatus.WithBit(1, t.FinishedRace);          //has finished race
                raceStatus = raceStatus.WithValue(2, 2, (byte)t.RetiredState);
                writer.Write(raceStatus);

                writer.Write(t.RaceRank);
            }
        }
        public override void Deserialize(ByteArrayReader reader) {

            this.RaceTime = reader.ReadFloat();
            carIndiciesMask = reader.ReadUInt32();
            // One array slot per set bit: mask 37 has three bits and so three cars. A zero mask
            // gives an empty array, and the loop never runs.
            TickUpdates = new CarTickFast[ByteHelpers.Bitcount(carIndiciesMask)];
            // carIndex advances on every pass and tickUpdate only when a bit is set; the loop
            // stops once every slot is filled.
            for(int tickUpdate=0, carIndex=0; tickUpdate < TickUpdates.Length; carIndex++) {
                if((carIndiciesMask & (1 << carIndex)) > 0) {
                    CarTickFast tickFast = new CarTickFast();
                    tickFast.index = (byte)carIndex;
                    tickFast.SetYawFromByte(reader.ReadByte());
                    byte tyreCondition = reader.ReadByte();
                    // The low seven bits are the condition and bit 7 is the skid flag.
                    tickFast.TyreCondition = tyreCondition.ReadValue(0, 7);
                    tickFast.Skidding = tyreCondition.IsBitSet(7);
                    // The cast restores negative spans from their bit pattern; for example, 65535
                    // becomes -1.
                    tickFast.NextSpan = (Int16)reader.ReadUInt16();

                    UInt16 x = reader.ReadUInt16();
                    UInt16 y = reader.ReadUInt16();
                    tickFast.SetWorldPosFromUShorts(x, y);

                    UInt16 vx = reader.ReadUInt16();
                    UInt16 vy = reader.ReadUInt16();
                    tickFast.SetVelocityFromUShorts(vx, vy);
                    
                    tickFast.ElapsedSectors = reader.ReadByte();
                    byte tyres = reader.ReadByte();
                    tickFast.CurrentTyres = (ETyreType)tyres.ReadValue(0, 2);
                    tickFast.NextTyres = (ETyreType)tyres.ReadValue(2, 2);
                    tickFast.DrivingStyle= (EDrivingStyle)tyres.ReadValue(4, 2);
                    tickFast.PitState = (EPitState)tyres.ReadValue(6, 2);

                    byte raceStatus = reader.ReadByte();
                    tickFast.ComponentBreakdown = raceStatus.IsBitSet(0);
                    tickFast.FinishedRace = raceStatus.IsBitSet(1);
                    tickFast.RetiredState = (ERetiredState)raceStatus.ReadValue(2, 2);

                    tickFast.RaceRank = reader.ReadByte();

                    TickUpdates[tickUpdate++] = tickFast;

                }
            }
            
        }

        /// <summary>
        /// Both getters return arrays in TickUpdates order, which is the order WithAdjustments
        /// expects.
        /// </summary>
        public HVector2[] GetPositions() {
            var positions = new HVector2[TickUpdates.Length];
            for (int i = 0; i < positions.Length; i++)
                positions[i] = new HVector2(TickUpdates[i].WorldPosX, TickUpdates[i].WorldPosY);
            return positions;
        }
        public float[] GetYaws() {
            var yaws = new float[TickUpdates.Length];
            for (int i = 0; i < yaws.Length; i++)
                yaws[i] = TickUpdates[i].Yaw;
            return yaws;
        }
        public RaceTickFast WithAdjustments(HVector2[] positionAdjustments = null, float[] yawAdjustments = null) {
            var adjustedTick = Clone() as RaceTickFast;
            // Array.Clone copies the structs, so the edits below change only the new tick's
            // entries.
            adjustedTick.TickUpdates = (CarTickFast[])TickUpdates.Clone();
            for (int i = 0; i < adjustedTick.TickUpdates.Length; i++) {
                // Each adjustment array is optional. When one is given, its length must equal the
                // car count; this is checked before the first entry changes, and a mismatch throws
                // ArgumentOutOfRangeException.
                if (positionAdjustments != null) {
                    if (positionAdjustments.Length != adjustedTick.TickUpdates.Length) {
                        throw new ArgumentOutOfRangeException("positionAdjustments", $"positions length {positionAdjustments.Length} did not number of cars in original tick: {TickUpdates.Length}");
                    }
                    adjustedTick.TickUpdates[i].WorldPosX += positionAdjustments[i].x;
                    adjustedTick.TickUpdates[i].WorldPosY += positionAdjustments[i].y;
                }

                if (yawAdjustments != null) {
                    if (yawAdjustments.Length != adjustedTick.TickUpdates.Length) {
                        throw new ArgumentOutOfRangeException("yawAdjustments", $"yaw length {yawAdjustments.Length} did not number of cars in original tick: {TickUpdates.Length}");
                    }
                    adjustedTick.TickUpdates[i].Yaw += yawAdjustments[i];
                }
            }
            return adjustedTick;
        }
        /// <summary>
        /// Takes the race time, plus each car's position, yaw, skid flag and NextSpan, from the
        /// other tick, and keeps tyres, pit state, rank and the rest from this one. Cars are
        /// matched by array position, not by index, and a length mismatch throws.
        /// </summary>
        public RaceTickFast WithPredictionDataFrom(RaceTickFast otherTickFast) {
            var newTick = Clone() as RaceTickFast;
            newTick.TickUpdates = (CarTickFast[])TickUpdates.Clone();
            newTick.RaceTime = otherTickFast.RaceTime;
            if(otherTickFast.TickUpdates.Length != newTick.TickUpdates.Length) {
                throw new ArgumentOutOfRangeException("TickUpdates", $"adjustment length {otherTickFast.TickUpdates.Length} did not match TickUpdates length {TickUpdates.Length}");
            }
            for(int i = 0; i < newTick.TickUpdates.Length; i++) {
                var otherTU = otherTickFast.TickUpdates[i];
                newTick.TickUpdates[i].WorldPosX = otherTU.WorldPosX;
                newTick.TickUpdates[i].WorldPosY = otherTU.WorldPosY;
                newTick.TickUpdates[i].Yaw = otherTU.Yaw;
                newTick.TickUpdates[i].Skidding = otherTU.Skidding;
                newTick.TickUpdates[i].NextSpan = otherTU.NextSpan;
            }
            return newTick;
        }
        public override int GetMessageSizeBytes() {
            // 4 + 4 + 16 per car; for example, three cars make 56 bytes.
            return 4 + 4 + this.TickUpdates.Length * CarTickFast.GetMessageSizeBytes();
        }
    }
}
