/*
 * Reliable UDPBase message carrying three millisecond values: a new send rate, a retry delay and a
 * timeout delay. Serialize and Deserialize use the same field order, so the 12-byte payload that
 * GetMessageSizeBytes reports round-trips only while both keep that order.
 */
namespace Zalnovia.Core.UDP
{
	public class UDPBaseAdjustRateMessage : UDPBaseReliableMessageBase
	{
		public uint newSendRateInMilliseconds;
		public uint newRetryDelayInMilliseconds;
		public uint newTimeoutDelayInMilliseconds;

		/// <summary>
		/// Reads all three values at once, starting from the reader's current position.
		/// </summary>
		public UDPBaseAdjustRateMessage(ByteArrayReader reader)
		{
			Deserialize(reader);
		}

		public UDPBaseAdjustRateMessage(uint newSendRateInMilliseconds, uint newRetryDelayInMilliseconds, uint newTimeoutDelayInMilliseconds)
		{
			this.newSendRateInMilliseconds = newSendRateInMilliseconds;
			this.newRetryDelayInMilliseconds = newRetryDelayInMilliseconds;
			this.newTimeoutDelayInMilliseconds = newTimeoutDelayInMilliseconds;
		}

		public override int GetMessagePayloadType()
		{
			return (int)UDPBaseMessageTypes.AdjustRateMessage;
		}

		public override void Serialize(ByteWriter writer)
		{
			writer.Write(newSendRateInMilliseconds);
			writer.Write(newRetryDelayInMilliseconds);
			writer.Write(newTimeoutDelayInMilliseconds);
		}

		public override void Deserialize(ByteArrayReader reader)
		{
			newSendRateInMilliseconds = reader.ReadUInt32();
			newRetryDelayInMilliseconds = reader.ReadUInt32();
			newTimeoutDelayInMilliseconds = reader.ReadUInt32();
		}

		public override int GetMessageSizeBytes()
		{
			return 3 * sizeof(uint);
		}
	}
}
