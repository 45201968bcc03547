/*
 * Writes and reads the header that leads each datagram, 42 bytes in all: three single bytes, a
 * 2-byte player id, 8 server id bytes, a session byte, three 4-byte fields and 16 proof bytes.
 * DeSerialize must read in Serialize's order, and a shorter datagram makes the reader throw
 * IndexOutOfRangeException.
 */
using System.Text;

namespace Zalnovia.Core.UDP
{
	/// <summary>
	/// Precedes every message payload on the wire, in the field order below.
	/// </summary>
	public class ZalnoviaUDPProtocolHeader
	{
		public const int ServerIdLength = 8;
		public const int ProofLength = 16;

		public byte protocolId;
		public byte version;
		public byte messageType;
		public ushort playerId;
		public char[] serverId;
		public byte sessionID;
		public uint sequence;
		public uint ackSequence;
		public uint ackHistory;
		public byte[] proof = new byte[ProofLength];

		public void Serialize(ByteWriter writer)
		{
			writer.Write(protocolId);
			writer.Write(version);
			writer.Write(messageType);
			writer.Write(playerId);
			// An id longer than ServerIdLength is cut and a shorter one zero-padded, and
			// ReadString trims that padding off again.
			writer.WriteFixed(serverId == null ? "" : new string(serverId), ServerIdLength, Encoding.ASCII);
			writer.Write(sessionID);
			writer.Write(sequence);
			writer.Write(ackSequence);
			writer.Write(ackHistory);
			writer.Write(proof);
		}

		public void DeSerialize(ByteArrayReader reader)
		{
			protocolId = reader.ReadByte();
			version = reader.ReadByte();
			messageType = reader.ReadByte();
			playerId = reader.ReadUInt16();
			serverId = reader.ReadString(ServerIdLength).ToCharArray();
			sessionID = reader.ReadByte();
			sequence = reader.ReadUInt32();
			ackSequence = reader.ReadUInt32();
			ackHistory = reader.ReadUInt32();
			proof = reader.ReadBytes(ProofLength);
		}
	}
}
