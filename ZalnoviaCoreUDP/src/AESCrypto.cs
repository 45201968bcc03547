using System.Security.Cryptography;

namespace Zalnovia.Core.UDP
{
	public static class AESCrypto
	{
		/// <summary>
		/// AES in CBC mode with PKCS7 padding; the key length picks AES-128, 192 or 256.
		/// </summary>
		public static byte[] AES_Encrypt(byte[] data, byte[] key, byte[] iv)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				return aes.EncryptCbc(data, iv, PaddingMode.PKCS7);
			}
		}
	}
}
