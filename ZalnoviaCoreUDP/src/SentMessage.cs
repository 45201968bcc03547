namespace Zalnovia.Core.UDP
{
	/// <summary>
	/// A reliable message waiting for its ack, with the time it was last sent.
	/// </summary>
	public class SentMessage
	{
		public long timeSent;
		public UDPMessageBase message;

		public SentMessage(long timeSent, UDPMessageBase message)
		{
			this.timeSent = timeSent;
			this.message = message;
		}
	}
}
