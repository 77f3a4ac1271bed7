namespace FenteFen
{
	/// <summary>
	/// A byte stream cipher keyed by one running byte. Bytes are taken as the integers 1..256
	/// mod 257 (byte b stands for b + 1), a group under multiplication since 257 is prime.
	/// </summary>
	public abstract class BaseCrypto
	{
		protected byte currentKey;

		protected BaseCrypto(byte[] key)
		{
			foreach (byte k in key)
			{
				currentKey = Multiply257((byte)(currentKey + k), k);
			}
		}

		/// <summary> Runs DoByte over count bytes of the buffer, in place. </summary>
		public void DoBytes(byte[] buffer, int offset, int count)
		{
			for (int i = offset; i < offset + count; i++)
			{
				buffer[i] = DoByte(buffer[i]);
			}
		}

		protected abstract byte DoByte(byte b);

		protected static byte Multiply257(byte a, byte b)
		{
			return (byte)((a + 1) * (b + 1) % 257 - 1);
		}

		/// <summary> The inverse of b in the group: (b + 1) to the power 255, mod 257. </summary>
		protected static byte Complement257(byte b)
		{
			int result = 1;
			int power = b + 1;
			for (int exponent = 255; exponent > 0; exponent >>= 1)
			{
				if ((exponent & 1) != 0)
				{
					result = result * power % 257;
				}
				power = power * power % 257;
			}
			return (byte)(result - 1);
		}
	}
}
