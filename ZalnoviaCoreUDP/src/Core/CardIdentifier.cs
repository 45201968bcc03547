using System;
using Zalnovia.Core.UDP;

namespace Zalnovia.Core
{
	/// <summary>
	/// Names one card a player owns: its Guid and its level, 17 bytes on the wire.
	/// </summary>
	[Serializable]
	public struct CardIdentifier
	{
		public Guid Id;
		public byte Level;

		/// <summary>
		/// Levels are stored from 1; the copy has them from 0.
		/// </summary>
		public CardIdentifier WithZeroIndexedLevel()
		{
			return new CardIdentifier { Id = Id, Level = Level > 0 ? (byte)(Level - 1) : (byte)0 };
		}

		public byte[] ToByteArray()
		{
			byte[] bytes = new byte[17];
			Array.Copy(Id.ToByteArray(), bytes, 16);
			bytes[16] = Level;
			return bytes;
		}

		public void Serialize(ByteWriter writer)
		{
			writer.Write(Id);
			writer.Write(Level);
		}

		public static CardIdentifier Deserialize(ByteArrayReader reader)
		{
			return new CardIdentifier { Id = new Guid(reader.ReadBytes(16)), Level = reader.ReadByte() };
		}
	}
}
