/*
 * Holds public packet totals and per-second request rates; ToString prints only the sent, received
 * and lost totals, each on its own line.
 */
namespace Zalnovia.Core.UDP
{
	public class NetworkStats
	{
		public int totalPacketsSent;
		public int totalPacketsRecivied;
		public int totalPacketsLost;
		public float runningTotalAlpha = 0.1f;
		public float sentRequestsPerSecond;
		public float receivedRequestsPerSecond;

		public override string ToString()
		{
			return "\nSent : " + totalPacketsSent + "\nReceived : " + totalPacketsRecivied + "\nLost : " + totalPacketsLost;
		}
	}
}
