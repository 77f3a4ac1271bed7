/*
 * Encrypts byte by byte, and each input and output byte feed the next currentKey, so byte order
 * matters.
 */
namespace FenteFen
{
	public class SimpleEncryptor : BaseCrypto
	{
		public SimpleEncryptor(byte[] key) : base(key)
		{ }

		protected override byte DoByte(byte b)
		{
			byte outByte = Multiply257((byte)(b + currentKey), currentKey);
			currentKey = Multiply257((byte)(b + outByte), currentKey);
			return outByte;
		}
	}
}
