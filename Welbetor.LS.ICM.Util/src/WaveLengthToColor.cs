/*
 * Maps a wavelength in nanometres to an opaque RGB color by linear ramps across six bands, then
 * dims both ends of the visible range. The clamped variant keeps every result at full brightness.
 */
using System;
using System.Windows.Media;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// 光の波長から表示色を作る
    /// </summary>
    public static class WaveLengthToColor
    {
        /// <summary>
        /// 波長[nm]の見える色。380～780nm を紫・青・シアン・緑・黄・赤に割り振り、両端は暗くする
        /// (例: 530nm は緑、700nm は赤)。範囲の外は黒。
        /// </summary>
        public static Color GetColorFromWavelength(int wavelength)
        {
            double r = 0, g = 0, b = 0;
            if (wavelength >= 380 && wavelength < 440)
            {
                // Red falls from 1 at 380nm to 0 at 440nm while blue stays full; for example,
                // 410nm gives r = 30/60 = 0.5.
                r = (440.0 - wavelength) / (440 - 380);
                b = 1;
            }
            else if (wavelength >= 440 && wavelength < 490)
            {
                g = (wavelength - 440.0) / (490 - 440);
                b = 1;
            }
            else if (wavelength >= 490 && wavelength < 510)
            {
                g = 1;
                b = (510.0 - wavelength) / (510 - 490);
            }
            else if (wavelength >= 510 && wavelength < 580)
            {
                r = (wavelength - 510.0) / (580 - 510);
                g = 1;
            }
            else if (wavelength >= 580 && wavelength < 645)
            {
                r = 1;
                g = (645.0 - wavelength) / (645 - 580);
            }
            else if (wavelength >= 645 && wavelength <= 780)
            {
                r = 1;
            }

            // 見え方が弱くなる両端を暗くする
            double factor = wavelength < 380 || wavelength > 780 ? 0
                : wavelength < 420 ? 0.3 + 0.7 * (wavelength - 380) / (420 - 380)
                : wavelength > 700 ? 0.3 + 0.7 * (780 - wavelength) / (780 - 700)
                : 1;
            // The factor scales all three channels. For example, 760nm gives 0.3 + 0.7*20/80 =
            // 0.475, so red becomes ToByte(0.475) = 121. Outside 380–780 the factor is 0, which
            // gives opaque black.
            return Color.FromArgb(255, ToByte(r * factor), ToByte(g * factor), ToByte(b * factor));
        }

        /// <summary>
        /// 波長[nm]の色。見える範囲の外(近赤外など)や暗くなる両端の波長は、明るく見える範囲(420～700nm)の
        /// 端の色にする(例: 750nm は 700nm の赤、350nm は 420nm の紫)。
        /// </summary>
        public static Color GetColorFromWavelengthLimit(int wavelength)
        {
            // Both clamp bounds sit inside the span where the factor is 1, so every input, even
            // one far outside 380–780, gets a bright, non-black color.
            return GetColorFromWavelength(Math.Min(700, Math.Max(420, wavelength)));
        }

        private static byte ToByte(double value)
        {
            // The value is always within 0–1 here, so the result fits 0–255; Math.Round rounds
            // exact halves to even.
            return (byte)Math.Round(255 * value);
        }
    }
}
