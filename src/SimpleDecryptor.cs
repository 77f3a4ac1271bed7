/*
 * Decrypts one byte at a time and advances currentKey from the sum of the cipher and plain bytes,
 * the same sum SimpleEncryptor uses.
 */
namespace FenteFen
{
	public class SimpleDecryptor : BaseCrypto
	{
		public SimpleDecryptor(byte[] key) : base(key)
		{ }

		protected override byte DoByte(byte b)
		{
			byte outByte = (byte)(Multiply257(b, Complement257(currentKey)) - currentKey);
			currentKey = Multiply257((byte)(b + outByte), currentKey);
			return outByte;
		}
	}
}
