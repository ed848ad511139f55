/*
 * Burns digits and letters into a 16-bit row-major image, using a bitmap font built once from a
 * hex table. Each character fills a cell of 6 by 8 font dots, and each dot is a Scale by Scale
 * square. The glyph sits in the top-left 5 by 7 dots, and the remaining dots are spacing.
 */
using System;
using System.Collections.Generic;

namespace Welbetor.LS.ICM.ImageLib.ImageProcessingLib
{
    /// <summary>
    /// 画像に英数字の文字列を焼き付ける(5x7 ドットの字形を、ビニングに応じた倍率で描く).
    /// 文字の画素は最大輝度、字間と背景は最小輝度で塗る. 字形の無い文字は空白になる.
    /// </summary>
    public class AsciiTextImage
    {
        private const string Characters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        // 1 文字 7 行、各行の下位 5 ビットが左から右のドット.
        private const string Glyphs =
            "0E11131519110E" + "040C040404040E" + "0E11010204081F" + "1F02040201110E" + "02060A121F0202" +
            "1F101E0101110E" + "0608101E11110E" + "1F010204080808" + "0E11110E11110E" + "0E11110F01020C" +
            "0E1111111F1111" + "1E11111E11111E" + "0E11101010110E" + "1C12111111121C" + "1F10101E10101F" +
            "1F10101E101010" + "0E11101711110F" + "1111111F111111" + "0E04040404040E" + "0702020202120C" +
            "11121418141211" + "1010101010101F" + "111B1515111111" + "11111915131111" + "0E11111111110E" +
            "1E11111E101010" + "0E11111115120D" + "1E11111E141211" + "0F10100E01011E" + "1F040404040404" +
            "1111111111110E" + "11111111110A04" + "1111111515150A" + "11110A040A1111" + "1111110A040404" +
            "1F01020408101F";

        /// <summary>
        /// Built once, when the type is first used, and shared by every instance; its keys are the
        /// characters of Characters.
        /// </summary>
        private static readonly Dictionary<char, byte[]> font = CreateFont();

        public AsciiTextImage(int binning)
        {
            this.Binning = binning;
            // Lower binning gives larger dots: binning 1 gives Scale 4, binning 2 gives 2, and
            // binning 3 and above give 1. A binning under 1 counts as 1, so it gives 4.
            this.Scale = Math.Max(1, 4 / Math.Max(1, binning));
        }

        public int Binning { get; }

        /// <summary>1 ドットの大きさ[pixel]</summary>
        public int Scale { get; }

        /// <summary>1 行の高さ(字形 7 ドットと行間 1 ドット)[pixel]</summary>
        public int AsciiImgHeight => 8 * this.Scale;

        /// <summary>1 文字の幅(字形 5 ドットと字間 1 ドット)[pixel]</summary>
        public int AsciiImgWidth => 6 * this.Scale;

        /// <summary>
        /// 左上 (left, top) から文字列を描く. 画像の外にはみ出す部分は描かない.
        /// </summary>
        public void DrawText(int left, int top, ushort[] data, int width, string text, ushort min, ushort max)
        {
            // The image height is taken from the array length, so data must hold whole rows of
            // width pixels.
            int height = data.Length / width;
            for (int i = 0; i < text.Length; i++)
            {
                byte[] glyph;
                // Lower-case letters share the upper-case glyphs. A character without a glyph
                // leaves glyph null, and its whole cell is painted min.
                font.TryGetValue(char.ToUpperInvariant(text[i]), out glyph);
                for (int y = 0; y < this.AsciiImgHeight; y++)
                {
                    int py = top + y;
                    if (py < 0 || py >= height)
                    {
                        continue;
                    }
                    int row = y / this.Scale;
                    for (int x = 0; x < this.AsciiImgWidth; x++)
                    {
                        // Character i starts AsciiImgWidth * i pixels to the right of left.
                        int px = left + i * this.AsciiImgWidth + x;
                        if (px < 0 || px >= width)
                        {
                            continue;
                        }
                        int column = x / this.Scale;
                        // Font column 0 is bit 4 of the row byte, so a row byte with bits 4 and 0
                        // set lights columns 0 and 4. Row 7 and column 5 lie outside the glyph and
                        // are painted as spacing.
                        bool dot = glyph != null && row < 7 && column < 5 && ((glyph[row] >> (4 - column)) & 1) == 1;
                        data[py * width + px] = dot ? max : min;
                    }
                }
            }
        }

        private static Dictionary<char, byte[]> CreateFont()
        {
            var ret = new Dictionary<char, byte[]>();
            for (int c = 0; c < Characters.Length; c++)
            {
                var rows = new byte[7];
                for (int r = 0; r < 7; r++)
                {
                    // Each character takes 14 hex digits, two per row, so row r of character c
                    // starts at c * 14 + r * 2.
                    rows[r] = Convert.ToByte(Glyphs.Substring(c * 14 + r * 2, 2), 16);
                }
                ret.Add(Characters[c], rows);
            }
            return ret;
        }
    }
}
