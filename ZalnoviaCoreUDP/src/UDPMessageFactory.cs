/*
 * Turns a message type number and a reader into a message of one protocol.
 */
namespace Zalnovia.Core.UDP
{
	public interface UDPMessageFactory
	{
		int GetProtocolVersion();
		UDPMessageBase DeserializeMessage(int messageType, ByteArrayReader reader);
	}
}
