// The game's text cipher for its config and save files (the encrypted JsonUtils load/save paths), built on .NET's AES.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Princess.Persistence
{
	/// <summary>
	/// Encrypts text to base64 and back with a key string.
	/// Format: base64( IV (16 bytes) | AES-256-CBC, PKCS7 padding, of the UTF-8 text | HMAC-SHA256
	/// (32 bytes) of IV and ciphertext ). The AES key is SHA-256 of the UTF-8 key string; the MAC
	/// key is SHA-256 of the UTF-8 bytes of "hmac:" followed by the key string. The IV is random,
	/// so the same text encrypts differently each time. Decrypt never throws: a null input, bad
	/// base64, a wrong key or altered data all give null, which the callers treat as "unable to
	/// decrypt".
	/// </summary>
	public static class AesCipher
	{
		private const int IvSize = 16;

		private const int MacSize = 32;

		/// <summary>
		/// Encrypts plain (null is taken as empty) with key and returns the base64 text.
		/// A null key throws ArgumentNullException.
		/// </summary>
		public static string Encrypt(string plain, string key)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			byte[] plainBytes = Encoding.UTF8.GetBytes(plain ?? string.Empty);
			using (Aes aes = CreateAes(key))
			{
				aes.GenerateIV();
				byte[] iv = aes.IV;
				byte[] cipherBytes;
				using (ICryptoTransform encryptor = aes.CreateEncryptor())
				{
					cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
				}
				byte[] result = new byte[IvSize + cipherBytes.Length + MacSize];
				Buffer.BlockCopy(iv, 0, result, 0, IvSize);
				Buffer.BlockCopy(cipherBytes, 0, result, IvSize, cipherBytes.Length);
				byte[] mac = ComputeMac(key, result, IvSize + cipherBytes.Length);
				Buffer.BlockCopy(mac, 0, result, IvSize + cipherBytes.Length, MacSize);
				return Convert.ToBase64String(result);
			}
		}

		/// <summary>
		/// Decrypts base64 text made by Encrypt with the same key. Returns null when the text or
		/// key is null, the text is not base64 of this format, or the key does not match.
		/// </summary>
		public static string Decrypt(string cipherText, string key)
		{
			if (cipherText == null || key == null)
			{
				return null;
			}
			byte[] data;
			try
			{
				data = Convert.FromBase64String(cipherText.Trim());
			}
			catch (FormatException)
			{
				return null;
			}
			int cipherLength = data.Length - IvSize - MacSize;
			if (cipherLength <= 0 || cipherLength % IvSize != 0)
			{
				return null;
			}
			byte[] expectedMac = ComputeMac(key, data, IvSize + cipherLength);
			if (!FixedTimeEquals(expectedMac, data, IvSize + cipherLength))
			{
				return null;
			}
			try
			{
				using (Aes aes = CreateAes(key))
				{
					byte[] iv = new byte[IvSize];
					Buffer.BlockCopy(data, 0, iv, 0, IvSize);
					aes.IV = iv;
					using (ICryptoTransform decryptor = aes.CreateDecryptor())
					{
						byte[] plainBytes = decryptor.TransformFinalBlock(data, IvSize, cipherLength);
						return new UTF8Encoding(false, true).GetString(plainBytes);
					}
				}
			}
			catch (CryptographicException)
			{
				return null;
			}
			catch (ArgumentException)
			{
				return null;
			}
		}

		private static Aes CreateAes(string key)
		{
			Aes aes = Aes.Create();
			aes.KeySize = 256;
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;
			using (SHA256 sha = SHA256.Create())
			{
				aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
			}
			return aes;
		}

		private static byte[] ComputeMac(string key, byte[] data, int count)
		{
			byte[] macKey;
			using (SHA256 sha = SHA256.Create())
			{
				macKey = sha.ComputeHash(Encoding.UTF8.GetBytes("hmac:" + key));
			}
			using (HMACSHA256 hmac = new HMACSHA256(macKey))
			{
				return hmac.ComputeHash(data, 0, count);
			}
		}

		private static bool FixedTimeEquals(byte[] expected, byte[] data, int offset)
		{
			int diff = 0;
			for (int i = 0; i < expected.Length; i++)
			{
				diff |= expected[i] ^ data[offset + i];
			}
			return diff == 0;
		}
	}
}
