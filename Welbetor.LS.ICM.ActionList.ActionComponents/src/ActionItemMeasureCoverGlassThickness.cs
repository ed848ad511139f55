/*
 * Measures the cover glass thickness at the current field with the AF device and reports it
 * through HasMeasureCGThicknessDone. Exec first writes the AF parameters, then runs
 * AFExecCurrentField. That method powers the AF laser, opens the shutter where possible, moves Z,
 * runs AF_ExecMode2 from the lens top limit pulse and then closes the shutter or powers the laser
 * off. It then runs double-peak surface detection on the AF results and converts the peaks to a
 * thickness in mm. Parameters and the Z move differ for ModelType "ICM". Failures in the detection
 * part report 0.00 instead of throwing; earlier device steps can still throw.
 */
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// カバーガラスを測定して、現在選択中のカバーガラスの厚さに計測値を利用する
    /// </summary>
    public class ActionItemMeasureCoverGlassThickness : ActionItem
    {
        /// <summary>
        /// ステージモデル
        /// </summary>
        private StageModel stageModel;

        /// <summary>
        /// Z駆動デバイス
        /// </summary>
        private IZMotor deviceZMotor;

        /// <summary>
        /// AFデバイス
        /// </summary>
        private IAF deviceAF;

        /// <summary>
        /// 装置構成
        /// </summary>
        private EquipmentConfiguration equipmentConfiguration;

        /// <summary>
        /// 測定環境のクラス
        /// </summary>
        private MeasurementContext measurementContext;

        /// <summary>
        /// ステージモデル
        /// </summary>
        public StageModel StageModel
        {
            get
            {
                return stageModel;
            }
            set { this.stageModel = value; }
        }

        /// <summary>
        /// Z駆動デバイス 
        /// </summary>
        public IZMotor DeviceZMotor
        {
            get
            {
                return deviceZMotor;
            }
            set { this.deviceZMotor = value; }
        }

        /// <summary>
        /// AFデバイス 
        /// </summary>
        public IAF DeviceAF
        {
            get
            {
                return deviceAF;
            }
            set { this.deviceAF = value; }
        }

        /// <summary>
        /// 装置構成 
        /// </summary>
        public EquipmentConfiguration EquipmentConfiguration
        {
            get
            {
                return equipmentConfiguration;
            }
            set { this.equipmentConfiguration = value; }
        }

        /// <summary>
        /// 測定環境のクラス 
        /// </summary>
        public MeasurementContext MeasurementContext
        {
            get
            {
                return measurementContext;
            }
            set { this.measurementContext = value; }
        }

        /// <summary>
        /// 外部から受け取れるようにするため
        /// </summary>
        public Action<decimal> HasMeasureCGThicknessDone { get; set; }

        /// <summary>
        /// アクション
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            // The index is ignored and the parameterless Exec does the work.
            return this.Exec();
        }

        /// <summary>
        /// アクション
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec()
        {
            var currentField = this.stageModel.CurrentField;

            // 計測値を算出する
            this.sendAFParams();
            // sendAFParams must run first so the device holds these settings when AF_ExecMode2
            // runs.
            this.AFExecCurrentField();

            return base.Exec();
        }

        /// <summary>
        /// カバーガラス計測用のパラメータをデバイスにセット。
        /// </summary>
        private void sendAFParams()
        {
            IAF af = this.DeviceAF;

            // An exact string match: any other value, including a different case, takes the second
            // parameter set.
            if (equipmentConfiguration.ProductInformation.ModelType == "ICM")
            {
                // The ICM parameter set uses gain 1, record length 10000 and AVRGNUM1 of 50.
                af.AFGain = 1;

                af.RECLEN = 10000;

                af.RECTHRESH = 1000;
                af.AVRGNUM1 = 50;
                af.AVRGNUM2 = 50;
                af.CGRANGE = 500;
                af.CGTHICK = 1000;
                af.OBSOFFSET = 0;
                // RECINTERVAL is written only for ICM; other models keep whatever value the device
                // already holds.
                af.RECINTERVAL = 1;
            }
            else
            {
                // Other models use gain 0, record length 12000 and AVRGNUM1 of 100; the remaining
                // values match the ICM set.
                af.AFGain = 0;

                af.RECLEN = 12000;

                af.RECTHRESH = 1000;
                af.AVRGNUM1 = 100;
                af.AVRGNUM2 = 50;
                af.CGRANGE = 500;
                af.CGTHICK = 1000;
                af.OBSOFFSET = 0;
            }

            // PEAKNUM is set to 0 for every model.
            af.PEAKNUM = 0;
        }

        /// <summary>
        /// 現在の視野位置の計測のみだけする。位置補正しない
        /// </summary>
        private void AFExecCurrentField()
        {
            IAF deviceAF = this.DeviceAF;
            IZMotor deviceZMotor = this.DeviceZMotor;
            SampleContainer selectedSampleContainer = this.MeasurementContext.SelectedSampleContainer;

            // The Z move target is 180000 for ICM and 220000 for any other model.
            int moveAF;
            if (equipmentConfiguration.ProductInformation.ModelType == "ICM")
            {
                moveAF = 180000;
            }
            else
            {
                moveAF = 220000;
            }

            // Z:ステージ試料面初期位置
            int iniZPulse = this.MeasurementContext.GetLensTopLimitMOrg().GetPulse(equipmentConfiguration.MotorsSpecification.ZMotorResolution);

            // The laser is powered before the shutter opens.
            deviceAF.IsAFLDLaserPowerON = true;

            // The shutter is opened only when the device reports it can control it.
            if (deviceAF.CanShutterOpenControl)
            {
                // (AFシャッターを開ける) 
                deviceAF.SHUTTER = 1;
            }

            // The move is started, the thread blocks for 20 ms, then speed 0 is set before the AF
            // run.
            deviceZMotor.SetMove(moveAF);
            System.Threading.Thread.Sleep(20);

            // スピード停止
            deviceZMotor.SetSpeed(0);

            // 厚さ位置ＡＦ
            deviceAF.AF_ExecMode2(iniZPulse);

            // Speed 3 is set once AF_ExecMode2 returns.
            deviceZMotor.SetSpeed(3);

            // Where the shutter can be closed the laser stays on; otherwise the laser is powered
            // off instead.
            if (deviceAF.CanShutterCloseControl)
            {
                // (AFシャッターを閉める) 
                deviceAF.SHUTTER = 0;
            }
            else
            {
                deviceAF.IsAFLDLaserPowerON = false;
            }

            // ＡＦＬＤカバーガラス厚み計測
            try
            {
                // The lens is taken from static ZPositionMotorWrap state, not from this action's
                // properties.
                var objectiveLens = ZPositionMotorWrap.CurrentObjectiveLensDevice;

                // Looks for the glass upper surface on thick glass with a dry lens, using two
                // peaks in double detection mode.
                var pDetectLogic = new PeakSurfaceDetectLogic()
                {
                    Sample = ESampleKindAs.ThickGlass,
                    LensImmersion = ImmersionType.Dry,
                    Surface = ESurface.GlassUpper,
                    PeakN = 2,
                    PeakDetectionMode = EPeakDetectionMode.Double,
                };

                // The process reads peak pulse and intensity by peak number straight from DeviceAF
                // through these delegates.
                AFSurfaceDetectionProcess process = new AFSurfaceDetectionProcess();
                process.ReadAFPeakPulse = (int pkNum) => DeviceAF.GetAFResult_pulse(pkNum);
                process.ReadAFPeakIntensity = (int pkNum) => DeviceAF.GetAFResultI(pkNum);

                // Stays 0.00 unless the AF result is judged successful.
                decimal thicknessOfCoverGlass = 0.00M;
                AFPeaks result;

                try
                {
                    // The search area is 0.05 mm divided by the container's refractive index: with
                    // an index of 1.5 that is about 0.0333 mm, then converted to pulses.
                    var pulseForSearchArea = AFCalcUtil.MmToPulse((0.05M / AFCalcUtil.GetRefractiveIndex(selectedSampleContainer)));
                    result = process.Process(pDetectLogic, objectiveLens, selectedSampleContainer, pulseForSearchArea, false);
                    AFResultAnalysis.IsAFSuccessed(result);

                    // A null thickness from CalculateGlassThick_mm is also reported as 0.00.
                    if (AFResultAnalysis.IsAFSuccessed(result))
                    {
                        thicknessOfCoverGlass = AFResultAnalysis.CalculateGlassThick_mm(selectedSampleContainer, result) ?? 0.00M;
                    }
                }
                catch (RemoteDeviceBaseCommandException)
                {
                    // AF command errors are logged and rethrown, and the outer catch then reports
                    // 0.00.
                    Provider.Current.WriteLog(new Welbetor.LS.ICM.FrameWorkService.TraceLog()
                    { ClassName = this.GetType().ToString(), MethodName = "AFExecCurrentField()", Information = "AF_COMMAND_ERROR" });
                    throw;
                }

                // The comma-separated log holds the main peak value, the result surface, the
                // pattern and the detection mode.
                string logMessage = "AFResult"
                    + "," + result.MainResult.P.ToString()
                    + "," + "raw"
                    + "," + result.ResultSurface.ToString()
                    + "," + result.Pattern.ToString()
                    + "," + result.PeakDetectionMode.ToString();

                // Written as a received communication log stamped with the local time.
                Provider.Current.WriteLog(new Welbetor.LS.ICM.FrameWorkService.ComLog()
                {
                    Direction = Welbetor.LS.ICM.FrameWorkService.ComLog.EDirection.Receive,
                    TimeStamp = DateTime.Now,
                    Message = logMessage
                });
                // Reports the measured thickness, or 0.00 when AF did not succeed.
                this.HasMeasureCGThicknessDone.Invoke(thicknessOfCoverGlass);
            }
            catch(Exception ex)
            {
                // Any exception in the detection block reports 0.00 instead of propagating.
                this.HasMeasureCGThicknessDone.Invoke(0.00M);
            }
        }
    }
}
