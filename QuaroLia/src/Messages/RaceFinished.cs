/*
 * Unreliable message naming the winner as one byte; serialization writes and reads only that byte,
 * so the message is exactly one byte long.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages {

	public class RaceFinished : UDPUnreliableMessageBase {

		public RaceFinished(byte winner) {
			Winner = winner;
		}
		public RaceFinished(ByteArrayReader reader){ Deserialize(reader); }
		public byte Winner;
		public override int GetMessagePayloadType() {
			return (int)F1MessageTypes.RaceFinished;
		}
		public override int GetProtocolId() {
			return F1UDPMessageFactory.c_ProtocolVersion;
		}
		public override void Serialize(ByteWriter writer) {
			writer.Write(Winner);
		}
		public override void Deserialize(ByteArrayReader reader) {
			Winner = reader.ReadByte();
		}
		public override int GetMessageSizeBytes() {
			return sizeof(byte);
		}
	}
}
