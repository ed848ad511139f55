/*
 * Pins StringUtil.GetHashCode: bytes are packed big-endian into 32-bit words and XORed together.
 */
using Welbetor.LS.ICM.Util;
using Xunit;

namespace ICM.Tests.Util
{
    public class StringUtilTests
    {
        /// <summary>
        /// Worked: 0x00000061 XOR 0x62636465 = 0x62636404, since only the low bytes 0x61 and 0x65
        /// overlap.
        /// </summary>
        [Fact]
        public void GetHashCode_LeadingBytesFormAWordPaddedWithZeroHighBytes()
        {
            // "abc": one word 00 61 62 63
            Assert.Equal(0x00616263, StringUtil.GetHashCode("abc"));
            // "abcde": 00 00 00 61 XOR 62 63 64 65
            Assert.Equal(0x62636404, StringUtil.GetHashCode("abcde"));
        }
    }
}
