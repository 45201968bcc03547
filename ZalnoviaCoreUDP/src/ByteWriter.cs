using System;
using System.Text;

namespace Zalnovia.Core.UDP
{
	/// <summary>
	/// Writes values little-endian (as BitConverter does on the platforms the game runs on) into a
	/// growing buffer; Data holds Count valid bytes.
	/// </summary>
	public class ByteWriter
	{
		protected byte[] m_data;
		protected int m_offset;
		protected int m_count;

		public ByteWriter() : this(new byte[256], 0)
		{
		}

		protected ByteWriter(byte[] buffer, int offset)
		{
			m_data = buffer;
			m_offset = offset;
		}

		public byte[] Data
		{
			get { return m_data; }
		}

		/// <summary>
		/// Bytes written since construction or the last Reset, including the starting offset.
		/// </summary>
		public int Count
		{
			get { return m_offset + m_count; }
		}

		public void Reset()
		{
			m_count = 0;
		}

		private void ensure(int extra)
		{
			if (Count + extra <= m_data.Length)
			{
				return;
			}
			byte[] bigger = new byte[Math.Max(m_data.Length * 2, Count + extra)];
			Array.Copy(m_data, bigger, Count);
			m_data = bigger;
		}

		public void Write(byte[] bytes)
		{
			ensure(bytes.Length);
			Array.Copy(bytes, 0, m_data, Count, bytes.Length);
			m_count += bytes.Length;
		}

		public void Write(byte value)
		{
			ensure(1);
			m_data[Count] = value;
			m_count++;
		}

		public void Write(bool value)
		{
			Write((byte)(value ? 1 : 0));
		}

		public void Write(short value)
		{
			Write(BitConverter.GetBytes(value));
		}

		public void Write(ushort value)
		{
			Write(BitConverter.GetBytes(value));
		}

		public void Write(uint value)
		{
			Write(BitConverter.GetBytes(value));
		}

		public void Write(long value)
		{
			Write(BitConverter.GetBytes(value));
		}

		public void Write(float value)
		{
			Write(BitConverter.GetBytes(value));
		}

		public void Write(Guid value)
		{
			Write(value.ToByteArray());
		}

		/// <summary>
		/// A one-byte length, then the encoded bytes.
		/// </summary>
		public void Write(string value, Encoding encoding)
		{
			byte[] bytes = encoding.GetBytes(value ?? string.Empty);
			Write((byte)bytes.Length);
			Write(bytes);
		}

		/// <summary>
		/// Exactly length bytes: the encoded string cut or padded with zeros.
		/// </summary>
		public void WriteFixed(string value, int length, Encoding encoding)
		{
			byte[] bytes = new byte[length];
			byte[] encoded = encoding.GetBytes(value ?? string.Empty);
			Array.Copy(encoded, bytes, Math.Min(length, encoded.Length));
			Write(bytes);
		}
	}

	/// <summary>
	/// A ByteWriter over a buffer the caller owns, starting at offset.
	/// </summary>
	public class AndroidByteWriter : ByteWriter
	{
		public AndroidByteWriter(byte[] buffer, int offset) : base(buffer, offset)
		{
		}
	}
}
