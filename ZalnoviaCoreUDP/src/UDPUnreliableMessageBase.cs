/*
 * Marks messages unreliable: TrackSent never stores them for retry, and by default their headers
 * carry a zero-filled proof.
 */
namespace Zalnovia.Core.UDP
{
	public abstract class UDPUnreliableMessageBase : UDPMessageBase
	{
		public sealed override bool ShouldRetry()
		{
			return false;
		}

		public sealed override UDPMessageBaseType GetUDPMessageType()
		{
			return UDPMessageBaseType.Unreliable;
		}

		public override bool RequiresProofOfIdentity()
		{
			return false;
		}
	}
}
