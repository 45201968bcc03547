namespace Zalnovia.Core.UDP
{
	public static class ByteHelpers
	{
		public static uint Bitcount(uint value)
		{
			uint count = 0;
			while (value != 0)
			{
				count += value & 1;
				value >>= 1;
			}
			return count;
		}

		public static bool IsBitSet(this byte value, int bit)
		{
			return (value & (1 << bit)) != 0;
		}

		public static byte WithBit(this byte value, int bit, bool set = true)
		{
			return set ? (byte)(value | (1 << bit)) : (byte)(value & ~(1 << bit));
		}

		/// <summary>
		/// The value of count bits starting at bit offset.
		/// </summary>
		public static byte ReadValue(this byte value, int offset, int count)
		{
			return (byte)((value >> offset) & ((1 << count) - 1));
		}

		/// <summary>
		/// Replaces count bits starting at bit offset with the low bits of bits.
		/// </summary>
		public static byte WithValue(this byte value, int offset, int count, byte bits)
		{
			int mask = ((1 << count) - 1) << offset;
			return (byte)((value & ~mask) | ((bits << offset) & mask));
		}
	}
}
