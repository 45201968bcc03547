/*
 * Marks messages reliable: ShouldRetry returns true, so TrackSent keeps them until they are acked,
 * and by default their headers get a proof.
 */
namespace Zalnovia.Core.UDP
{
	public abstract class UDPReliableMessageBase : UDPMessageBase
	{
		public sealed override bool ShouldRetry()
		{
			return true;
		}

		public sealed override UDPMessageBaseType GetUDPMessageType()
		{
			return UDPMessageBaseType.Reliable;
		}

		public override bool RequiresProofOfIdentity()
		{
			return true;
		}
    }
}
