/*
 * Exposes the stage and motor conversion settings of a MotorsSpecification for editing. Each
 * property reads and writes straight through to the wrapped specification.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// モーターパラメタViewModel　
    /// </summary>
    public class MotorsParameterViewModel : AdminToolViewModelBase<MotorsSpecification>
    {
        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// 
        /// モータースペック
        ///  XY軸
        ///  Z軸
        ///  補正環
        ///  NDフィルタ
        /// </summary>
        public MotorsParameterViewModel(MotorsSpecification source)
            : base()
        {
            // The specification is handed to SetSource before any property is used, because every
            // property below reads _source.
            SetSource(source);
        }
        #endregion

        #region プロパティ

        /// <summary>
        /// Z軸リミット値
        /// </summary>
        public decimal ZMotorLimit
        {
            // The setters write directly into the specification object and raise no
            // PropertyChanged. Edits therefore apply immediately, but other bindings to the same
            // property are not refreshed.
            get { return _source.ZMotorLimit; }
            set { _source.ZMotorLimit = value; }
        }

        /// <summary>
        /// XY軸ステージ寸法変換係数
        /// </summary>
        public decimal XYStageResolution
        {
            get { return _source.XYStageResolution; }
            set { _source.XYStageResolution = value; }
        }

        /// <summary>
        /// Z軸寸法変換係数
        /// </summary>
        public decimal ZMotorResolution
        {
            get { return _source.ZMotorResolution; }
            set { _source.ZMotorResolution = value; }
        }
        /// <summary>
        /// 補正環寸法変換係数
        /// </summary>
        public decimal? MSCorrectionCollarResolution
        {
            // The correction collar and ND filter factors are nullable. A null passes through
            // unchanged, so a missing value stays missing in the specification.
            get { return _source.MSCorrectionCollarResolution; }
            set { _source.MSCorrectionCollarResolution = value; }
        }
        /// <summary>
        /// NDフィルタ寸法変換係数
        /// </summary>
        public decimal? NDFilterMotorResolution
        {
            get { return _source.NDFilterMotorResolution; }
            set { _source.NDFilterMotorResolution = value; }
        }
        #endregion

    }
}
