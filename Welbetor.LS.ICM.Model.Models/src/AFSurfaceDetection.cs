/*
 * Supplies the peak readout. Two replaceable delegates return a peak's position and intensity for
 * a given peak number, and QueryPeakInfo pairs them into one PeakInfo.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    using Welbetor.LS.ICM.Models.ModelData.Schema;
    using System;
    using FrameWorkService;

    public class AFSurfaceDetection
    {
        /// <summary>
        /// Nピーク受領モック用。
        /// </summary>
        public Func<int, int> ReadAFPeakPulse { get => readAFPeakPulse; set => readAFPeakPulse = value; }

        /// <summary>
        /// Nピーク検出強度受領モック用。
        /// </summary>
        public Func<int, int> ReadAFPeakIntensity { get => readAFPeakIntensity; set => readAFPeakIntensity = value; }

        /// <summary>
        /// Nピーク座標と検出強度のペアを得る。
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        protected PeakInfo QueryPeakInfo(int n)
        {
            // N is the requested number. Ix, PosRel, IR and Surface stay at their defaults.
            int pl = ReadAFPeakPulse(n);
            int il = ReadAFPeakIntensity(n);
            return new PeakInfo { N = n, I = il, P = pl };
        }

        /// <summary>
        /// The default readers return the same non-zero position and intensity for every peak
        /// number.
        /// </summary>
        private Func<int, int> readAFPeakPulse = new Func<int, int>((peakNum) => 25000);

        private Func<int, int> readAFPeakIntensity = new Func<int, int>((peakNum) => 10000);
    }
}
