/*
 * Static helpers that convert text to and from Base64 and encrypt or decrypt strings with DES and
 * Triple DES, returning ciphertext as Base64. Keys and IVs are strings turned into bytes with
 * ASCII encoding, one byte per character. Each decrypt method expects the output of its matching
 * encrypt method with the same key and IV.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO;

namespace net.xBei.Security
{
	/// <summary>
	/// 常用的加密/解密包装类
	/// </summary>
	public sealed class EncryptUtils
	{
		/// <summary>
		/// base64加密
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		static public string Base64Encrypt(string input)
		{ return Base64Encrypt(input, Encoding.UTF8); }

		/// <summary>
		/// base64加密(用指定编码)
		/// </summary>
		/// <param name="input"></param>
		/// <param name="encode"></param>
		/// <returns></returns>
		static public string Base64Encrypt(string input, Encoding encode)
		{
			return Convert.ToBase64String(encode.GetBytes(input));
		}

		static public string Base64Encrypt(byte[] input)
		{
			return Convert.ToBase64String(input);
		}

		public static string Base64Decrypt(string input)
		{
			return Base64Decrypt(input, Encoding.UTF8);
		}
		
		public static byte[] Base64DecryptBuffer(string input)
		{
			return Convert.FromBase64String(input);
		}

		/// <summary>
		/// Decodes Base64 and writes each byte as two lowercase hex digits: "AQI=" gives bytes 1
		/// and 2, so "0102".
		/// </summary>
		public static string Base64ToHex(string input)
		{
			var buffer=Convert.FromBase64String(input);
			var sBuilder = new System.Text.StringBuilder(32);
			for (int i = 0; i < buffer.Length; i++)
			{
				sBuilder.Append(buffer[i].ToString("x2"));
			}
			return sBuilder.ToString();
		}
		public static string Base64Decrypt(string input, Encoding encode)
		{
			return encode.GetString(Convert.FromBase64String(input));
		}

	
		static public string DesEncrypt(string data, string key, string iv)
		{
			// DES needs an 8-byte key and IV, so key and iv must each be 8 ASCII characters; other
			// lengths make CreateEncryptor throw.
			byte[] keys = System.Text.Encoding.ASCII.GetBytes(key);
			byte[] ivs = System.Text.Encoding.ASCII.GetBytes(iv);
			using (DES des = DES.Create())
			{
				using (MemoryStream ms = new MemoryStream())
				{
					CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(keys, ivs), CryptoStreamMode.Write);
					using (StreamWriter sw = new StreamWriter(cs))
					{
						// The writer encodes the text as UTF-8; flushing it before FlushFinalBlock
						// writes the last padded block, and ms.ToArray still returns the bytes
						// after the writer has closed the streams.
						sw.Write(data);
						sw.Flush();
						cs.FlushFinalBlock();
						sw.Flush();
					}
					return Convert.ToBase64String(ms.ToArray());
				}
			}
		}

		static public string DesDecrypt(string data, string key, string iv)
		{
			byte[] keys = System.Text.Encoding.ASCII.GetBytes(key);
			byte[] ivs = System.Text.Encoding.ASCII.GetBytes(iv);
			byte[] encDataBytes;
			try
			{
				// Invalid Base64 yields an empty string, but a wrong key or damaged ciphertext can
				// throw from ReadToEnd instead.
				encDataBytes = System.Convert.FromBase64String(data);
			}
			catch
			{
				return string.Empty;
			}
			using (DES des = DES.Create())
			{
				MemoryStream ms = new MemoryStream(encDataBytes);
				CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(keys, ivs), CryptoStreamMode.Read);
				using (StreamReader sr = new StreamReader(cs))
				{
					return sr.ReadToEnd();
				}
			}
		}

		static public string Des3Encrypt(string data, string key)
		{
			using (TripleDES des = TripleDES.Create())
			{
				// The key must be 16 or 24 ASCII characters; encrypt and decrypt share CBC, PKCS7
				// padding and the same fixed 8-byte IV, so their outputs only round-trip with each
				// other.
				des.Key = System.Text.Encoding.ASCII.GetBytes(key);
				des.Mode = CipherMode.CBC;
				des.Padding = PaddingMode.PKCS7;
				des.IV = new byte[8];
				var ct = des.CreateEncryptor();
				var by = System.Text.Encoding.UTF8.GetBytes(data);
				return Convert.ToBase64String(ct.TransformFinalBlock(by, 0, by.Length));
			}
		}

		static public string Des3Decrypt(string data, string key)
		{
			using (TripleDES des = TripleDES.Create())
			{
				des.Key = System.Text.Encoding.ASCII.GetBytes(key);
				des.Mode = CipherMode.CBC;
				des.Padding = PaddingMode.PKCS7;
				des.IV = new byte[8];
				var ict = des.CreateDecryptor();
				string result = "";
				// Any failure inside, such as bad Base64 or wrong padding, returns an empty
				// string, indistinguishable from an empty plaintext; a key of bad length throws
				// earlier, outside the try.
				try
				{
					var by = Convert.FromBase64String(data);
					result = System.Text.Encoding.UTF8.GetString(ict.TransformFinalBlock(by, 0, by.Length));

				}
				catch (Exception)
				{
				}
				return result;

			}

		}
	}
}
