using System;

namespace Welbetor.LS.ICM.ImageLib.ImageProcessingLib
{
    /// <summary>
    /// 画素値を 8 ビットの表示値に変える表(LUT)を作る
    /// </summary>
    public class Gray8LUTMaker
    {
        private readonly int bitPerPixel;

        /// <param name="bitPerPixel">元の画素のビット数(表の大きさは 2 の bitPerPixel 乗)</param>
        public Gray8LUTMaker(int bitPerPixel)
        {
            this.bitPerPixel = bitPerPixel;
        }

        /// <summary>
        /// min 以下を 0、max 以上を 255 とし、その間を線形に割り当てる表を lut に作る
        /// (例: min 100、max 355 なら 100 + 128 は 128)
        /// </summary>
        public void GenLUT(ref byte[] lut, int min, int max)
        {
            int size = 1 << bitPerPixel;
            if (lut == null || lut.Length != size)
            {
                lut = new byte[size];
            }
            double range = Math.Max(1, max - min);
            for (int value = 0; value < size; value++)
            {
                double scaled = (value - min) * 255.0 / range;
                lut[value] = (byte)Math.Max(0, Math.Min(255, Math.Round(scaled)));
            }
        }
    }

    /// <summary>
    /// 画像の階調の変換
    /// </summary>
    public static class ContrastEnhancer
    {
        /// <summary>
        /// 16 ビットの画素を表 lut で 8 ビットにする
        /// </summary>
        public static byte[] Gray16ToGray8(ushort[] data, byte[] lut)
        {
            var result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                result[i] = lut[data[i]];
            }
            return result;
        }
    }
}
