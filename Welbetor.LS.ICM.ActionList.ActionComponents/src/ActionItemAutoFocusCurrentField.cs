/*
 * Runs laser autofocus for the stage's current field as one action-list step. Exec first asks
 * IsAFExecEnabled whether AF is needed. For well containers that check may reuse stored nearby
 * focus data, or move the stage inward from the well edge. AFExecCurrentField then calls
 * AFProcess, which sets the Z search range from stored reference data, searches through
 * AFExecCurrentFieldBase and checks the peak against that data, retrying at shifted XY offsets
 * when it disagrees. The result is stored in StageModel and ZPositionMotorWrap and reported
 * through HasAutoFocusDone. previousFieldCoord and previousAfExecTime are static, so every
 * instance shares them. All model, device and delegate properties must be set before Exec, because
 * they are dereferenced without null checks.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// One autofocus step. The properties below are injected collaborators and settings.
    /// StageMoveBase keeps StageModel's pulse position in step with the stage device.
    /// </summary>
    public class ActionItemAutoFocusCurrentField : ActionItem
    {
        private StageModel stageModel;
        public StageModel StageModel
        {
            get
            {
                return this.stageModel;
            }
            set
            {
                this.stageModel = value;
            }
        }

        private MSRevolverModel msRevolverModel;
        public MSRevolverModel MSRevolverModel
        {
            get
            {
                return this.msRevolverModel;
            }
            set
            {
                this.msRevolverModel = value;
            }
        }

        private IZMotor deviceZMotor;
        public IZMotor DeviceZMotor
        {
            get
            {
                return this.deviceZMotor;
            }
            set
            {
                this.deviceZMotor = value;
            }
        }

        private IAF deviceAF;
        public IAF DeviceAF
        {
            get
            {
                return this.deviceAF;
            }
            set
            {
                this.deviceAF = value;
            }
        }

        private IStage deviceStage;
        public IStage DeviceStage
        {
            get
            {
                return this.deviceStage;
            }
            set
            {
                this.deviceStage = value;
            }
        }

        private bool useAF = true;
        public bool UseAF
        {
            get
            {
                return this.useAF;
            }
            set
            {
                this.useAF = value;
            }
        }

        private MeasurementContextViewModel measurementContextViewModel;
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return this.measurementContextViewModel;
            }
            set
            {
                this.measurementContextViewModel = value;
            }
        }

        private EquipmentConfiguration equipmentConfiguration;
        public EquipmentConfiguration EquipmentConfiguration
        {
            get
            {
                return this.equipmentConfiguration;
            }
            set
            {
                this.equipmentConfiguration = value;
            }
        }

        /// <summary>
        /// OverDistance and MoveInnerDistance are in mm. They are multiplied by 1000 to match field
        /// X/Y, which are compared against WellBottomWidth_mm × 1000 / 2.
        /// </summary>
        public AutoFocusRetryParameter AutoFocusRetry { get; set; }
        /// <summary>
        /// A single reused instance. Each inward relocation overwrites its X/Y and assigns it to
        /// StageModel.CurrentField, so StageModel then holds a reference to this object.
        /// </summary>
        Field edgeInSampleContainerField = new Field();

        /// <summary>
        /// T selects the stored AF data set for the current time point. T - 1 is passed where the
        /// previous time point's data is wanted.
        /// </summary>
        public FootPrintCursor FootPrintCursor { get; set; }

        bool passesIfInitializedField;
        public bool PassesIfInitializedField
        {
            get
            {
                return this.passesIfInitializedField;
            }
            set
            {
                this.passesIfInitializedField = value;
            }
        }

        bool skipsAutoFocus;
        public bool SkipsAutoFocus
        {
            get
            {
                return skipsAutoFocus;
            }
            set
            {
                this.skipsAutoFocus = value;
            }
        }

        /// <summary>
        /// The delegate is evaluated on every read. If GetAfSerchTopLimit_pulseDeleg is unset,
        /// reading this throws NullReferenceException.
        /// </summary>
        public int AfSerchTopLimit_pulse
        {
            get
            {
                return this.GetAfSerchTopLimit_pulseDeleg();
            }
        }

        public Func<int> GetAfSerchTopLimit_pulseDeleg { get; set; }

        /// <summary>
        /// Evaluated through GetAfStartingPos_pulseDeleg on each read. It is the Z start when no
        /// reference data exists, and the first Z move of the oily-lens pre-focus.
        /// </summary>
        public int AfStartingPos_pulse
        {
            get
            {
                return this.GetAfStartingPos_pulseDeleg();
            }
        }

        public Func<int> GetAfStartingPos_pulseDeleg { get; set; }

        /// <summary>
        /// Invoked once at the end of AFExecCurrentField. It receives the success flag, the focus
        /// position in mm (never null here), the glass thickness in mm or null, and the AFPeaks
        /// used.
        /// </summary>
        public Action<bool, decimal?, decimal?, AFPeaks> HasAutoFocusDone { get; set; }

        /// <summary>
        /// A thickness is computed only when this is true, AF succeeded, and the target surface is
        /// not Medium_Air.
        /// </summary>
        public bool MeasureWithGlassThick { get; set; }

        /// <summary>
        /// pulse
        /// </summary> 
        [Obsolete]
        private int? LatestCGThick_pulse { get; set; }

        /// <summary>
        /// Do Check in Auto Mode (for ObjectiveLens)
        /// </summary>
        public static bool IsAutoChecked { get; set; }
        /// <summary>
        /// Shared by all instances. When true, the stage is returned to the field by a two-move
        /// approach after laser AF moved it for relocation or a retry.
        /// </summary>
        public static bool IsBackRushAfterAFRetry { get; set; }

        /// <summary>
        /// The index is ignored; this runs the same sequence as Exec().
        /// </summary>
        public override ExecResult Exec(int index)
        {
            return this.Exec();
        }

        /// <summary>
        /// Clears the shared record that Exec writes after each AF, so the auto-checked comparison
        /// in IsAFExecEnabledBase no longer matches an earlier field.
        /// </summary>
        public static void InvalidatdCurrentFieldsAfPos()
        {
            previousFieldCoord = null;
            previousAfExecTime = DateTime.MinValue;
        }

        /// <summary>
        /// Is AF executed under Laser Shutter Open Condition
        /// </summary>
        public bool IsAFExecEnabled()
        {
            // Passes isDataSet = true, so the container check may write near-field focus data into
            // ZPositionMotorWrap or move the stage inward. Exec relies on these side effects.
            return IsAFExecEnabledBase(true);
        }

        /// <summary>
        /// Passes isDataSet = false, so the same decision is made without writing focus data or
        /// moving the stage.
        /// </summary>
        public bool IsAFExecEnabledShutterOpen()
        {
            return IsAFExecEnabledBase(false);
        }

        /// <summary>
        /// Decides in order. With no current field, it returns false. If the container check says
        /// to skip, it returns false. If no AF origin is stored for this field at T, it returns
        /// true. In auto-checked mode, a field whose pulse coordinate differs from the last AF
        /// field returns true. Otherwise it returns false.
        /// </summary>
        private bool IsAFExecEnabledBase(bool isDataSet)
        {
            Field currentField = StageModel.CurrentField;
            if (currentField == null)
                return false;

            if (IsEnableAFInSampleCotainer(currentField, isDataSet) == false)
                return false;

            // A field that already has an AF origin at this time point is not refocused, unless
            // the auto-checked test below finds a different field.
            if (!StageModel.ExistsAFOrigin_Now(currentField, FootPrintCursor.T))
                return true;

            // Compares the current field's pulse coordinate with the one Exec recorded after the
            // last AF, which is shared across instances.
            if (IsAutoChecked)
                if (!StageModel.GetFieldCood_pulse(currentField).Equals(previousFieldCoord))
                    return true;

            return false;
        }

        /// <summary>
        /// Returns true for containers that are not wells and for fields inside the well bottom. A
        /// field outside the bottom returns false when stored data from a nearby field exists; that
        /// data's focus is reused when isDataSet is true. Without such data it returns true, and
        /// when isDataSet is true it first moves the stage inward so AF runs on the bottom.
        /// </summary>
        bool IsEnableAFInSampleCotainer(Field currentField, bool isDataSet)
        {
            SampleContainer sampleContainer = this.MeasurementContextViewModel.SelectedSampleContainer;
            if (sampleContainer is IWellHandling)
            {
                IWellHandling wellHandling = sampleContainer as IWellHandling;

                // The edge is used only for round wells and adds the OverDistance margin. For
                // example, width 6 mm and OverDistance 0.5 mm give 3000 + 500 = 3500.
                double edge = (((double)wellHandling.WellBottomWidth_mm * 1000) / 2) + ((double)this.AutoFocusRetry.OverDistance * 1000);
                double edgeX = (double)wellHandling.WellBottomWidth_mm * 1000.0 / 2.0;
                double edgeY = (double)wellHandling.WellBottomHeight_mm * 1000.0 / 2.0;

                bool isOut = false;
                if (wellHandling.WellShape == ShapeType.Round)
                {
                    // Compares squared radius to avoid a square root. With edge 3500, field (3000,
                    // 2000) gives 13,000,000 > 12,250,000, so it is outside.
                    if ((Math.Pow((double)currentField.X, 2) + Math.Pow((double)currentField.Y, 2)) > Math.Pow(edge, 2))
                        isOut = true;
                }
                else
                {
                    // Rectangular wells use the half width and half height with no OverDistance
                    // margin. With edgeX = 3000, X = -3200 is outside.
                    if (Math.Abs((double)currentField.X) > edgeX || Math.Abs((double)currentField.Y) > edgeY)
                        isOut = true;
                }

                if (isOut)
                {
                    // Looks up stored AF data of a nearby field at the current time point.
                    AutoFocusData oldData = this.StageModel.GetNearFieldData(currentField, this.FootPrintCursor.T);
                    if (oldData != null)
                    {
                        if (isDataSet)
                        {
                            Provider.Current.WriteLog(new TraceLog { ClassName = this.GetType().ToString(), Information = "AF_Skip_Using_NearData" });
                            // Converts the stored pulse result to mm as pulses × MicronParPulse /
                            // 1000. For example, 50000 pulses at 0.1 µm/pulse gives 5 mm.
                            decimal focusPos = ((decimal)oldData.AfGetResult) * ZPositionMotorWrap.MicronParPulse / 1000;
                            //AF条件画面側へ渡す用ヌルでないときは代入する
                            ZPositionMotorWrap.CurrentFieldsAFZeroPosition_mm = focusPos;
                            ZPositionMotorWrap.CurrentObjectiveLensDevice.AFObserveOrignAbs_mm = focusPos;
                        }
                        return false;
                    }
                    else
                    {
                        if (isDataSet)
                        {
                            Provider.Current.WriteLog(new TraceLog { ClassName = this.GetType().ToString(), Information = "AF_Position_Change_Inner_SampleContainer" });
                            // Keeps the original field so AFExecCurrentField can restore
                            // CurrentField and return the stage there after AF. It is cleared when
                            // consumed.
                            this.previeosField = currentField;

                            // The inward step in the same units as the field coordinates (mm ×
                            // 1000).
                            double moveDistance = ((double)AutoFocusRetry.MoveInnerDistance) * 1000;
                            if (wellHandling.WellShape == ShapeType.Round)
                            {
                                // Projects the field onto a circle of radius (half width −
                                // moveDistance) in the same direction. Field (4000, 3000) is at
                                // distance 5000, giving sin 0.6 and cos 0.8. With width 8 mm and
                                // step 500, the radius is 3500, so the new point is (2800, 2100).
                                double distanceOfObjFromCenter = Math.Sqrt(Math.Pow((double)this.previeosField.X, 2) + Math.Pow((double)this.previeosField.Y, 2));
                                double piOfObjFromCenter = (double)previeosField.Y / distanceOfObjFromCenter;
                                double cosOfObjFromCenter = (double)previeosField.X / distanceOfObjFromCenter;

                                double distanceFromCenter = (((double)wellHandling.WellBottomWidth_mm * 1000) / 2) - moveDistance;

                                edgeInSampleContainerField.Y = (decimal)(distanceFromCenter * piOfObjFromCenter);
                                edgeInSampleContainerField.X = (decimal)(distanceFromCenter * cosOfObjFromCenter);
                            }
                            else
                            {
                                //X
                                if (Math.Abs((double)previeosField.X) > edgeX)
                                    edgeInSampleContainerField.X = ((previeosField.X) > 0) ? (decimal)(edgeX - moveDistance) : (decimal)(-edgeX + moveDistance);
                                else
                                    edgeInSampleContainerField.X = previeosField.X;

                                //Y
                                if (Math.Abs((double)previeosField.Y) > edgeY)
                                    edgeInSampleContainerField.Y = ((previeosField.Y) > 0) ? (decimal)(edgeY - moveDistance) : (decimal)(-edgeY + moveDistance);
                                else
                                    edgeInSampleContainerField.Y = previeosField.Y;
                            }
                            // CurrentField now points at the relocated field, so the AF that
                            // follows runs and is stored against that position.
                            this.StageModel.CurrentField = edgeInSampleContainerField;
                            this.StageMoveBase(FieldStageWrap.GetStageX_pulse(edgeInSampleContainerField), FieldStageWrap.GetStageY_pulse(edgeInSampleContainerField));
                        }
                        // Returns true so AF executes at the relocated position.
                        return true;
                    }
                }
                else
                    return true;
            }
            else
                return true;
        }

        /// <summary>
        /// Set only by the inward relocation. AFExecCurrentField restores it as CurrentField and
        /// nulls it when IsBackRushAfterAFRetry is true.
        /// </summary>
        Field previeosField;
        /// <summary>
        /// Static, so all instances share the pulse coordinate of the field where AF last ran.
        /// </summary>
        static Coord<int> previousFieldCoord;
        static DateTime previousAfExecTime;
        /// <summary>
        /// In SetAFSerchTopLimitPosition its Micron value × 10 is subtracted from WorkingDistance ×
        /// 10000.
        /// </summary>
        Position afEndMinusOffsetFromWD;
        public Position AfEndMinusOffsetFromWD
        {
            get
            {
                return this.afEndMinusOffsetFromWD;
            }
            set
            {
                this.afEndMinusOffsetFromWD = value;
            }
        }

        /// <summary>
        /// The lens currently on the revolver. Its WorkingDistance feeds the search top limit.
        /// </summary>
        public ObjectiveLens ObjectiveLens
        {
            get
            {
                return this.MSRevolverModel.CurrentObjectiveLens;
            }
        }

        /// <summary>
        /// Only its absolute value is used. StageMoveBackAfterAFRetry always approaches from the
        /// negative X and Y side by this amount.
        /// </summary>
        int xyBackDistance_pulse;
        public int XYBackDistance_pulse
        {
            get
            {
                return this.xyBackDistance_pulse;
            }
            set
            {
                this.xyBackDistance_pulse = value;
            }
        }

        /// <summary>
        /// These pass straight through to StageModel. StageMoveBase moves Current into Old before
        /// writing the new target.
        /// </summary>
        public int CurrentX_Pulse
        {
            get
            {
                return this.StageModel.CurrentX_Pulse;
            }
            set
            {
                this.StageModel.CurrentX_Pulse = value;
            }
        }

        public int CurrentY_Pulse
        {
            get
            {
                return this.StageModel.CurrentY_Pulse;
            }
            set
            {
                this.StageModel.CurrentY_Pulse = value;
            }
        }

        public int OldX_Pulse
        {
            get
            {
                return this.StageModel.OldX_Pulse;
            }
            set
            {
                this.StageModel.OldX_Pulse = value;
            }
        }

        public int OldY_Pulse
        {
            get
            {
                return this.StageModel.OldY_Pulse;
            }
            set
            {
                this.StageModel.OldY_Pulse = value;
            }
        }

        private void GETAFErrorShape(AFPeaks pulse)
        {
            this.MeasurementContextViewModel.AFErrorDetect(pulse);
        }

        /// <summary>
        /// Forwards every raw AF result from AFExecCurrentFieldBase to the view model, including
        /// retries.
        /// </summary>
        private void GETAFShapeContinuously(AFPeaks pulse)
        {
            this.MeasurementContextViewModel.AFContinuouslyDetect(pulse);
        }

        /// <summary>
        /// After AF, it records the coordinate of whatever CurrentField is then. That is the
        /// relocated field if no return took place, or the restored original field if it did.
        /// </summary>
        public override ExecResult Exec()
        {
            if (this.IsAFExecEnabled())
            {
                this.AFExecCurrentField();
                previousFieldCoord = StageModel.GetFieldCood_pulse(StageModel.CurrentField);
                previousAfExecTime = DateTime.Now;
            }
            return base.Exec();
        }

        /// <summary>
        /// Obtains peaks by laser AF, or synthesizes a failure when laser AF is not used. On
        /// success it stores the focus origin; on failure it falls back to the lens's taught
        /// position. It then logs, optionally returns the stage, computes the optional glass
        /// thickness and calls HasAutoFocusDone.
        /// </summary>
        private void AFExecCurrentField()
        {
            // def.
            bool isReliable = true;
            AFPeaks afPeaks = null;

            // Captured before AFProcess. Retries move the stage through StageMoveBase without
            // changing StageModel.CurrentField, so this field is still the return target.
            Field currentField = StageModel.CurrentField;
            bool doneRetry = false;

            SampleContainer sampleContainer = this.MeasurementContextViewModel.SelectedSampleContainer;
            // Laser AF runs only if the container's detect type is not Nothing and UseAF is true.
            // Otherwise a BothFail3 result with an Error pattern stands in.
            bool isUseLaserAF = sampleContainer.LaserAFDetectType != LaserAFDetectType.Nothing && UseAF;
            if (isUseLaserAF)
            {
                afPeaks = this.AFProcess(ref isReliable, currentField, out doneRetry);
            }
            else
            {
                afPeaks = new AFPeaks() { AFFailStatus = EAFFailStatus.BothFail3, Pattern = EPattern.Error };
            }

            //自焦点設定
            bool isAFSuccess = (afPeaks.AFFailStatus != EAFFailStatus.BothFail3);

            decimal focusPos;
            string logString = "";
            if (isAFSuccess)
            {
                int AFPosPulse = 0;
                // Yields the observe origin in mm and, through AFPosPulse, the same position in
                // pulses for the log.
                focusPos = AFResultAnalysis.CalculateObservOrigin(sampleContainer, afPeaks, out AFPosPulse);
                logString = "AFResult," + AFPosPulse.ToString() + ",Success," + afPeaks.ResultSurface.ToString() + "," + afPeaks.Pattern.ToString() + "," + afPeaks.PeakDetectionMode.ToString();

                int afDetectPos_pulse = afPeaks.MainResult.P;
                // Stored per field and time point with the reliability flag. ExistsAFOrigin_Now
                // later finds this, so a repeated Exec on the same field skips AF.
                StageModel.SetAFOrigin(currentField, focusPos, afDetectPos_pulse, FootPrintCursor.T, isReliable);
                //次のステージ移動の前に計算するのAFZ0の位置
                ZPositionMotorWrap.CurrentFieldsAFZeroPosition_mm = focusPos;
                //AF条件画面側の対物レンズのフォーカスオブザーブ位置
                ZPositionMotorWrap.CurrentObjectiveLensDevice.AFObserveOrignAbs_mm = focusPos;
            }
            else
            {
                // Falls back to the lens's taught observe origin. The pulse value is only for the
                // log: 5 mm at 0.1 µm/pulse gives 5 × 1000 / 0.1 = 50000.
                focusPos = ZPositionMotorWrap.CurrentObjectiveLensDevice.ObserveOrignAbs_mm;
                //AF条件画面側へ渡す用ヌルでないときは代入する
                ZPositionMotorWrap.CurrentFieldsAFZeroPosition_mm = null;
                ZPositionMotorWrap.CurrentObjectiveLensDevice.AFObserveOrignAbs_mm = 0;
                int focusPosToPulse = (int)(focusPos * 1000 / ZPositionMotorWrap.MicronParPulse);
                logString = "AFResult," + focusPosToPulse.ToString() + ",Fail(Uses teaching pos)," + afPeaks.ResultSurface.ToString() + "," + afPeaks.Pattern.ToString() + "," + afPeaks.PeakDetectionMode.ToString() + ",";
            }
            Provider.Current.WriteLog(new ComLog
            {
                Direction = ComLog.EDirection.Receive,
                TimeStamp = DateTime.Now,
                Message = logString
            });

            if (isUseLaserAF)
            {
                // The relocation case takes precedence. CurrentField is restored to the original
                // field, and the stage approaches it rather than the relocated point.
                if (previeosField != null && IsBackRushAfterAFRetry == true)
                {
                    this.StageModel.CurrentField = this.previeosField;
                    this.previeosField = null;
                    this.StageMoveBackAfterAFRetry(this.StageModel.CurrentField);
                }
                else if (doneRetry && IsBackRushAfterAFRetry == true)
                {
                    this.StageMoveBackAfterAFRetry(currentField);
                }
            }

            decimal? cgThick;
            if (!isAFSuccess || !this.MeasureWithGlassThick || afPeaks.TergetSurface == ESurface.Medium_Air)
            {
                cgThick = null;
            }
            else
            {
                cgThick = AFResultAnalysis.CalculateGlassThick_mm(sampleContainer, afPeaks);
            }

            // Called without a null check; an unset delegate throws here.
            this.HasAutoFocusDone(isAFSuccess, focusPos, cgThick, afPeaks);
        }

        /// <summary>
        /// Chooses the Z search range from stored data and runs one AF, retrying once on error. It
        /// then checks agreement with stored old or neighbour data and, on disagreement, delegates
        /// to a retry helper. isReliable is cleared whenever the final value could not be
        /// confirmed. doneRetry tells the caller that the stage was moved.
        /// </summary>
        private AFPeaks AFProcess(ref bool isReliable, Field currentField, out bool doneRetry)
        {
            // def.
            IAF af = DeviceAF;
            IZMotor zm = DeviceZMotor;

            int retryAFCount = 1;
            AutoFocusData oldData = null;
            AutoFocusData nearData = null;
            AutoFocusData oldNearData = null;
            AutoFocusData oldNearDataBeforeLens = null;

            doneRetry = false;

            // 条件0: Check past data.
            oldData = this.StageModel.GetOldData(currentField, FootPrintCursor.T - 1);
            // oldData is this field at the previous time point, nearData a neighbour now,
            // oldNearData a neighbour at the previous time point, and oldNearDataBeforeLens a
            // neighbour before the objective lens changed.
            nearData = this.StageModel.GetNearFieldData(currentField, FootPrintCursor.T);
            oldNearData = this.StageModel.GetNearFieldData(currentField, FootPrintCursor.T - 1);
            oldNearDataBeforeLens = this.StageModel.GetNearFieldDataBeforeObjectiveLens(currentField);

            // 探索開始/終了位置の設定
            StageModel.ObjectiveLens = MSRevolverModel.CurrentObjectiveLens;
            // The start and top limit both take their reference from the first non-null item in
            // the order near, old, old-near, then before-lens.
            int afStartPos_pulse = SetAFStartPosition(oldData, nearData, oldNearData, oldNearDataBeforeLens);
            int afSearchTopLimit_pulse = SetAFSerchTopLimitPosition(oldData, nearData, oldNearData, oldNearDataBeforeLens);

            OilyLensFirstFocus(af, zm, afStartPos_pulse, afSearchTopLimit_pulse, StageModel.ObjectiveLens, oldData, nearData, oldNearData, oldNearDataBeforeLens);

            // 電子焦点検出実行
            AFPeaks New1 = AFExecCurrentFieldBase(af, zm, afStartPos_pulse, afSearchTopLimit_pulse);

            // This is null when the result has no MainResult.
            int? New1_pulse = getPulseAfr(New1);

            //Retry回数
            //実行
            if (IsAFError(New1))
            {
                // 検出エラー時リトライ１回
                New1 = this.AFReTry(af, zm, afStartPos_pulse, afSearchTopLimit_pulse, currentField, retryAFCount, StageModel.RetryDistance_Pulse);
                New1_pulse = getPulseAfr(New1);
                doneRetry = true;
                // The retry above used count 1, offset (+d, −d). The next retry uses count 2,
                // offset (−d, +d).
                retryAFCount++;
            }

            AFPeaks result = null;
            // Still failing after one retry, so stored neighbour or old data is used instead and
            // the result is marked unreliable.
            if (IsAFError(New1))
            {
                isReliable = false;
                return this.AF_FirstStepError(oldData, nearData, New1);
            }
            // Acceptance thresholds are strict. With oldData 50000, BeforeAFDiff 300 and New1
            // 50200, the difference of 200 is below 300, so New1 is accepted without further
            // retries.
            if ((oldData == null) && (nearData == null))
            {
                result = this.AFRetryNoReferenceData(af, zm, afStartPos_pulse, afSearchTopLimit_pulse, ref retryAFCount, ref isReliable, currentField, New1);
                doneRetry = true;
            }
            else if ((oldData != null) && (nearData == null))
            {
                if (Math.Abs(oldData.AfGetResult - New1_pulse.Value) < this.StageModel.BeforeAFDiff_Pulse)
                {
                    result = New1;
                }
                else
                {
                    result = this.AFRetryNoReferenceData(af, zm, afStartPos_pulse, afSearchTopLimit_pulse, ref retryAFCount, ref isReliable, currentField, New1);
                    doneRetry = true;
                }
            }
            else if ((oldData == null) && (nearData != null))
            {
                // The tolerance comes from StageModel for this field and neighbour pair.
                int nearAFDiff_Pulse = this.StageModel.GetNearAFDiff_Pulse(currentField, nearData);
                if (Math.Abs(nearData.AfGetResult - New1_pulse.Value) < nearAFDiff_Pulse)
                {
                    result = New1;
                }
                else
                {
                    result = this.AFRetryNearData(af, zm, afStartPos_pulse, afSearchTopLimit_pulse, ref retryAFCount, ref isReliable,
                    currentField, New1, nearData.AfGetResult, nearAFDiff_Pulse);
                    doneRetry = true;
                }
            }
            else
            {
                // With both references present, New1 is accepted if it agrees with either one.
                int nearAFDiff_Pulse = this.StageModel.GetNearAFDiff_Pulse(currentField, nearData);
                int nearAF_Diff = Math.Abs(nearData.AfGetResult - New1_pulse.Value);
                int odlAF_Diff = Math.Abs(oldData.AfGetResult - New1_pulse.Value);
                if (nearAF_Diff < nearAFDiff_Pulse || odlAF_Diff < this.StageModel.BeforeAFDiff_Pulse)
                {
                    result = New1;
                }
                else
                {
                    result = this.AFRetryNearData(af, zm, afStartPos_pulse, afSearchTopLimit_pulse, ref retryAFCount, ref isReliable,
                    currentField, New1, nearData.AfGetResult, nearAFDiff_Pulse);
                    doneRetry = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Oil, glycerin and silicone immersion lenses get the oily-lens Z speed and the pre-focus
        /// pass.
        /// </summary>
        private static bool IsOilyLens(ObjectiveLens lens)
        {
            switch (lens.Immersion)
            {
                case ImmersionType.Oil:
                case ImmersionType.Glycerin:
                case ImmersionType.Silicone:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only writes logingInfo to the trace log under the method name AFExecCurrentField().
        /// </summary>
        private void RaiseMessage(AlarmDefines almCode, string msg, string logingInfo)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = this.GetType().ToString(), MethodName = "AFExecCurrentField()", Information = logingInfo });
        }

        /// <summary>
        /// Replaces the failed result in place. It prefers the neighbour's stored pulse, then this
        /// field's previous-time pulse, and otherwise marks BothFail3, which makes
        /// AFExecCurrentField use the taught position.
        /// </summary>
        private AFPeaks AF_FirstStepError(AutoFocusData oldData, AutoFocusData nearData, AFPeaks res1)
        {
            if (nearData != null)
            {
                //AF_Retry_error
                this.RaiseMessage(AlarmDefines.AutoFocusCurrentFieldFaild_Nearest, nearData.ToMessageString(), "AF_RETRY_ERROR_0_NEARDATA");

                res1.MainResult = new PeakInfo { P = nearData.AfGetResult };
                res1.AFFailStatus = EAFFailStatus.AFSucceedAndAutoFocusDataFail;
            }
            else if (oldData != null)
            {
                //[Warning,可動域範囲限界エラー,AF_OldData_error]	
                this.RaiseMessage(AlarmDefines.AutoFocusCurrentFieldFaild_Previous, oldData.ToMessageString(), "AF_RETRY_ERROR_0_OLDDATA");

                res1.MainResult = new PeakInfo { P = oldData.AfGetResult };
                res1.AFFailStatus = EAFFailStatus.AFSucceedAndAoutFocusDataFail2;
            }
            else
            {
                //[Warning,可動域範囲限界エラー,AF_NoData_error]
                //AF_Retry_error
                this.RaiseMessage(AlarmDefines.AutoFocusCurrentFieldFaild_Teaching, null, "AF_RETRY_ERROR_0_NOTHINGAF");

                res1.AFFailStatus = EAFFailStatus.BothFail3;
            }
            return res1;
        }

        /// <summary>
        /// Given a reference, the start is that reference focus minus a margin. The margin is at
        /// least 3500 and at least 1.5 × sample thickness in pulses. Low-magnification lenses raise
        /// it to 20000 or 10000 if it is under 5000. For example, 1.2 mm at 0.1 µm/pulse gives
        /// 18000, so the start is the reference minus 18000.
        /// </summary>
        private int SetAFStartPosition(AutoFocusData oldData, AutoFocusData nearData, AutoFocusData oldNearData, AutoFocusData oldNearDataBeforeLens)
        {
            int afStartingPosition;
            if (nearData != null || oldData != null || oldNearData != null || oldNearDataBeforeLens != null)
            {
                int nearestFocus = 0;
                if (nearData != null)
                    nearestFocus = nearData.AfGetResult;
                else if (oldData != null)
                    nearestFocus = oldData.AfGetResult;
                else if (oldNearData != null)
                    nearestFocus = oldNearData.AfGetResult;
                else
                    nearestFocus = oldNearDataBeforeLens.AfGetResult;


                int origin = 3500;
                // 1.5 × thickness in mm converted to pulses. For example, 0.17 mm at 0.1 µm/pulse
                // gives 2550, which is below 3500, so 3500 is used.
                int topside = (origin > (int)(this.MeasurementContextViewModel.SelectedSampleContainer.SampleThickness_mm * 1.5m * 1000 / ZPositionMotorWrap.MicronParPulse)) ?
                    origin : (int)(this.MeasurementContextViewModel.SelectedSampleContainer.SampleThickness_mm * 1.5m * 1000 / ZPositionMotorWrap.MicronParPulse);

                int topSideLimit = 5000;
                //low mag lens topside 
                if (this.StageModel.ObjectiveLens.Magnification < 3)
                {
                    if (topside < 5000)
                        topSideLimit = 20000;
                }
                else if (this.StageModel.ObjectiveLens.Magnification < 5)
                {
                    if (topside < 5000)
                        topSideLimit = 10000;
                }

                // Takes the larger value. A topside of 3500 on a lens below 3× becomes 20000; on a
                // lens of 5× or more it becomes 5000.
                topside = (topside > topSideLimit) ? topside : topSideLimit;

                afStartingPosition = nearestFocus - topside;
            }
            else
            {
                // Without any reference, the delegate's start is used, lowered by 15000 for lenses
                // below 3× and by 5000 for lenses below 5×.
                afStartingPosition = this.AfStartingPos_pulse;
                //low mag lens topside 
                if (this.StageModel.ObjectiveLens.Magnification < 3)
                {
                    afStartingPosition -= 15000;
                }
                else if (this.StageModel.ObjectiveLens.Magnification < 5)
                {
                    afStartingPosition -= 5000;
                }
            }
            return afStartingPosition;
        }

        /// <summary>
        /// Starts at the delegate's limit and only ever lowers it. With reference focus F, the
        /// limit becomes min(limit, F + WD × 10000 − Micron × 10). When only before-lens data
        /// exists, the limit is unchanged.
        /// </summary>
        private int SetAFSerchTopLimitPosition(AutoFocusData oldData, AutoFocusData nearData, AutoFocusData oldNearData, AutoFocusData oldNearDataBeforeLens)
        {
            int afSearchTopLimitPosition = this.AfSerchTopLimit_pulse;
            if (nearData != null || oldData != null || oldNearData != null || oldNearDataBeforeLens != null)
            {
                int focus;
                // For example, WD 2.0 and Micron 500 give 20000 − 5000 = 15000. With nearData
                // 50000 the candidate is 65000, and a delegate limit of 70000 becomes 65000.
                int workToEndDistance = (int)(this.ObjectiveLens.WorkingDistance * 10000 - this.AfEndMinusOffsetFromWD.Micron * 10);
                if (nearData != null)
                    focus = nearData.AfGetResult + workToEndDistance;
                else if (oldData != null)
                    focus = oldData.AfGetResult + workToEndDistance;
                else if (oldNearData != null)
                    focus = oldNearData.AfGetResult + workToEndDistance;
                else
                    focus = this.AfSerchTopLimit_pulse;

                if (focus < afSearchTopLimitPosition)
                    afSearchTopLimitPosition = focus;
            }
            return afSearchTopLimitPosition;
        }

        /// <summary>
        /// Used when no single reference confirmed New1. Up to two retries produce Old; if both
        /// fail, New1 is returned as unreliable. If Old is within MinNearAFDiff of New1 it is
        /// accepted. Otherwise a third retry must agree with Old, or the result is marked
        /// unreliable. count advances after each retry, so each retry uses the next offset.
        /// </summary>
        private AFPeaks AFRetryNoReferenceData(IAF af, IZMotor zm, int afStartPos_pulse, int afSearchTopLimit_pulse,
            ref int count, ref bool isReliable, Field currentField, AFPeaks New1)
        {
            AFPeaks Old = AFReTry(af, zm, afStartPos_pulse, afSearchTopLimit_pulse, currentField, count, StageModel.RetryDistance_Pulse);
            count++;
            if (IsAFError(Old))
            {
                Old = AFReTry(af, zm, afStartPos_pulse, afSearchTopLimit_pulse, currentField, count, StageModel.RetryDistance_Pulse);
                count++;
            }

            if (IsAFError(Old))
            {
                isReliable = false;
                Provider.Current.WriteLog(
                    new TraceLog { ClassName = this.GetType().ToString(), MethodName = "AFRetryNoReferenceData()", Information = "AF_RETRY_ERROR_1" });
                //最初のAFの値が返る
                return New1;
            }

            // A missing MainResult reads as 0 here.
            int new1_pulse = this.getPulseAfr(New1).GetValueOrDefault();
            int old_pulse = this.getPulseAfr(Old).GetValueOrDefault();
            if (Math.Abs(new1_pulse - old_pulse) <= this.StageModel.MinNearAFDiff_Pulse)//最初のAFとのはずが少ない場合OK
            {
                Provider.Current.WriteLog(new TraceLog { ClassName = this.GetType().ToString(), MethodName = "AFRetryNoReferenceData()", Information = "AF_RETRY_SUCCESS_1" });

                return Old;
            }
            else
            {
                //もう一度Retry実施
                AFPeaks newest = AFReTry(af, zm, afStartPos_pulse, afSearchTopLimit_pulse, currentField, count, StageModel.RetryDistance_Pulse);
                count++;
                int newest_pulse = this.getPulseAfr(newest).GetValueOrDefault();
                if (IsAFError(newest) == false && Math.Abs(old_pulse - newest_pulse) <= this.StageModel.MinNearAFDiff_Pulse)
                {
                    Provider.Current.WriteLog(new TraceLog { ClassName = this.GetType().ToString(), MethodName = "AFRetryNoReferenceData()", Information = "AF_RETRY_SUCCESS_2" });
                    return newest;
                }
                else
                {
                    isReliable = false;
                    if (IsAFError(newest))
                    {
                        Provider.Current.WriteLog(new TraceLog { ClassName = this.GetType().ToString(), MethodName = "AFRetryNoReferenceData()", Information = "AF_RETRY_ERROR_2" });
                        // The newest attempt failed, so the earlier valid Old result is returned.
                        return Old;
                    }
                    else
                    {
                        //最新の値が返る
                        Provider.Current.WriteLog(new TraceLog { ClassName = this.GetType().ToString(), MethodName = "AFRetryNoReferenceData()", Information = "AF_RETRY_ERROR_3" });
                        return newest;
                    }
                }
            }
        }

        /// <summary>
        /// Retries once, and again if that errors. New2 is accepted if it lies within
        /// NearAFDiff_Pulse of the neighbour, or within MinNearAFDiff of New1. Otherwise the
        /// neighbour's pulse is returned with a stored-data status. The second attempt runs with
        /// the same count, and so at the same XY offset.
        /// </summary>
        private AFPeaks AFRetryNearData(IAF af, IZMotor zm, int afStartPos_pulse, int afSearchTopLimit_pulse, ref int count, ref bool isReliable,
            Field currentField, AFPeaks New1, int Near_pulse, int NearAFDiff_Pulse)
        {
            int New1_pulse = this.getPulseAfr(New1).GetValueOrDefault();
            AFPeaks New2 = AFReTry(af, zm, afStartPos_pulse, afSearchTopLimit_pulse, currentField, count, StageModel.RetryDistance_Pulse);
            int New2_pulse = this.getPulseAfr(New2).GetValueOrDefault();
            //AFRetry増加
            count++;

            if (IsAFError(New2))
            {
                //結果がエラーになった場合
                New2 = AFReTry(af, zm, afStartPos_pulse, afSearchTopLimit_pulse, currentField, count, StageModel.RetryDistance_Pulse);
                New2_pulse = this.getPulseAfr(New2).GetValueOrDefault();
            }
            string logString = "";
            logString = logString + ",Near=" + Near_pulse.ToString();
            logString = logString + "New1=" + New1_pulse.ToString();
            if (!IsAFError(New2))
            {
                logString = logString + "New2=" + New2_pulse.ToString();
                logString = logString + "Near-New1=" + (Near_pulse - New1_pulse).ToString();
                logString = logString + "Near-New2=" + (Near_pulse - New2_pulse).ToString();
                logString = logString + "New2-New1=" + (New2_pulse - New1_pulse).ToString();
            }
            else
            {
                logString += "New2= Error";
                logString = logString + "Near-New1=" + (Near_pulse - New1_pulse).ToString();
            }
            // When New2 is an error, its pulse may read as 0, but both acceptance tests below
            // require a non-error New2.
            int IDFAN_Pulse_Near_with_RRD = Math.Abs(Near_pulse - New2_pulse);

            if ((IsAFError(New2) == false) && (IDFAN_Pulse_Near_with_RRD <= NearAFDiff_Pulse))
            {
                Provider.Current.WriteLog(new TraceLog { ClassName = this.GetType().ToString(), MethodName = "AFRetryNearData()", Information = "AF_RETRY_SUCCESS11" + logString });
                return New2;
            }
            else if ((IsAFError(New2) == false) && (Math.Abs(New1_pulse - New2_pulse) <= this.StageModel.MinNearAFDiff_Pulse))
            {
                Provider.Current.WriteLog(new TraceLog { ClassName = this.GetType().ToString(), MethodName = "AFRetryNearData()", Information = "AF_RETRY_SUCCESS12" + logString });
                return New2;
            }
            else
            {
                isReliable = false;
                //AF_Retry_error
                this.RaiseMessage(AlarmDefines.AutoFocusCurrentFieldFaild_Nearest, Near_pulse.ToString(), "AF_RETRY_ERROR_12_Near");
                PeakInfo pkInfo = new PeakInfo();
                pkInfo.P = Near_pulse;
                // Carries the neighbour's pulse with the AFSucceedAndAutoFocusDataFail status,
                // which AFExecCurrentField treats as success. Pattern and surfaces are copied from
                // New2.
                return new AFPeaks(pkInfo)
                {
                    AFFailStatus = EAFFailStatus.AFSucceedAndAutoFocusDataFail,
                    Pattern = New2.Pattern,
                    PeakDetectionMode = New2.PeakDetectionMode,
                    TergetSurface = New2.TergetSurface,
                    ResultSurface = New2.ResultSurface
                };
            }
        }

        /// <summary>
        /// An error is anything AFResultAnalysis does not report as a success.
        /// </summary>
        public static bool IsAFError(AFPeaks pattern)
        {
            return !AFResultAnalysis.IsAFSuccessed(pattern);
        }

        /// <summary>
        /// Moves the stage to a diagonal offset from the field's own stage position, not from the
        /// last retry, then runs AF. count % 4 picks the quadrant and count / 4 + 1 scales the
        /// distance. Count 1 gives (+d, −d), 2 gives (−d, +d), 3 gives (−d, −d), and 4 gives (+2d,
        /// +2d).
        /// </summary>
        private AFPeaks AFReTry(IAF af, IZMotor zm, int afStartPos_pulse, int afSearchTopLimit_pulse, Field field, int count, int base_Distance)
        {
            int move_Color = count / 4;
            int move_Wave = count % 4;
            int X_Distance = 0;
            int Y_Distance = 0;

            if (move_Wave == 0)
            {
                X_Distance = base_Distance * (move_Color + 1);
                Y_Distance = base_Distance * (move_Color + 1);
            }
            else if (move_Wave == 1)
            {
                X_Distance = base_Distance * (move_Color + 1);
                Y_Distance = -base_Distance * (move_Color + 1);
            }
            else if (move_Wave == 2)
            {
                X_Distance = -base_Distance * (move_Color + 1);
                Y_Distance = base_Distance * (move_Color + 1);
            }
            else if (move_Wave == 3)
            {
                X_Distance = -base_Distance * (move_Color + 1);
                Y_Distance = -base_Distance * (move_Color + 1);
            }
            int backX_Pulse = FieldStageWrap.GetStageX_pulse(field) + X_Distance;
            int backY_Pulse = FieldStageWrap.GetStageY_pulse(field) + Y_Distance;

            this.StageMoveBase(backX_Pulse, backY_Pulse);
            return AFExecCurrentFieldBase(af, zm, afStartPos_pulse, afSearchTopLimit_pulse);
        }

        /// <summary>
        /// Two moves make the final approach always come from the negative side. With field (10000,
        /// 20000) and back distance 500, the stage goes to (9500, 19500), then (10000, 20000).
        /// </summary>
        private void StageMoveBackAfterAFRetry(Field field)
        {
            int backX_Pulse = FieldStageWrap.GetStageX_pulse(field) - Math.Abs(this.XYBackDistance_pulse);
            int backY_Pulse = FieldStageWrap.GetStageY_pulse(field) - Math.Abs(this.XYBackDistance_pulse);
            this.StageMoveBase(backX_Pulse, backY_Pulse);

            backX_Pulse = FieldStageWrap.GetStageX_pulse(field);
            backY_Pulse = FieldStageWrap.GetStageY_pulse(field);
            this.StageMoveBase(backX_Pulse, backY_Pulse);
        }

        /// <summary>
        /// Old is taken from Current before Current is overwritten, then the device is commanded
        /// with axis argument 0.
        /// </summary>
        private void StageMoveBase(int nextX_Pulse, int nextY_Pulse)
        {
            this.OldX_Pulse = CurrentX_Pulse;
            this.OldY_Pulse = CurrentY_Pulse;
            this.CurrentX_Pulse = nextX_Pulse;
            this.CurrentY_Pulse = nextY_Pulse;
            this.DeviceStage.SetMove(0, nextX_Pulse, nextY_Pulse);
        }

        /// <summary>
        /// Runs only for oily lenses when this field and its neighbours have no stored data. Z is
        /// moved to the default start at maximum speed. If a neighbour focus from before a lens
        /// change exists, Z visits it and then the computed start. A search up to the top limit
        /// follows, then speed 3 is restored. The result is not read here; AFProcess measures
        /// afterwards.
        /// </summary>
        private void OilyLensFirstFocus(IAF af, IZMotor zm, int afStartPos_pulse, int afSearchTopLimit_pulse, ObjectiveLens lens, AutoFocusData oldData, AutoFocusData nearData, AutoFocusData oldNearData, AutoFocusData oldNearDataBeforeLens)
        {
            // 条件0: UBC機もしくは６連スライダー：当該SampleContainerで近いデータを一回も取得していない場合。Oilyレンズ．
            bool isNoOldData = (oldData == null && nearData == null && oldNearData == null);
            bool isOilyLens = IsOilyLens(StageModel.ObjectiveLens);
            if (isNoOldData && isOilyLens)
            {
                // [Prm:AF.6O.Reset.First]
                zm.SetMove(this.AfStartingPos_pulse);
                System.Threading.Thread.Sleep(20);

                // [Prm:AF.6O.Reset.SpeedMax]
                zm.SetSpeed(0);

                if (oldNearDataBeforeLens != null) //if lens is changed
                {
                    //極点に近い点でオブザーブを取り、Z座標をチューニング
                    //[Prm:AF.6O.Reset.LowMagDistance]
                    zm.SetMove(oldNearDataBeforeLens.AfGetResult);
                    // A longer wait after the move to the pre-lens-change focus than after the
                    // other Z moves.
                    System.Threading.Thread.Sleep(500);

                    //[Prm:AF.6O.Reset.AFStart]
                    zm.SetMove(afStartPos_pulse);
                    System.Threading.Thread.Sleep(20);
                }

                //[Prm:AF.6O.Reset.SpeedAF]
                af.AF_ExecMode2(afSearchTopLimit_pulse);

                //Speed, AF後に戻す
                //[Prm:AF.6O.SetSpeed]
                zm.SetSpeed(3);
            }
        }

        /// <summary>
        /// The Z speed used during the search for oily lenses. It stays 0 unless set.
        /// </summary>
        int motorSpeedOilyLens;
        public int MotorSpeedOilyLens
        {
            get
            {
                return this.motorSpeedOilyLens;
            }
            set
            {
                this.motorSpeedOilyLens = value;
            }
        }

        /// <summary>
        /// Z is moved to the start, the search runs at the lens-dependent speed up to the limit,
        /// and speed 3 is restored. The peaks are then read from the device and classified for the
        /// current lens and container. A device command exception becomes an AFPeaks with an Error
        /// pattern instead of propagating.
        /// </summary>
        AFPeaks AFExecCurrentFieldBase(IAF af, IZMotor zm, int afStartPos_pulse, int afSearhTopLimit_pulse)
        {
            zm.SetMove(afStartPos_pulse);
            System.Threading.Thread.Sleep(20);

            int afMotorSpeed = IsOilyLens(StageModel.ObjectiveLens) ? MotorSpeedOilyLens : 2 /*pulse/sec*/;
            zm.SetSpeed(afMotorSpeed);

            af.AF_ExecMode2(afSearhTopLimit_pulse);

            //Z speed default
            zm.SetSpeed(3);

            ObjectiveLens measureLens = ZPositionMotorWrap.CurrentObjectiveLensDevice;//大きく２回に関わる変数。幾つかのレンズ位置で使われる
            SampleContainer sampleContainer = MeasurementContextViewModel.SelectedSampleContainer;
            // The peak-surface logic depends on both the container and the lens in
            // ZPositionMotorWrap.
            PeakSurfaceDetectLogic detectLogic = AFConditionProvider.GetPeakDetectLogic(sampleContainer, measureLens);

            AFSurfaceDetectionProcess afDetection = new AFSurfaceDetectionProcess();
            // These delegates read through the DeviceAF property rather than the af parameter.
            afDetection.ReadAFPeakPulse = (pkNum) =>
            {
                return DeviceAF.GetAFResult_pulse(pkNum);
            };
            afDetection.ReadAFPeakIntensity = (pkNum) =>
            {
                return DeviceAF.GetAFResultI(pkNum);
            };
            AFPeaks afPeaks;
            try
            {
                afPeaks = afDetection.Process(detectLogic, measureLens, sampleContainer);
                afPeaks.IsBottomDetectAndPlusOffset = ActionItemSendAutoFocusParams.IsBottomDetectAndPlusOffset;

            }
            catch (RemoteDeviceBaseCommandException)
            {
                Provider.Current.WriteLog(new TraceLog { ClassName = this.GetType().ToString(), MethodName = "AFExecCurrentFieldBase()", Information = "AF_COMMAND_ERROR" });
                return new AFPeaks() { Pattern = EPattern.Error };
            }

            // When MainResult is null, the nullable pulse prints as an empty string.
            string logString = "AFResult," + getPulseAfr(afPeaks).ToString() + ",raw," + afPeaks.ResultSurface.ToString() + "," + afPeaks.Pattern.ToString() + "," + afPeaks.PeakDetectionMode.ToString();

            Provider.Current.WriteLog(new ComLog
            {
                Direction = ComLog.EDirection.Receive,
                TimeStamp = DateTime.Now,
                Message = logString
            });

            GETAFShapeContinuously(afPeaks);
            return afPeaks;
        }

        /// <summary>
        /// Returns null rather than throwing when MainResult is absent. Callers either check .Value
        /// use or fall back to 0 with GetValueOrDefault.
        /// </summary>
        Func<AFPeaks, int?> getPulseAfr = (AFPeaks afr) =>
        {
            if (afr.MainResult == null)
                return null;
            else
                return afr.MainResult.P;
        };
    }
}
