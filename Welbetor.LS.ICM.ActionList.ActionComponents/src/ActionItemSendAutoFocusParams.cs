/*
 * Computes autofocus settings for the current objective lens and the selected sample container,
 * writes them to the AF device, then continues with the base Exec. Per-lens values come from
 * AFConditionProvider. Gain may be forced to its configured maximum, cover-glass thickness is
 * converted to motor units, and RECLEN is either taken from the lens parameters or derived from
 * sample thickness. The static IsBottomDetectAndPlusOffset flag is reset and possibly set again on
 * every run, so anything that reads it sees the outcome of the latest call.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using static Welbetor.LS.ICM.Devices.DeviceInterface.IZMotor;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>オートフォーカス実行時のパラメータを機器に送る</summary>
	public class ActionItemSendAutoFocusParams : ActionItem
    {
        /// <summary>BottomDetect(+ロングレンジ)時にOBSOFFSETを加味するかどうか</summary>
        public static bool IsBottomDetectAndPlusOffset = false;

        private StageModel stageModel;
        private IAF deviceAF;

        private MSRevolverModel msRevolverModel;

        private MeasurementContext measurementContext;
        private EquipmentProvider equipmentProvider;

        #region プロパティ
        public StageModel StageModel { get { return stageModel; } set { stageModel = value; } }
        public IAF DeviceAF { get { return deviceAF; } set { deviceAF = value; } }
        public MSRevolverModel MSRevolverModel { get { return msRevolverModel; } set { msRevolverModel = value; } }
        public MeasurementContext MeasurementContext { get { return measurementContext; } set { measurementContext = value; } }
        public EquipmentProvider EquipmentProvider { get { return equipmentProvider; } set { equipmentProvider = value; } }
        #endregion

        /// <summary>アクションを開始する処理
        ///           アクションアイテムごとに具体的な処理を記述します。
        /// </summary>
        public override ExecResult Exec(int index)
        {
            // The index is ignored.
            return Exec();
        }

        /// <summary>アクションを開始する処理
        /// 1. オートフォーカス実行時のパラメータを機器に送る
        /// 2. 次のアクションアイテムを実行する
        /// </summary>
        public override ExecResult Exec()
        {
            // AFパラメータを送るメソッド
            this.SendAFParams();

            return base.Exec();
        }

        private void SendAFParams()
        {
            // Cleared first so that a true value left over from a previous lens or sample cannot
            // carry over.
            ActionItemSendAutoFocusParams.IsBottomDetectAndPlusOffset = false;

            var deviceAF = this.DeviceAF;

            // アクティブレンズ、サンプル容器の種類
            var lens = this.MSRevolverModel.CurrentObjectiveLens;
            var sample = this.MeasurementContext.SelectedSampleContainer;
            var bottomDetect = AFConditionProvider.IsBottomDetect(sample, lens);
            var longRange = AFConditionProvider.IsLongRange(sample, lens);

            AutoFocusPeakParameter afParam = AFConditionProvider.GetAutoFocusParameterOfLens(sample, lens);

            deviceAF.AFGain = afParam.GAIN;

            // For a sample that cannot detect a second AF peak with a P1000 immersion lens, gain
            // is raised to the configured upper limit, overriding the lens value just written.
            if (!sample.IsAF2ndPeekDetectable &&
                 lens.Immersion == ImmersionType.P1000)
            {
                deviceAF.AFGain = EquipmentProvider.AFParamList.Limit.GAINLimit.Max;
            }

            deviceAF.RECTHRESH = afParam.RECTHRESH;
            deviceAF.AVRGNUM1 = afParam.AVRGNUM1;
            deviceAF.AVRGNUM2 = afParam.AVRGNUM2;
            deviceAF.CGRANGE = afParam.CGRANGE;

            deviceAF.OBSOFFSET = afParam.OBSOFFSET;
            // RECINTERVAL is nullable; when it is null the device's current RECINTERVAL is left
            // unchanged.
            if (afParam.RECINTERVAL != null)
            {
                deviceAF.RECINTERVAL = (int)afParam.RECINTERVAL;
            }
            // PEAKNUM is always sent as 0.
            deviceAF.PEAKNUM = 0;

            if (bottomDetect)
            {
                // Sets the flag for magnifications above 5, or below 5 with long range. Exactly 5x
                // never sets it.
                if (lens.Magnification > 5 ||
                    (lens.Magnification < 5 && longRange))
                {
                    ActionItemSendAutoFocusParams.IsBottomDetectAndPlusOffset = true;
                }
            }

            // Thickness in mm times 1000 gives microns; dividing by MicronParPulse turns that into
            // pulses.
            decimal micronPerPulse = sample.AFCrrectedCoverGlassThickness_mm * 1000 / ZPositionMotorWrap.MicronParPulse;
            // A refractive index of 0 is treated as unset and falls back to the glass value.
            decimal coverGlassRefractiveIndex = sample.CoverGlassRefractiveIndex == 0 ? RefractiveIndexes.Glass : sample.CoverGlassRefractiveIndex;
            // Adding 0.5 before the int cast rounds a positive value to the nearest whole number.
            // For example, 1700 / 1.5 = 1133.33 becomes 1133.83, which casts to 1133.
            deviceAF.CGTHICK = (int)(micronPerPulse / coverGlassRefractiveIndex + 0.5m);

            // Because && binds tighter than ||, the 0.3 mm thickness test applies only to dish,
            // chamber and microplate. A top-cell prepared slide, a magnification below 3 or bottom
            // detect selects the lens RECLEN on its own.
            if ((sample is PreparedSlide && (sample as PreparedSlide).CellPosition == ECellPosition.Top) ||
                (sample is Dish || sample is CoverGlassChamber || sample is Microplate) && sample.SampleThickness_mm <= 0.3m || lens.Magnification < 3m ||
                bottomDetect)
            {
                deviceAF.RECLEN = afParam.RECLEN;
            }
            else
            {
                // Scale factor applied to sample thickness: 1.3 normally, 2.0 below 5x.
                decimal coff = 1.3m;
                if (lens.Magnification < 5)
                {
                    coff = 2.0m;
                }

                // Thickness in microns times the factor, divided by Z motor resolution times
                // refractive index. For example, 1 mm, 1.3, resolution 0.1 and index 1.5 gives
                // 1300 / 0.15 = 8666.
                int AFRecLen = (int)(sample.SampleThickness_mm * 1000 * coff / (EquipmentProvider.Config.MotorsSpecification.ZMotorResolution * coverGlassRefractiveIndex));
                if (afParam.RECINTERVAL != null)
                {
                    // Integer division by RECINTERVAL + 1 shortens the length as the interval
                    // grows; an interval of 1 halves it.
                    AFRecLen = AFRecLen / ((int)afParam.RECINTERVAL + 1);
                }

                // The cap at 12000 is applied before rounding, so values from 11901 to 12000 end
                // as 12000.
                if (AFRecLen > 12000)
                {
                    AFRecLen = 12000;
                }
                else
                {
                    // Rounds up to the next multiple of 100: 8666 becomes 8700, and 8700 stays as
                    // it is.
                    AFRecLen = AFRecLen % 100 == 0 ? AFRecLen : AFRecLen + 100 - AFRecLen % 100;
                }

                deviceAF.RECLEN = AFRecLen;
            }
        }
	}
}
