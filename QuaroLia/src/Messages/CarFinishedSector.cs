/*
 * Reliable message for a car crossing a sector boundary, sent as car index, sector and lap bytes
 * and then a float race time, seven bytes in total.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages {

	//Car has finished a sector
	public class CarFinishedSector : UDPReliableMessageBase {
		/// <summary>
		/// Each int is cut to a byte, so a lap of 256 would be sent as 0.
		/// </summary>
		public CarFinishedSector(int carIndex, int lap, int sector, float raceTime) {

			CarIndex = (byte)carIndex;
			this.Lap = (byte)lap;
			Sector = (byte)sector;
			RaceTime = raceTime;
		}
		public CarFinishedSector(ByteArrayReader reader){ Deserialize(reader); }

		public byte CarIndex;
		public byte Sector;
		public byte Lap;
		public float RaceTime;

		public override int GetMessagePayloadType() {
			return (int)F1MessageTypes.CarHasFinishedSector;
		}
		public override int GetProtocolId() {
			return F1UDPMessageFactory.c_ProtocolVersion;
		}
		public override void Serialize(ByteWriter writer) {
			// Sector goes before Lap here and in Deserialize, unlike the constructor's argument
			// order.
			writer.Write(CarIndex);
			writer.Write(Sector);
			writer.Write(Lap);
			writer.Write(RaceTime);
		}
		public override void Deserialize(ByteArrayReader reader) {
			CarIndex = reader.ReadByte();
			Sector = reader.ReadByte();
			Lap = reader.ReadByte();
			RaceTime = reader.ReadFloat();
		}
		public override int GetMessageSizeBytes() {
			return sizeof(byte) + sizeof(byte) + sizeof(byte) + sizeof(float);
		}
	}
}
