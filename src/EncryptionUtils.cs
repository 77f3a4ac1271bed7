/*
 * Fills an array from the platform's cryptographic random generator. With addByte, the array is
 * one byte longer and its first byte holds the length; for example, length 4 gives 5 bytes
 * starting with 4, hence the 255 cap.
 */
using System;
using System.Security.Cryptography;

namespace FenteFen
{
    public class EncryptionUtils
    {
        public static byte[] GetRandomBytes( int length, bool addByte )
        {
            if (addByte && length>255)
            {
                throw new ArgumentException("Length must be 1 byte <256");
            }
            byte[] result = new byte[length + (addByte ? 1 : 0)];

            if (addByte)
            {
                result[ 0 ] = (byte)(length);
            }

            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(result, addByte ? 1 : 0, length);
            }

            return result;
        }
    }
}
