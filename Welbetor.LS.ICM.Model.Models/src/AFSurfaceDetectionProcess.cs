/*
 * Runs one surface search. Process reads peak 1 and reports SampleLost when its position is 0.
 * Otherwise it derives the cover glass optical thickness in pulses and dispatches on the detection
 * mode. Double mode reads further peaks and pairs the lowest-position peak with the strongest peak
 * inside a distance window set by that thickness. Single mode looks for a strong peak just below
 * the first peak's position, which marks a divided peak. Both return AFPeaks for AFResultAnalysis
 * to evaluate.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
namespace Welbetor.LS.ICM.Model.Models
{
    using System.Linq;
    using System.Collections.Generic;
    using Welbetor.LS.ICM.FrameWorkService;

    public class AFSurfaceDetectionProcess : AFSurfaceDetection
    {

        //   AF条件を適用してピーク検出する。
        //
        //   レイアウト＝５ピーク
        //   1.ガラス上面OIL液面,
        //   2.ガラス上面サンプル液面,
        //   3.ガラス下面培地液面,
        //   4.ガラス下面ゴミ - もしくは SecondPeakOptimaize オプション指定2ピーク目有りの場合はさらに下面サンプル液面
        //   5.プレパラート底面
        public AFPeaks Process(PeakSurfaceDetectLogic logic, ObjectiveLens lens, SampleContainer sample, int? ext_cgOptThick_pulse = null, bool useMaxDistFilter = true)
        {
            // A position of 0 means no peak was found. The returned MainResult is that zero peak,
            // and ResultSurface is Unable.
            var peakInfo = QueryPeakInfo(1);
            if (peakInfo.P == 0)
            {
                return new AFPeaks(peakInfo) {
                    TergetSurface = logic.Surface,
                    ResultSurface = ESurface.Unable,
                    Pattern = EPattern.SampleLost,
                    PeakDetectionMode = logic.PeakDetectionMode
                  };
            }

            int cgOptThick_pulse;
            // An external value in pulses overrides the derived one. Otherwise, 0.17 mm of cover
            // glass at index 1.5 gives about 0.1133 mm, which is then converted to pulses.
            if (ext_cgOptThick_pulse == null)
            {
                cgOptThick_pulse = AFCalcUtil.MmToPulse(sample.CoverGlassThickness_mm / AFCalcUtil.GetRefractiveIndex(sample));
            }
            else
            {
                cgOptThick_pulse = ext_cgOptThick_pulse.GetValueOrDefault();
            }


                // Single and any unlisted mode take the single path, and only that path uses the
                // refractive index.
                switch (logic.PeakDetectionMode)
            {
                case EPeakDetectionMode.Single:
                default:

                        return SingleSurfaceDetection(logic, peakInfo, cgOptThick_pulse, AFCalcUtil.GetRefractiveIndex(sample));
                case EPeakDetectionMode.Double:

                        return DubleSurfaceDetection(logic, peakInfo, cgOptThick_pulse, useMaxDistFilter);
            }
        }

        /// <summary>
        /// 「この値以上であれば、波形NGではない」という
        /// ピーク強度の判定のしきい値です。
        /// </summary>
        public int LargePeakThresh { get => largePeakThresh; set => largePeakThresh = value; }

        /// <summary>
        /// 「この値以下であれば、波形NGである」という
        /// ピーク強度の判定のしきい値です。
        /// </summary>
        public int SmallPeakThresh { get => smallPeakThresh; set => smallPeakThresh = value; }

        /// <summary>
        /// 2ピーク目受領API用のピーク数指定。
        /// </summary>
        private int peakNumMax = 10;

        /// <summary>
        /// 「この値以上であれば、波形NGではない」という
        /// ピーク強度の判定のしきい値です。
        /// </summary>
        private int largePeakThresh = 6000;

        /// <summary>
        /// 「この値以下であれば、波形NGである」というピーク強度のしきい値です。
        /// </summary>
        private int smallPeakThresh = 400;


        /// <summary>
        /// ガラス厚の許容比。
        ///
        /// ２ピーク検出の解釈のために任意に決めらる値。
        /// </summary>
        private double glassThickRatioToDetectDoublePeak = 0.5;
        /// <summary>
        /// Sets the lower bound of the pairing window as this fraction of the optical glass
        /// thickness.
        /// </summary>
        public double GlassThickRatioToDetectDoublePeak { get => glassThickRatioToDetectDoublePeak; set => glassThickRatioToDetectDoublePeak = value; }

        /// <summary>
        /// 液面検出開始指定。
        ///
        /// 一番上の液面を認定し、一つ目のピークの座標が認定される。
        /// </summary>
        /// <param name="fstPk">1ピーク目。</param>
        /// <param name="cgOptThick_pulse">カバーガラスの屈折率に基づいたカバーガラス厚さ、適正位置からパルスで表す。ガラスにより、屈折率の関係で、大きくかける。</param>
        /// <returns></returns>
        private AFPeaks DubleSurfaceDetection(PeakSurfaceDetectLogic logic, PeakInfo fstPk, int cgOptThick_pulse, bool useMaxDistFilter)
        {
            // Holds only peaks at or above SmallPeakThresh, re-sorted by P after each addition.
            List<PeakInfo> peaks = new List<PeakInfo> { fstPk };
            EPattern pattern = EPattern.Fine;

            // ２ピーク目以降
            for (int n = 2; n < peakNumMax; n++)
            {
                // n runs from 2 to peakNumMax - 1, which is 9 with the default of 10. A zero
                // intensity or position ends the readout early.
                var pk = QueryPeakInfo(n);
                if (pk.I == 0 || pk.P == 0)
                {
                    break;
                }

                // A weak peak is skipped, but reading continues with the next number.
                if (pk.I >= this.SmallPeakThresh)
                {
                    peaks.Add(pk);
                    peaks.Sort((x, y) => x.P - y.P);

                    // The lowest-position peak can change as peaks are added, including replacing
                    // peak 1.
                    var lowPeak = peaks.First();
                    // With a thickness of 1000 pulses and ratio 0.5, the window is 500 < distance
                    // < 2000. Turning the filter off removes the upper bound. The low peak itself,
                    // at distance 0, never qualifies.
                    int minDist = (int)(cgOptThick_pulse * GlassThickRatioToDetectDoublePeak);
                    int maxDist = useMaxDistFilter ? cgOptThick_pulse * 2 : int.MaxValue;

                    var mostCoverGlasslike = (from pk_ in peaks select new { pk = pk_, distance = pk_.P - lowPeak.P })
                        .Where(a => a.distance > minDist && a.distance < maxDist)
                        .OrderByDescending(a => a.pk.I)
                        .Select(a => a.pk);
                    // The first time any peak qualifies, the method returns and no later peaks are
                    // read. Among qualifying peaks the strongest wins, and ties keep position
                    // order.
                    if (mostCoverGlasslike.Count() >= 1)
                    {
                        var mostCgLikePk = mostCoverGlasslike.First();
                        // LowSN is set only if every kept peak is below LargePeakThresh. The
                        // result still reports the target surface.
                        if (peaks.All(pk_ => pk_.I < LargePeakThresh))
                        {
                            pattern = EPattern.LowSN;
                        }

                        // A GlassUpper target uses the paired peak as the key peak; any other
                        // target uses the low peak.
                        return new AFPeaks(logic.Surface == ESurface.GlassUpper ? mostCgLikePk : lowPeak)
                        {
                            CoverLower = lowPeak,
                            CoverUpper = mostCgLikePk,
                            Pattern = pattern,
                            TergetSurface = logic.Surface,
                            ResultSurface = logic.Surface,
                            PeakDetectionMode = logic.PeakDetectionMode
                        };
                    }
                }
            }

            // No pair was found. The covers stay unset, so CalculateGlassThick_mm returns null for
            // this result.
            pattern = EPattern.SecondPeakLost;
            return new AFPeaks(peaks.First()) {
                Pattern = pattern,
                TergetSurface = logic.Surface ,
                ResultSurface = ESurface.Unable,
                PeakDetectionMode = logic.PeakDetectionMode
            };
        }

        /// <summary>
        /// 複数のピークに見える判定の基準強度。
        /// </summary>
        public int DividedPeakThresh { get => dividedPeakThresh; set => dividedPeakThresh = value; }
        private int dividedPeakThresh = 4000 ;

        /// <summary>
        /// 複数のピークに見える判定をする範囲 (μm)
        /// </summary>
        public decimal DividedPeakSearchRange_um { get => dividedPeakSearchRange_um; set => dividedPeakSearchRange_um = value; }
        private decimal dividedPeakSearchRange_um = 30m;

        /// <summary>
        /// 検出開始指定。
        ///
        /// 一番上の液面を認定し、一つ目のピークの座標が認定される。
        /// </summary>
        /// <param name="fstPk">1ピーク目。</param>
        /// <param name="cgOptThick_pulse">カバーガラスの屈折率に基づいたカバーガラス厚さ、適正位置からパルスで表す。ガラスにより、屈折率の関係で、大きくかける。</param>
        /// <returns></returns>
        private AFPeaks SingleSurfaceDetection(PeakSurfaceDetectLogic logic, PeakInfo fstPk, int cgOptThick_pulse, decimal refractiveIndex)
        {
            List<PeakInfo> peaks = new List<PeakInfo> { fstPk };
            EPattern pattern = EPattern.Fine;

            // LowSN is judged from the first peak alone.
            if (fstPk.I < LargePeakThresh)
            {
                pattern = EPattern.LowSN;
            }

            // The search range is divided by the index and converted to pulses. Example: 30 µm /
            // 1.5 = 20 µm, which is 40 pulses at 0.5 µm per pulse.
            int dividedSerchRange_p = AFCalcUtil.UmToPulse(DividedPeakSearchRange_um / refractiveIndex);

            // ２ピーク目以降
            for (int n = 2; n < peakNumMax; n++)
            {
                var pk = QueryPeakInfo(n);
                if (pk.I == 0 || pk.P == 0)
                {
                    // ピークなんてゼロでしょ
                    break;
                }

                if (pk.I >= this.SmallPeakThresh)
                {
                    peaks.Add(pk);
                    peaks.Sort((x, y) => x.P - y.P);

                    // Positive only for peaks at a smaller position than the first peak.
                    var distance = fstPk.P - pk.P;
                    // The maximum covers every kept peak, including this one.
                    var iMax = peaks.Max(pi => pi.I);
                    var irr = ((double)pk.I) / (double)iMax;
                    if (distance > 0 && distance < dividedSerchRange_p && pk.I >= this.DividedPeakThresh && irr >= 0.3)
                    {
                        pattern = EPattern.Divide;
                        return MakeSinglePeakPattern(logic.Surface, pattern, pk);
                    }
                }
            }

            // Without a divided peak, the first peak is the result.
            return MakeSinglePeakPattern(logic.Surface, pattern, fstPk);
        }

        /// <summary>
        /// The mode is always reported as Single. A GlassUpper target fills CoverUpper; every other
        /// target fills CoverLower.
        /// </summary>
        private static AFPeaks MakeSinglePeakPattern(ESurface tergetSurface, EPattern pattern, PeakInfo pk)
        {
            var afr = new AFPeaks(pk) { 
                TergetSurface = tergetSurface, 
                ResultSurface = tergetSurface,
                Pattern = pattern,
                PeakDetectionMode = EPeakDetectionMode.Single
            };
            if (tergetSurface == ESurface.GlassUpper)
            {
                afr.CoverUpper = pk;
            }
            else
            {
                afr.CoverLower = pk;
            }

            return afr;
        }

    }
}
