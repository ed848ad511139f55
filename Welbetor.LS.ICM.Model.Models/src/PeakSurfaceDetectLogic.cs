/*
 * Holds the settings for one surface search: sample kind, lens immersion, target surface, peak
 * count and detection mode. AFSurfaceDetectionProcess reads Surface and PeakDetectionMode to
 * choose the search path and label its result.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// サンプリゴン液面AF条件。ピーク数・ピーク検出モード指定値。
    /// </summary>
    /// <remarks>
    /// <para>サンプリゴン液面AF条件はシステム設定値です。AF実行前の処理パラメータ情報です。</para>
    /// <para>AF結果は <see cref="AFPeaks"/> に、保存されます。</para>
    /// </remarks>
    public class PeakSurfaceDetectLogic : ICloneable
    {
        public ESampleKindAs Sample { get; set; }

        public ImmersionType LensImmersion { get; set; }

        /// <summary>
        /// AFする液面です。
        /// </summary>
        public ESurface Surface { get; set; }

        /// <summary>
        /// ピーク数
        /// </summary>
        public int PeakN { get; set; }

        /// <summary>
        /// ピーク検出モード
        /// </summary>
        public EPeakDetectionMode PeakDetectionMode { get; set; }

        /// <summary>
        /// A shallow copy: value-type properties are copied, and any reference-type property is
        /// shared with the original.
        /// </summary>
        public Object Clone() => this.MemberwiseClone();

        public override string ToString() => $"Surface:{Surface}, PeakN:{PeakN}, PeakDetectionMode:{PeakDetectionMode}, LensImmersion:{LensImmersion}, Sample:{Sample}";
    }
}
