/*
 * Holds the AF settings that outside code assigns (AFParamList and a lookup delegate). From them
 * it answers whether a sample container and objective lens can use laser AF, which reflection peak
 * to detect, and how that peak becomes a surface. GetAutoFocusParameterOfLens needs
 * GetAutoFocusParameterOfLensFunc to be set first. The other methods read only the sample and
 * lens, apart from IsAvailable's look at the disable list.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// AF の条件(対物レンズごとの AF パラメータ)を装置構成の読込み元から受け取って提供する。
    /// EquipmentProvider が AFParamList を設定した時に、その一覧とレンズ別パラメータの取得方法が設定される。
    /// </summary>
    public static class AFConditionProvider
    {
        /// <summary>AF パラメータの一覧</summary>
        public static AutoFocusParameterList AFParamList { get; set; }

        /// <summary>
        /// 対物レンズ、ピーク番号、長レンジか、底面検出か、試料容器からピークのパラメータを得る
        /// </summary>
        public static Func<ObjectiveLens, int, bool, bool, SampleContainer, AutoFocusPeakParameter> GetAutoFocusParameterOfLensFunc { get; set; }

        /// <summary>
        /// AF できる組み合わせか: 容器がレーザー AF を使い(検出対象が Nothing でない)、レンズが AF を使わない
        /// レンズの一覧に無いこと。
        /// </summary>
        public static bool IsAvailable(SampleContainer sample, ObjectiveLens lens)
        {
            // A null sample or lens answers false instead of throwing.
            if (sample == null || lens == null || sample.LaserAFDetectType == LaserAFDetectType.Nothing)
            {
                return false;
            }
            // With no parameter list set, every lens counts as usable. Names are compared exactly,
            // case included, with the lens's product name; a null disable list counts as empty.
            return AFParamList == null || Array.IndexOf(AFParamList.AFDisableLensNameList ?? new string[0], lens.ProductInformation.Name) < 0;
        }

        /// <summary>容器の底面を検出するか(検出対象が Bottom)</summary>
        public static bool IsBottomDetect(SampleContainer sample, ObjectiveLens lens)
        {
            // lens is not used, and sample must not be null.
            return sample.LaserAFDetectType == LaserAFDetectType.Bottom;
        }

        /// <summary>長作動距離(長レンジ)のレンズか</summary>
        public static bool IsLongRange(SampleContainer sample, ObjectiveLens lens)
        {
            return lens.IsLongLens;
        }

        /// <summary>
        /// 検出するピーク: 底面検出か、ガラス底の2ピーク目を検出できない容器なら第1ピーク、他は第2ピーク
        /// (ガラス上面、試料との境)。
        /// </summary>
        public static int GetPeakNumber(SampleContainer sample, ObjectiveLens lens)
        {
            // Example: a container detecting its top that cannot see a second peak gets 1, one
            // that can gets 2, and bottom detection always gets 1.
            return IsBottomDetect(sample, lens) || !sample.IsAF2ndPeekDetectable ? 1 : 2;
        }

        /// <summary>レンズと容器に合う、検出するピークの AF パラメータ</summary>
        public static AutoFocusPeakParameter GetAutoFocusParameterOfLens(SampleContainer sample, ObjectiveLens lens)
        {
            // Throws NullReferenceException if the delegate has not been set.
            return GetAutoFocusParameterOfLensFunc(lens, GetPeakNumber(sample, lens), IsLongRange(sample, lens), IsBottomDetect(sample, lens), sample);
        }

        /// <summary>
        /// ピークから面を求める方法: 第2ピークはガラスの上下面の2ピークからガラス上面を、第1ピークは
        /// 最大のピークからガラス下面を求める。
        /// </summary>
        public static PeakSurfaceDetectLogic GetPeakDetectLogic(SampleContainer sample, ObjectiveLens lens)
        {
            int peakNumber = GetPeakNumber(sample, lens);
            // The sample kind is left Undefined. Only the peak number sets Surface and mode, so
            // they stay paired: 2 gives Double and GlassUpper, 1 gives MaxPeak and GlassLower.
            return new PeakSurfaceDetectLogic
            {
                Sample = ESampleKindAs.Undefined,
                LensImmersion = lens.Immersion,
                Surface = peakNumber == 2 ? ESurface.GlassUpper : ESurface.GlassLower,
                PeakN = peakNumber,
                PeakDetectionMode = peakNumber == 2 ? EPeakDetectionMode.Double : EPeakDetectionMode.MaxPeak,
            };
        }
    }
}
