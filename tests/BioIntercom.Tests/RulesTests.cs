/*
 * Checks that the four CRC-32 bytes come out low byte first, and runs all tests one at a time
 * because sessions share static adapter and app state.
 */
using BioIntercom.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BioIntercom.Tests
{
    public class RulesTests
    {
        [Fact]
        public void Crc32OfTheCheckInputIsSentLowByteFirst()
        {
            // CRC-32 (IEEE) of "123456789" is 0xCBF43926.
            byte[] crc = BluetoothConn.CalculateCRC32(System.Text.Encoding.ASCII.GetBytes("123456789"));
            Assert.Equal(new byte[] { 0x26, 0x39, 0xF4, 0xCB }, crc);
        }
    }
}
