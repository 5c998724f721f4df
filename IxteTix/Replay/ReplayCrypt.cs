using System;
using System.Security.Cryptography;
using System.Text;

namespace IxteTix.Replay
{
	/// <summary>
	/// The envelopes of the recorders' network protocol: the HTTPFS query (__Q_=) and the RDDNS
	/// messages.
	/// </summary>
	public class ReplayCrypt
	{
		/// <summary>
		/// Bytes 0-3 carry a random key (little-endian), then the text through ReplayCryptBlock. The
		/// recorder undoes it by applying ReplayCryptBlock again with the key from bytes 0-3.
		/// </summary>
		public static byte[] HTTPFSEncrypt(String plainText)
		{
			uint key = (uint)new Random().Next();
			byte[] outBuffer = new byte[4 + plainText.Length];
			BitConverter.GetBytes(key).CopyTo(outBuffer, 0);
			Array.Copy(Encoding.Default.GetBytes(plainText), 0, outBuffer, 4, plainText.Length);
			ReplayCryptBlock(ref outBuffer, key, plainText.Length, 4);
			return outBuffer;
		}

		public static byte[] RDDNSEncrypt(String plainText)
		{
			MD5 md5Hasher = new MD5CryptoServiceProvider();
			byte[] staticrndS4 = new byte[64]; // placeholder for the 64-byte RDDNS static key
			Random rnd = new Random();
			ulong rndKey = 0;
			ulong rndKey2 = 0;
			ulong time = 0;
			// Output layout: bytes 0-7 carry the scrambled random key, 8-23 the MD5 check value,
			// 24-27 the sanity number, 28-31 the low four bytes of Unix time, then the payload.
			// For a 10-character payload the buffer is 42 bytes.
			byte[] outBuffer = new byte[32 + plainText.Length];
			byte[] tmp_key = new byte[outBuffer.Length - 24 + staticrndS4.Length];

			rndKey = (ulong)rnd.Next();
			rndKey2 = (ulong)rnd.Next();

			DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			time = (ulong)((DateTime.Now.Ticks - epoch.Ticks) / TimeSpan.TicksPerSecond);


			// The key is masked only while its bytes are written out, then unmasked again so the
			// block cipher below runs with the plain random key.
			rndKey ^= 3406540615;

			outBuffer[0] = BitConverter.GetBytes(rndKey2)[3];
			outBuffer[1] = BitConverter.GetBytes(rndKey)[1];
			outBuffer[2] = BitConverter.GetBytes(rndKey)[3];
			outBuffer[3] = BitConverter.GetBytes(rndKey2)[2];
			outBuffer[4] = BitConverter.GetBytes(rndKey)[2];
			outBuffer[5] = BitConverter.GetBytes(rndKey2)[1];
			outBuffer[6] = BitConverter.GetBytes(rndKey2)[0];
			outBuffer[7] = BitConverter.GetBytes(rndKey)[0];

			rndKey ^= 3406540615;

			// Written low byte first so the reader's little-endian ToUInt32 yields 0xA9DFFF42.
			outBuffer[24] = 0x42;
			outBuffer[25] = 0xFF;
			outBuffer[26] = 0xDF;
			outBuffer[27] = 0xA9;




			
			outBuffer[28] = BitConverter.GetBytes(time)[0];
			outBuffer[29] = BitConverter.GetBytes(time)[1];
			outBuffer[30] = BitConverter.GetBytes(time)[2];
			outBuffer[31] = BitConverter.GetBytes(time)[3];


			// Copies plainText.Length bytes, which matches the encoded length only when every
			// character encodes to a single byte.
			Array.Copy(Encoding.Default.GetBytes(plainText), 0, outBuffer, 32, plainText.Length);

			// Everything from offset 24 on is enciphered, including the sanity number and time,
			// before the check value is computed over it.
			ReplayCryptBlock(ref outBuffer, rndKey, outBuffer.Length - 24, 24);

			Array.Copy(outBuffer, 24, tmp_key, 0, outBuffer.Length - 24);
			Array.Copy(staticrndS4, 0, tmp_key, outBuffer.Length - 24, staticrndS4.Length);

			// The check value covers the enciphered bytes from offset 24 followed by the static
			// key, so it must be computed after ReplayCryptBlock and written to bytes 8-23 last.
			byte[] hash = md5Hasher.ComputeHash(tmp_key);
			Array.Copy(hash, 0, outBuffer, 8, 16);

			return outBuffer;
		}

		//
		// This function takes an array of encrypted data received by RDDNS and decrypts, verifies and 
		// returns it.
		//
		public static byte[] RDDNSDecrypt(byte[] cryptoText)
		{
			MD5 md5Hasher = new MD5CryptoServiceProvider();
			byte[] staticrndS4 = new byte[64]; // placeholder for the 64-byte RDDNS static key
			byte[] clientid = new byte[16];
			byte[] tmp_key = new byte[4];
			ulong key = 0;
			byte[] sanity_num = new byte[4];
			byte[] systime = new byte[4];
			byte[] orig_length = new byte[cryptoText.Length - 24 + staticrndS4.Length];



			Array.Copy(cryptoText, 8, clientid, 0, 16);

			// Key bytes are gathered in the same scrambled order RDDNSEncrypt writes them, and the
			// same mask is removed.
			tmp_key[0] = cryptoText[7];
			tmp_key[1] = cryptoText[1];
			tmp_key[2] = cryptoText[4];
			tmp_key[3] = cryptoText[2];

			key = BitConverter.ToUInt32(tmp_key, 0);

			key ^= 3406540615;
			systime[0] = cryptoText[6];
			systime[1] = cryptoText[5];
			systime[2] = cryptoText[3];
			systime[3] = cryptoText[0];

			Array.Copy(cryptoText, 24, orig_length, 0, cryptoText.Length - 24);
			Array.Copy(staticrndS4, 0, orig_length, cryptoText.Length - 24, staticrndS4.Length);

			// The checksum is verified on the still-enciphered data; only after it matches is the
			// block deciphered.
			byte[] hash = md5Hasher.ComputeHash(orig_length);

			if(!FileStuff.ByteArrayToHexString(hash).Equals(FileStuff.ByteArrayToHexString(clientid)))
			{
				IxteTixService.IxteTixLogger.Log(string.Format("[RDDNS] Bad checksum (Computed: {0}) (Expected: {1})",FileStuff.ByteArrayToHexString(hash), FileStuff.ByteArrayToHexString(clientid)));
				return null;
			}

			ReplayCryptBlock(ref cryptoText, key, cryptoText.Length - 24, 24);

			Array.Copy(cryptoText, 24, sanity_num, 0, 4);

			// A wrong sanity number after deciphering means a wrong key or corrupted data; null is
			// returned and the caller's string conversion then throws into the error path.
			if(BitConverter.ToUInt32(sanity_num, 0) != 0xA9DFFF42)
			{
				IxteTixService.IxteTixLogger.Log(string.Format("[RDDNS] Bad sanity number in decrypted data ({1} != {2}) {0}", FileStuff.ByteArrayToHexString(sanity_num), BitConverter.ToInt32(sanity_num, 0), 0x42FFDFA9));
				return null;
			}

			// Bytes 24-31 (sanity number and time) are dropped; only the payload is returned.
			byte[] value = new byte[cryptoText.Length - 32];
			
			Array.Copy(cryptoText, 32, value, 0, cryptoText.Length - 32);

			return value;
		}

		/// <summary>
		/// XORs length bytes from offset with a keystream drawn from the 32-bit key, in place; a
		/// second call with the same key restores the data.
		/// </summary>
		public static void ReplayCryptBlock(ref byte[] data, ulong key, int length, int offset)
		{
			uint state = (uint)key;
			for (int i = offset; i < offset + length; i++)
			{
				state = state * 1103515245 + 12345;
				data[i] ^= (byte)(state >> 16);
			}
		}
	}
}
