/*
 * Lists the UDPBase message types and maps a type number to a new message that reads its own
 * payload from the reader.
 */
namespace Zalnovia.Core.UDP
{
	public enum UDPBaseMessageTypes
	{
		Ping = 0,
		Close = 1,
		MakeConnection = 2,
		Redirect = 3,
		ForceQuit = 4,
		SetPacketDrop = 5,
        AdjustRateMessage = 6
	}

	public class UDPBaseMessageFactory : UDPMessageFactory
	{
		/// <summary>
		/// Written into the header version of every UDPBase message by its CreateHeader override.
		/// </summary>
		public static byte udpBaseProtocolVersion = 1;
		public int GetProtocolVersion()
		{
			return UDPBaseMessageFactory.udpBaseProtocolVersion;
		}

		/// <summary>
		/// Close, ForceQuit, SetPacketDrop and any unknown number return null, so callers must
		/// handle a null message.
		/// </summary>
		public static UDPMessageBase StaticDeserializeMessage(int messageType, ByteArrayReader reader)
		{
			switch (messageType)
			{
				case (int)UDPBaseMessageTypes.Ping:
					return new UDPBasePingMessage(reader);
				case (int)UDPBaseMessageTypes.MakeConnection:
					return new UDPBaseMakeConnectionMessage(reader);
				case (int)UDPBaseMessageTypes.Redirect:
					return new UDPBaseRedirectMessage(reader);
				case (int)UDPBaseMessageTypes.AdjustRateMessage:
					return new UDPBaseAdjustRateMessage(reader);
			}
			return null;
		}

		public UDPMessageBase DeserializeMessage(int messageType, ByteArrayReader reader)
		{
			return StaticDeserializeMessage(messageType, reader);
		}


	}
}
