/*
 * Encrypts and decrypts text with Rijndael, deriving both key and IV from the key name and a fixed
 * salt, so any instance built with the same key name reproduces the same key and IV and can
 * decrypt what another encrypted. Clear text is turned into UTF-16 bytes before the cipher runs,
 * and cipher bytes travel as base64.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DG.Common.Utils.Encryption
{
	/// <summary>
	/// Symmetric (Rijndael) encryption of short texts, keyed by the string the caller gives
	/// (e.g. "Config" for encrypted e-info options). The cipher text is base64.
	/// </summary>
	public class RijndaelHelper
	{
		private static readonly byte[] _salt = { 0x53, 0x41, 0x4c, 0x54, 0x5f, 0x50, 0x4c, 0x41, 0x43, 0x45, 0x48, 0x4f, 0x4c };

		private readonly string _keyName;

		public RijndaelHelper(string sKeyName)
		{
			_keyName = sKeyName ?? "";
		}

		public string Encrypt(string sClear)
		{
			byte[] data = Transform(Encoding.Unicode.GetBytes(sClear ?? ""), true);
			return Convert.ToBase64String(data);
		}

		public string Decrypt(string sCipher)
		{
			// Null or empty cipher text gives "" without running the cipher.
			if (string.IsNullOrEmpty(sCipher))
				return "";
			byte[] data = Transform(Convert.FromBase64String(sCipher), false);
			return Encoding.Unicode.GetString(data);
		}

		private byte[] Transform(byte[] input, bool bEncrypt)
		{
			using (PasswordDeriveBytes pdb = new PasswordDeriveBytes(_keyName, _salt))
			using (Rijndael alg = Rijndael.Create())
			{
				// Key and IV come from one derivation stream in this order: the first 32 bytes are
				// the key and the next 16 the IV.
				alg.Key = pdb.GetBytes(32);
				alg.IV = pdb.GetBytes(16);
				using (MemoryStream ms = new MemoryStream())
				{
					using (CryptoStream cs = new CryptoStream(ms, bEncrypt ? alg.CreateEncryptor() : alg.CreateDecryptor(), CryptoStreamMode.Write))
						cs.Write(input, 0, input.Length);
					return ms.ToArray();
				}
			}
		}
	}
}
