using System.Text;
using IxteTix.Logger;
using IxteTix.Replay;
using Xunit;

namespace IxteTix.Tests
{
	public class ReplayCryptTests
	{
		public ReplayCryptTests()
		{
			// A refused message is logged; this logger writes nowhere.
			IxteTixService.IxteTixLogger = new FileLogger(null, false, false);
		}

		[Fact]
		public void RDDNSEnvelopeRoundTrip()
		{
			byte[] cipher = ReplayCrypt.RDDNSEncrypt("isn=0001-0002-0003");

			Assert.Equal(32 + 18, cipher.Length);
			Assert.Equal("isn=0001-0002-0003", Encoding.ASCII.GetString(ReplayCrypt.RDDNSDecrypt(cipher)));
		}

		// Byte 40 is payload (the checksum fails); byte 7 is part of the key, which the checksum does
		// not cover (the sanity value fails).
		[Theory]
		[InlineData(40)]
		[InlineData(7)]
		public void RDDNSDecryptRefusesDamagedMessage(int position)
		{
			byte[] cipher = ReplayCrypt.RDDNSEncrypt("isn=0001-0002-0003");
			cipher[position] ^= 0x01;

			Assert.Null(ReplayCrypt.RDDNSDecrypt(cipher));
		}

		[Fact]
		public void HTTPFSQueryUndoneWithItsKey()
		{
			byte[] query = ReplayCrypt.HTTPFSEncrypt("name=/Video");

			ReplayCrypt.ReplayCryptBlock(ref query, System.BitConverter.ToUInt32(query, 0), query.Length - 4, 4);
			Assert.Equal("name=/Video", Encoding.ASCII.GetString(query, 4, query.Length - 4));
		}
	}
}
