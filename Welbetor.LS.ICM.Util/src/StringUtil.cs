/*
 * Computes an int hash from a string's encoded bytes, in UTF-8 unless another Encoding is given.
 * Bytes are packed into 32-bit words that are XORed together. The result depends only on the
 * bytes, not on the process or the run.
 */
using System.Text;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// 文字列を扱うユーティリティクラス
    /// </summary>
    public class StringUtil
    {
        /// <summary>
        /// 文字列のハッシュ値を得る関数
        /// </summary>
        /// <param name="source">ハッシュ化する文字列</param>
        /// <returns>文字列のハッシュ値</returns>
        public static int GetHashCode(string source)
        {
            return GetHashCode(source, Encoding.UTF8);
        }

        /// <summary>
        /// 文字列のハッシュ値を得る関数
        /// </summary>
        /// <param name="source">ハッシュ化する文字列</param>
        /// <param name="encode">エンコード方式</param>
        /// <returns>文字列のハッシュ値</returns>
        /// <remarks>
        /// アルゴリズムはCELLアプリケーションと同様。
        /// 文字数が少ないと、ハッシュ値の偏りが大きくなるので注意。
        /// </remarks>
        public static int GetHashCode(string source, Encoding encode)
        {
            // A null string and an empty string both hash to 0.
            if (source == null || source.Length == 0)
            {
                return 0;
            }

            byte[] bytes = encode.GetBytes(source);

            int hash = 0;
            // The leading remainder bytes form the first word as if left-padded with zeros to four
            // bytes; for example, "AB" in UTF-8 is 0x41 0x42, which gives mod 2 and a hash of
            // 0x4142, with no full words after it.
            int mod = bytes.Length % 4; // shiftの都合上、先頭に「00」を入れた個数

            for (int i = 0; i < mod; i++)
            {
                // 先頭に「00」を入れて処理
                int append = bytes[i] << ((mod - 1 - i) * 8);
                hash = hash + append;
            }

            // The remaining length is a multiple of four, so i + 3 stays in range; each big-endian
            // word is XORed in, so for "ABCDE" the hash is 0x41 ^ 0x42434445 = 0x42434404.
            for (int i = mod; i < bytes.Length; i += 4)
            {
                int chip = (bytes[i + 0] << 24) +
                        (bytes[i + 1] << 16) +
                        (bytes[i + 2] << 8) +
                        (bytes[i + 3]);
                hash = hash ^ chip;
            }

            return hash;
        }
    }
}
