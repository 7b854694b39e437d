namespace ModbusTool.Models
{
	/// <summary>
	/// Reorders the four bytes of a byte array that begin at index, in place, and returns the same
	/// array.
	/// </summary>
	public static class ByteOrderExtensions
	{
		// Swaps the two bytes of each 16-bit word.
		public static byte[] ByteOrder2143(this byte[] data, int index = 0)
		{
			(data[index], data[index + 1], data[index + 2], data[index + 3]) = (data[index + 1], data[index], data[index + 3], data[index + 2]);
			return data;
		}

		// Reverses the four bytes.
		public static byte[] ByteOrder4321(this byte[] data, int index = 0)
		{
			Array.Reverse(data, index, 4);
			return data;
		}

		// Swaps the two 16-bit words.
		public static byte[] ByteOrder3412(this byte[] data, int index = 0)
		{
			(data[index], data[index + 1], data[index + 2], data[index + 3]) = (data[index + 2], data[index + 3], data[index], data[index + 1]);
			return data;
		}
	}
}
