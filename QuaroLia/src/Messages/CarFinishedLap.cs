/*
 * Reliable message announcing that a car has finished a lap: a float lap time followed by a
 * one-byte car index, five bytes in all.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages {

	public class CarFinishedLap : UDPReliableMessageBase {

		public CarFinishedLap(int carIndex, float lapTime) {

			// Indices above 255 wrap, since only one byte is kept.
			m_carIndex = (byte)carIndex;
			LapTime = lapTime;
		}
		public CarFinishedLap(ByteArrayReader reader){ Deserialize(reader); }

		public float LapTime;
		public byte m_carIndex;
		public override int GetProtocolId() {
			return F1UDPMessageFactory.c_ProtocolVersion;
		}
		public override int GetMessagePayloadType() {
			return (int)F1MessageTypes.CarHasFinishedLap;
		}
		public override void Serialize(ByteWriter writer) {
			// Deserialize reads the fields back in this same order.
			writer.Write(LapTime);
			writer.Write(m_carIndex);
		}
		public override void Deserialize(ByteArrayReader reader) {
			LapTime = reader.ReadFloat();
			m_carIndex = reader.ReadByte();
		}
		public override int GetMessageSizeBytes() {
			return sizeof(float) + sizeof(byte);
		}
	}
}
