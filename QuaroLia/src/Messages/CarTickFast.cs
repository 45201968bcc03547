/*
 * Per-car state for the fast race tick, packed into 16 bytes. The block holds a yaw byte, tyre
 * condition sharing a byte with the skid flag, a 16-bit span, and position and velocity each
 * quantized to two 16-bit values. After those come the sector count, a byte of four two-bit enums,
 * a race-status byte and the rank. Both Serialize overloads write this layout, and
 * RaceTickFast.Deserialize reads it back through SetYawFromByte and the FromUShorts setters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuaroLia.Helpers;
using UnityEngineNetStandard;
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages {
    //Struct - weighs 16 bytes
    public struct CarTickFast
    {
        /// <summary>
        /// Neither Serialize writes this field; on receipt it is set from the car's bit position in
        /// RaceTickFast's mask.
        /// </summary>
        public byte index;
		public float Yaw;
		/// <summary>
		/// Shares its byte with Skidding in bit 7, and the reader keeps only the low seven bits, so
		/// only values 0 to 127 come back intact.
		/// </summary>
		public byte TyreCondition;
        public Int16 NextSpan;
		public float WorldPosX;
		public float WorldPosY;
		public float VelocityX;
		public float VelocityY;
        public byte ElapsedSectors;
        /// <summary>
        /// These four enums get two bits each in one byte, so only values 0 to 3 fit.
        /// </summary>
        public ETyreType CurrentTyres;
        public ETyreType NextTyres;
        public EDrivingStyle DrivingStyle;
        public EPitState PitState;
        public ERetiredState RetiredState;
        public bool Braking;
        public bool Skidding;
        public bool ComponentBreakdown;
        public bool FinishedRace;
        public byte RaceRank;

        /// <summary>
        /// Yaw is wrapped and then spread over 2π into a single byte, so the received angle is
        /// coarser than the float that was sent.
        /// </summary>
        public byte GetYawAsByte()
        {
            return MathHelpers.RemapToByte(MathHelpers.WrapYaw(Yaw), 2f * HMathf.PI);
        }

        public void SetYawFromByte(byte byteYaw)
        {
            Yaw = MathHelpers.RemapToFloat(byteYaw, 2f * HMathf.PI);
        }

        public void WriteWorldPos(ByteWriter writer)
        {
            // Positions are spread over a span of 2000 into 16 bits, and SetWorldPosFromUShorts
            // uses the same span to undo it.
            UInt16 x = MathHelpers.RemapToUShort(WorldPosX, 2000f);
            UInt16 y = MathHelpers.RemapToUShort(WorldPosY, 2000f);
            writer.Write(x);
            writer.Write(y);
        }

        public void SetWorldPosFromUShorts(UInt16 x, UInt16 y)
        {
            WorldPosX = MathHelpers.RemapToFloat(x, 2000f);
            WorldPosY = MathHelpers.RemapToFloat(y, 2000f);
        }

        public void SetVelocityFromUShorts(UInt16 x, UInt16 y)
        {
            VelocityX = MathHelpers.RemapToFloat(x, 1000f);
            VelocityY = MathHelpers.RemapToFloat(y, 1000f);
        }

        public void WriteVelocity(ByteWriter writer)
        {
            // Velocity uses a span of 1000, matching SetVelocityFromUShorts.
            UInt16 x = MathHelpers.RemapToUShort(VelocityX, 1000f);
            UInt16 y = MathHelpers.RemapToUShort(VelocityY, 1000f);
            writer.Write(x);
            writer.Write(y);
        }

        /// <summary>
        /// Must stay field for field in step with the ByteWriter overload and
        /// RaceTickFast.Deserialize; BitConverter here uses the machine's byte order.
        /// </summary>
        public void Serialize(List<byte> bytes)
        {
            bytes.Add(GetYawAsByte());
            bytes.Add(TyreCondition.WithBit(7, Skidding));
            bytes.AddRange(BitConverter.GetBytes(NextSpan));

            var x = MathHelpers.RemapToUShort(WorldPosX, 2000f);
            var y = MathHelpers.RemapToUShort(WorldPosY, 2000f);
            bytes.AddRange(BitConverter.GetBytes(x));
            bytes.AddRange(BitConverter.GetBytes(y));

            var vx = MathHelpers.RemapToUShort(VelocityX, 1000f);
            var vy = MathHelpers.RemapToUShort(VelocityY, 1000f);
            bytes.AddRange(BitConverter.GetBytes(vx));
            bytes.AddRange(BitConverter.GetBytes(vy));

            bytes.Add(ElapsedSectors);

            byte tyres = 0;
            // Bits 0-1 hold the current tyres, 2-3 the next tyres, 4-5 the driving style and 6-7
            // the pit state.
            tyres = tyres.WithValue(0, 2, (byte)CurrentTyres);
            tyres = tyres.WithValue(2, 2, (byte)NextTyres);
            tyres = tyres.WithValue(4, 2, (byte)DrivingStyle);
            tyres = tyres.WithValue(6, 2, (byte)PitState);
            bytes.Add(tyres);

            byte raceStatus = 0;
            raceStatus = raceStatus.WithBit(0, ComponentBreakdown);     //is broken
            raceStatus = raceStatus.WithBit(1,  FinishedRace);          //has finished race
            // RetiredState takes bits 2-3, and bits 4 to 7 stay zero.
            raceStatus = raceStatus.WithValue(2, 2, (byte)RetiredState);

            bytes.Add(raceStatus);

            bytes.Add(RaceRank);
        }

        public void Serialize(ByteWriter writer)
        {
            writer.Write(GetYawAsByte());
            writer.Write(TyreCondition.WithBit(7, Skidding));
            writer.Write(NextSpan);

            var x = MathHelpers.RemapToUShort(WorldPosX, 2000f);
            var y = MathHelpers.RemapToUShort(WorldPosY, 2000f);
            writer.Write(x);
            writer.Write(y);

            var vx = MathHelpers.RemapToUShort(VelocityX, 1000f);
            var vy = MathHelpers.RemapToUShort(VelocityY, 1000f);
            writer.Write(vx);
            writer.Write(vy);

            writer.Write(ElapsedSectors);

            byte tyres = 0;
            tyres = tyres.WithValue(0, 2, (byte)CurrentTyres);
            tyres = tyres.WithValue(2, 2, (byte)NextTyres);
            tyres = tyres.WithValue(4, 2, (byte)DrivingStyle);
            tyres = tyres.WithValue(6, 2, (byte)PitState);
            writer.Write(tyres);

            byte raceStatus = 0;
            raceStatus = raceStatus.WithBit(0, ComponentBreakdown);     //is broken
            raceStatus = raceStatus.WithBit(1, FinishedRace);          //has finished race
            raceStatus = raceStatus.WithValue(2, 2, (byte)RetiredState);
            writer.Write(raceStatus);

            writer.Write(RaceRank);
        }

        /// <summary>
        /// Position and velocity are each two 2-byte values (8 bytes together).
        /// </summary>
        public static int GetMessageSizeBytes() => 1 + 1 + 2 + 4 + 4 + 1 + 1 + 1 + 1;
    }
};
