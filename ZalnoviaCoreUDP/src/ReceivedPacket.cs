using System.Net;

namespace Zalnovia.Core.UDP
{
	/// <summary>
	/// One datagram as it came off the socket.
	/// </summary>
	public class ReceivedPacket
	{
		public byte[] data;
		public int length;
		public IPEndPoint remoteAddress;

		public ReceivedPacket(byte[] data, int length, IPEndPoint remoteAddress)
		{
			this.data = data;
			this.length = length;
			this.remoteAddress = remoteAddress;
		}
	}
}
