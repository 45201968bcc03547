using System;
using System.Text;

namespace Zalnovia.Core.UDP
{
	/// <summary>
	/// Reads what ByteWriter writes, from the first count bytes of a buffer.
	/// </summary>
	public class ByteArrayReader
	{
		private byte[] m_data;
		private int m_count;
		private int m_position;

		public void SetBytes(byte[] data, int count)
		{
			m_data = data;
			m_count = count;
			m_position = 0;
		}

		public int GetBytesLeft()
		{
			return m_count - m_position;
		}

		private int advance(int size)
		{
			if (size > GetBytesLeft())
			{
				throw new IndexOutOfRangeException("Read of " + size + " bytes with " + GetBytesLeft() + " left");
			}
			int start = m_position;
			m_position += size;
			return start;
		}

		public byte ReadByte()
		{
			return m_data[advance(1)];
		}

		public bool ReadBool()
		{
			return ReadByte() != 0;
		}

		public ushort ReadUInt16()
		{
			return BitConverter.ToUInt16(m_data, advance(sizeof(ushort)));
		}

		public uint ReadUInt32()
		{
			return BitConverter.ToUInt32(m_data, advance(sizeof(uint)));
		}

		public float ReadFloat()
		{
			return BitConverter.ToSingle(m_data, advance(sizeof(float)));
		}

		public byte[] ReadBytes(int count)
		{
			byte[] bytes = new byte[count];
			Array.Copy(m_data, advance(count), bytes, 0, count);
			return bytes;
		}

		/// <summary>
		/// Reads length ASCII bytes, as WriteFixed wrote them, without the zero padding.
		/// </summary>
		public string ReadString(int length)
		{
			return Encoding.ASCII.GetString(ReadBytes(length)).TrimEnd('\0');
		}
	}
}
