/*
 * Judges whether an AF result counts as a success, and derives a glass thickness and an
 * observation origin from it. CalculateObservOrigin takes the key peak's position and adds a
 * thickness offset from CalculateOptSampleTick. That offset depends on the sample type, the target
 * surface and, through UseAFCreectedCGThickness, the detection mode and the offset flag.
 * AFCalcUtil converts between pulses and millimetres throughout.
 */
namespace Welbetor.LS.ICM.Model.Models
{
    using Welbetor.LS.ICM.FrameWorkService;
    using Welbetor.LS.ICM.Models.ModelData.Schema;
    using System.Collections.Generic;
    using System.Linq;

    public class AFResultAnalysis
    {
        /// <summary>
        /// AF成功・失敗！
        /// </summary>
        /// <param name="afpks"></param>
        /// <returns></returns>
        public static bool IsAFSuccessed(AFPeaks afpks)
        {
            // A missing result counts as failure.
            if (afpks == null)
            {
                return false;
            }

            // Success if any predicate holds. LowSN, Divide and Fine pass the first predicate.
            // SecondPeakLost passes only with a GlassLower target in Double mode: the same result
            // with a GlassUpper target fails.
            var results = new List<System.Predicate<AFPeaks>>{

                // SampleLost・SecondPeakLost 以外は成功。
                ptn => ptn.Pattern != EPattern.SampleLost && ptn.Pattern != EPattern.SecondPeakLost ,
                // でもプレパラートだと誤認されると失敗したりするので、
                // それを成功とする条件。
                ptn => ptn.Pattern == EPattern.SecondPeakLost && ptn.TergetSurface == ESurface.GlassLower
                        && ptn.PeakDetectionMode == EPeakDetectionMode.Double
            };

            return results.Any(f => f.Invoke(afpks));
        }

        public static decimal? CalculateGlassThick_mm(SampleContainer sampleContainer, AFPeaks afRes)
        {
            decimal? glassThick_mm = null;

            // Only a Double-mode result with both cover glass peaks set and no SecondPeakLost
            // yields a thickness. Single-mode results set only one cover peak, so they give null.
            if (afRes != null 
                && afRes.CoverUpper != null
                && afRes.CoverLower != null
                && afRes.PeakDetectionMode == EPeakDetectionMode.Double
                && afRes.Pattern != EPattern.SecondPeakLost)
            {
                // The pulse span is converted to µm and multiplied by the index, the inverse of
                // the division Process uses to derive the optical thickness. At 0.5 µm per pulse
                // and an index of 1.5, 200 pulses give 150 µm, or 0.15 mm.
                var gt_pulse = (afRes.CoverUpper.P - afRes.CoverLower.P);
                var gt_um = gt_pulse * ZPositionMotorWrap.MicronParPulse * AFCalcUtil.GetRefractiveIndex(sampleContainer);
                var gt_mm = gt_um / 1000;
                glassThick_mm = gt_mm;
            }

            return glassThick_mm;
        }

        /// <summary>
        /// Returns the same offset in millimetres and in pulses. Any case that no branch handles
        /// leaves both at 0, so the origin is just the key peak.
        /// </summary>
        private static void CalculateOptSampleTick(
            SampleContainer sample, AFPeaks afRes,
            out decimal optCGTick_mm, out int optCGTick_pulse)
        {
            optCGTick_mm = default;
            optCGTick_pulse = 0;

            // ウェルテールレイはガラス面ディップ検出ができずゼロでしか実行しないので
            // サンプルの厚さに対する補正はなし。
            if (sample is PreparedSlide slide && slide.CellPosition == 0)
            {
                // For a prepared slide at cell position 0, GlassLower adds the slide glass
                // thickness divided by the index, and GlassUpper subtracts the cover glass
                // thickness divided by the index. Other target surfaces add nothing.
                switch (afRes.TergetSurface)
                {
                    case ESurface.GlassLower:
                        optCGTick_mm = slide.SlideGlassThickness_mm / AFCalcUtil.GetRefractiveIndex(sample);
                        // The pulse value is converted separately and truncated, so it can differ
                        // from the millimetre value by up to one pulse. A 1.2 mm slide at index
                        // 1.5 gives 0.8 mm.
                        optCGTick_pulse = AFCalcUtil.MmToPulse(slide.SlideGlassThickness_mm / AFCalcUtil.GetRefractiveIndex(sample));
                        break;
                    case ESurface.GlassUpper:
                        // The negative sign moves the origin the opposite way from the GlassLower
                        // case.
                        optCGTick_mm = - sample.CoverGlassThickness_mm / AFCalcUtil.GetRefractiveIndex(sample);
                        optCGTick_pulse =  - AFCalcUtil.MmToPulse(sample.CoverGlassThickness_mm / AFCalcUtil.GetRefractiveIndex(sample));
                        break;
                };
            }
            else 
            {
                // For other samples only a GlassLower target gets an offset, taken from the
                // AF-corrected cover glass thickness.
                switch (afRes.TergetSurface)
                {
                    case ESurface.GlassLower:

                        //// DoubleScenario,ガラスLower監視＋２ピーク目との結果で底面カバーガラスと判定されたら観察原点の設定をプレパラートと同じにし、液面AF実行する
                        ////指定のサンプリゴン厚さを加算して調整する必要なし
                        if (UseAFCreectedCGThickness(afRes))
                        {
                            // Applies when UseAFCreectedCGThickness is true, that is, in Single
                            // mode or in Double mode with the offset flag set.
                            optCGTick_mm = sample.AFCrrectedCoverGlassThickness_mm / AFCalcUtil.GetRefractiveIndex(sample);
                            optCGTick_pulse = AFCalcUtil.MmToPulse(sample.AFCrrectedCoverGlassThickness_mm / AFCalcUtil.GetRefractiveIndex(sample));
                        }
                        else
                        {
                            // Double mode without the offset flag adds no thickness.
                            optCGTick_mm = 0;
                            optCGTick_pulse = 0;
                        }
                        break;
                        
                    //// Upper はレンズと一致するだけで、サンプルガラスとは厚みを持たないので、何もしない。
                };
            }

        }

        /// <summary>
        /// True for Single mode, and for Double mode when IsBottomDetectAndPlusOffset is set. Any
        /// other mode returns false.
        /// </summary>
        private static bool UseAFCreectedCGThickness(AFPeaks afRes)
        {
            bool ret = false;
            if ((afRes.PeakDetectionMode == EPeakDetectionMode.Double) && (afRes.IsBottomDetectAndPlusOffset == true))
            {
                ret = true;
            }
            else if (afRes.PeakDetectionMode == EPeakDetectionMode.Single)
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// 「算出した観察原点=“サンプリゴン液面”の絶対位置+レベル光学ユニットの原点」の値として、システムで保持する。
        /// </summary>
        /// <param name="sample"></param>
        /// <param name="afRes"></param>
        /// <param name="observeOrign_pulse"></param>
        /// <returns>観察原点(更新情報)</returns>
        public static decimal CalculateObservOrigin(SampleContainer sample, AFPeaks afRes, out int observeOrign_pulse)
        {
            observeOrign_pulse = 0;
            int s_obsOrgRel = 0;

            decimal optCGTick_mm;
            int optCGTick_pulse = 0;
            CalculateOptSampleTick(sample, afRes, out optCGTick_mm, out optCGTick_pulse);

            // Only logs the event. The single detected peak, already in MainResult, is used
            // unchanged as the lower surface.
            if (afRes.TergetSurface == ESurface.GlassLower && afRes.Pattern == EPattern.SecondPeakLost)
            {
                Provider.Current.WriteLog(new TraceLog() { Information = "PeakDetectionMode=Double & TergetSurface=GlassLower & SecondPeakLost then detected 1 peak uses as Lower surface." });
            }
            // MainResult must be non-null here.
            s_obsOrgRel = afRes.MainResult.P;
            // Example: P = 20000 at 0.5 µm per pulse is 10 mm. Adding a 0.8 mm offset gives 10.8
            // mm, and the pulse output becomes 20000 + 1600 = 21600.
            var observeOrignAbs_mm = AFCalcUtil.PulseToMm(s_obsOrgRel) + optCGTick_mm;

            // 観察原点を決めるためのサンプルの像のオートフォーカス座標であることを認識する。
            observeOrign_pulse = s_obsOrgRel + optCGTick_pulse;

            return observeOrignAbs_mm;
        }
    }
}
