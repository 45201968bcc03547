/*
 * Fixes reliable UDPBase messages to protocol id UDPBase, and replaces the session version in
 * their header with udpBaseProtocolVersion.
 */
namespace Zalnovia.Core.UDP
{
	public abstract class UDPBaseReliableMessageBase : UDPReliableMessageBase
	{
		public sealed override int GetProtocolId()
		{
			return (int)ProtocolIds.UDPBase;
		}

		public override void CreateHeader(SessionInfo session)
		{
			base.CreateHeader(session);

			Header.version = UDPBaseMessageFactory.udpBaseProtocolVersion;
		}
	}
}
