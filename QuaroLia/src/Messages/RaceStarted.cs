/*
 * Reliable race-start signal with no payload: Serialize and Deserialize do nothing and the size is
 * zero.
 */
using Zalnovia.Core.UDP;

namespace QuaroLia.Messages {

	public class RaceStarted : UDPReliableMessageBase {

		public override int GetMessagePayloadType() {
			return (int)F1MessageTypes.RaceStarted;
		}
		public override int GetProtocolId() {
			return F1UDPMessageFactory.c_ProtocolVersion;
		}
		public override void Serialize(ByteWriter writer) {}
		public override void Deserialize(ByteArrayReader reader) {}
		public override int GetMessageSizeBytes() {
			return 0;
		}
	}
}
