/*
 * Wraps a MeasurementContext for the main window, exposing one StatusManager per equipment or
 * protocol state, pass-through properties that read and write the context, and flags and events
 * for autofocus debugging. Selecting a sample container pushes its offsets into ZPositionMotorWrap
 * and FieldStageWrap, resets the recording mode, gives each holder a clone of the container and
 * raises SampleContainerSelected. Recording-mode changes swap the active FootPrintCursor between a
 * preview and a recording instance. Door readings are kept per channel and turned into change
 * events, replaying a missed opening as open then close. Property-change notifications are
 * marshalled onto the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using GalaSoft.MvvmLight;


using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;

using DataSchema = Welbetor.LS.ICM.Models.ModelData.Schema;
using DataPrimitive = Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Model.ViewModels
{
    /// <summary>
    /// Mainウインドウから読み取られる情報
    /// </summary>
    public class MeasurementContextViewModel : ViewModelBase
    {
        #region BackingField
        /// <summary>
        /// Each manager starts in the state set here; the public properties return these same
        /// instances, and their setters replace the whole manager, so subscribers to the old
        /// instance stay attached to it.
        /// </summary>
        private StatusManager<EProtocolStatus> protocolStatus = new StatusManager<EProtocolStatus>() { Status = EProtocolStatus.Idle };
        private StatusManager<EMeasurementStatus> measurementStatus = new StatusManager<EMeasurementStatus> { Status = EMeasurementStatus.Initial };
        private StatusManager<EChamjberLoadingStatus> chamberLoadingStatus = new StatusManager<EChamjberLoadingStatus> { Status = EChamjberLoadingStatus.Unloaded };
        private StatusManager<EEcquipmentStatus> ecquipmentStatus = new StatusManager<EEcquipmentStatus> { Status = EEcquipmentStatus.NotConnected };
        private StatusManager<EInterlockStatus> interlockStatus = new StatusManager<EInterlockStatus> { Status = EInterlockStatus.On };

        private StatusManager<ELoaderStatus> loaderStatus = new StatusManager<ELoaderStatus> { Status = ELoaderStatus.LoaderIdle };
        private StatusManager<EWaterLevelStatus> waterLevelStatus = new StatusManager<EWaterLevelStatus> { Status = EWaterLevelStatus.Unknown };
        private StatusManager<EOperationMode> operationMode = new StatusManager<EOperationMode> { Status = EOperationMode.Manual };
        private StatusManager<EProtocolOperationMode> protocolOperationMode = new StatusManager<EProtocolOperationMode> { Status = EProtocolOperationMode.Normal };
        private StatusManager<EHandlingProtocolStatus> handlingProtocolStatus = new StatusManager<EHandlingProtocolStatus> { Status = EHandlingProtocolStatus.CQ };
        private StatusManager<ERecordingMode> recordingMode = new StatusManager<ERecordingMode> { Status = ERecordingMode.Undetermined };
        private StatusManager<EAnalysisMode> analysisMode = new StatusManager<EAnalysisMode> { Status = EAnalysisMode.Undetermined };
        private bool skipsAutoFocus;
        private bool isMultiWellMapMode = false;

        private bool hasAFObjectiveLensChanged = true; //AFの対物レンズが変化したかどうか
        private bool hasAFSampleContainerConditionChanged = true; //AFのサンプルコンテナが変化したかどうか

        /// <summary>
        /// Overwritten by the constructor argument before anything else in the constructor runs.
        /// </summary>
        private MeasurementContext source = new MeasurementContext();
        private MeasurementPrevirewData measurementPrevirewData = new MeasurementPrevirewData();
        /// <summary>
        /// Active cursor; it starts as its own instance and is replaced by the preview or recording
        /// cursor at the first recording-mode change to a value other than Undetermined.
        /// </summary>
        private FootPrintCursor footPrintCursor = new FootPrintCursor();

        /// <summary>
        /// The two cursors RecordingMode_StatusChanged switches between; they persist across
        /// switches, so each keeps its own state.
        /// </summary>
        private FootPrintCursor footPrintCursorPreview = new FootPrintCursor();
        private FootPrintCursor footPrintCursorRec = new FootPrintCursor();

        #endregion

        #region Event
        //NOTICE EventはProperty変更時に一緒に呼び出されないのでUIスレッド上で直接は監視できない。
        //       UIスレッド上で監視する時は、コマンドで、EventをProperty化して呼び出すと、Property変更時に一緒に呼出される
        public event EventHandler AttachmentAttached = (sender, arg) => { };
        public event EventHandler AdditionalAttachmentAttached = (sender, arg) => { };

        /// <summary>
        /// Every event starts with an empty handler, so the class invokes them without a null check
        /// even when nobody has subscribed.
        /// </summary>
        public event Action<MeasurementContextViewModel, DataSchema.SampleContainer> SampleContainerSelected = (sender, arg) => { };

        public event EventHandler ChangeMaintenanceMode = (sender, arg) => { };
        public event EventHandler<Models.AFPeaks> AFErrorDetectEventHandler =(sender, arg) => { };
        public event EventHandler<Models.AFPeaks> AFContinuouslyDetectEventHandler = (sender, arg) => { };
        #endregion

        #region Utility
        /// <summary>
        /// Hides the base method, so every RaisePropertyChanged(string) call in this class goes
        /// through here; it needs Application.Current to exist.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            // Off the UI thread, Dispatcher.Invoke runs the notification synchronously on the
            // dispatcher thread, blocking the caller until it has run; on the UI thread the base
            // method is called directly.
            if (System.Threading.Thread.CurrentThread != Application.Current.Dispatcher.Thread)
            {
                Action<string> action = base.RaisePropertyChanged;
                Application.Current.Dispatcher.Invoke(action, propertyName);
            }
            else
            {
                base.RaisePropertyChanged(propertyName);
            }
        }
        #endregion

        public MeasurementContextViewModel(MeasurementContext source)
        {
            // The argument must be non-null, because its LoadedAttachment is read two lines below.
            Source = source;
            // Attached to the recordingMode instance that exists now; a manager assigned later
            // through RecordingMode has no handler.
            RecordingMode.SatusChanged += RecordingMode_StatusChanged;
            
            // Both attachment events are raised whenever the context's attachment reports it was
            // attached.
            this.source.LoadedAttachment.AttachedAttachmentAndAddtionalAttachment += LoadedAttachmentAndAddtionalAttachment;
        }

        /// <summary>
        /// Setting Source does not move the attachment subscription made in the constructor.
        /// </summary>
        public MeasurementContext Source { get => source; set => source = value; }
        public SettingProvider SettingProvider => AppModel.CurrentInstance.SettingProvider;
        public MeasurementPrevirewData MeasurementPrevirewData { get => measurementPrevirewData; set => measurementPrevirewData = value; }
        public FootPrintCursor FootPrintCursor { get => footPrintCursor; set => footPrintCursor = value; }
        public StatusManager<EProtocolStatus> ProtocolStatus { get => protocolStatus; set => protocolStatus = value; }
        public StatusManager<EMeasurementStatus> MeasurementStatus { get => measurementStatus; set => measurementStatus = value; }
        public StatusManager<EChamjberLoadingStatus> AttachmentLoadingStatus { get => chamberLoadingStatus; set => chamberLoadingStatus = value; }
        public StatusManager<ELoaderStatus> LoaderStatus { get => loaderStatus; set => loaderStatus = value; }

        public StatusManager<EEcquipmentStatus> EcquipmentStatus { get => ecquipmentStatus; set => ecquipmentStatus = value; }
        public StatusManager<EInterlockStatus> InterlockStatus { get => interlockStatus; set => interlockStatus = value; }
        public StatusManager<EWaterLevelStatus> WaterLevelStatus { get => waterLevelStatus; set => waterLevelStatus = value; }
        public StatusManager<WILCondition> WaterImmersionLensStatus { get; set; } = new StatusManager<WILCondition> { Status = WILCondition.Unknown };
        public StatusManager<EOperationMode> OperationMode { get => operationMode; set => operationMode = value; }
        public StatusManager<EProtocolOperationMode> ProtocolOperationMode { get => protocolOperationMode; set => protocolOperationMode = value; }

        /// <summary>装置のシステムの状態(装置から読んだ値)</summary>
        public StatusManager<Welbetor.LS.ICM.Devices.DeviceInterface.SystemState> EquipmentSystemState { get; } = new StatusManager<Welbetor.LS.ICM.Devices.DeviceInterface.SystemState> { Status = Welbetor.LS.ICM.Devices.DeviceInterface.SystemState.Unknown };

        /// <summary>装置から読んだシステムの状態を入れる(読めなかった null は Unknown)</summary>
        public void SetEquipmentSystemState(Welbetor.LS.ICM.Devices.DeviceInterface.SystemState? state)
        {
            EquipmentSystemState.Status = state ?? Welbetor.LS.ICM.Devices.DeviceInterface.SystemState.Unknown;
        }

        /// <summary>最後に記録を始めたときのプロトコルの運用モード</summary>
        public EProtocolOperationMode LastRecordingOperation { get; set; } = EProtocolOperationMode.Normal;
        public StatusManager<EHandlingProtocolStatus> HandlingProtocolStatus { get => handlingProtocolStatus; set => handlingProtocolStatus = value; }


        public bool HasAFObjectiveLensChanged { get => hasAFObjectiveLensChanged; set => hasAFObjectiveLensChanged = value; }

        /// <summary>
        /// Starts true and is set back to true by RegistSampleContainer each time a container is
        /// registered; nothing in this class clears it.
        /// </summary>
        public bool HasAFSampleContainerConditionChanged { get => hasAFSampleContainerConditionChanged; set => hasAFSampleContainerConditionChanged = value; }

        public DataSchema.SampleContainer SelectedSampleContainer
        {
            get
            {
                return Source.SelectedSampleContainer;
            }
            set
            {
                // Stores on the context, notifies, then registers; a null value is stored and
                // notified, but RegistSampleContainer does nothing for it.
                Source.SelectedSampleContainer = value;
                this.RaisePropertyChanged("SelectedSampleContainer");

                RegistSampleContainer();
            }
        }

        public bool SkipsAutoFocus
        {
            get => skipsAutoFocus;
            set => skipsAutoFocus = value;
        }

        public DataSchema.HolderInfo GetCurrentSampleHolder(int wellIndex)
        {
            return Source.GetCurrentSampleHolder(wellIndex);
        }

        /// <summary>
        /// Null when Source is null, unlike the other pass-throughs, which dereference Source
        /// directly.
        /// </summary>
        public Models.EquipmentStatus EquipmentStatusMonitor => Source?.EquipmentStatusMonitor;

        /// <summary>
        /// SampleContainer選択時の処理
        /// </summary>
        public void RegistSampleContainer()
        {
            // With no selected container the whole registration is skipped: offsets, recording
            // mode and holders keep their previous values and no event is raised.
            if (Source.SelectedSampleContainer != null)
            {
                Source.SelectedSampleContainer.ClearAFCorrectedItems();

                // The Z offsets come from the container itself and from the loaded attachment's
                // surface difference for this container.
                ZPositionMotorWrap.SampleContainerOffsetFromGeneral_mm = Source.SelectedSampleContainer.OffsetFromObservOrigin_mm;
                ZPositionMotorWrap.AttachmentBottomDifferenceFrom1Dish_mm = Source.LoadedAttachment.GetSampleHoldingSurfaceDifferenceFromJig_mm(Source.SelectedSampleContainer);
                HasAFSampleContainerConditionChanged = true;
                // The field-center offset is reset to zero for every new container, while the
                // stage-center offset below is only touched when settings are available.
                FieldStageWrap.FieldCenterOffset_mm = DataPrimitive.Coord.Zero;

                if (SettingProvider != null && SettingProvider.System != null)
                {
                    var sampleContainer = Source.SelectedSampleContainer;
                    var otherSystem = SettingProvider.System.OtherSystemParameters;
                    // Example: with DoStageCenterCorrection true and StageCenterOffsetX 12.5, X
                    // becomes 12.5; with it false, both axes become zero whatever the settings
                    // hold.
                    FieldStageWrap.StageCenterOffset_um.X = sampleContainer.DoStageCenterCorrection ? otherSystem.StageCenterOffsetX : decimal.Zero;
                    FieldStageWrap.StageCenterOffset_um.Y = sampleContainer.DoStageCenterCorrection ? otherSystem.StageCenterOffsetY : decimal.Zero;
                }

                // 例えレコーディングモードがRecでも、前に保存されたデータを使うことはできないのでUndeterminedに戻す
                RecordingMode.Status = Models.ERecordingMode.Undetermined;

                // Each holder receives the result of its own Clone call rather than the selected
                // instance, so holders don't share the selected object reference.
                foreach (var data in AttachmentProvider.HolderInfoList)
                {
                    data.MountedSampleContainer = (DataSchema.SampleContainer)Source.SelectedSampleContainer.Clone(); //コピーを設定する
                }

                // Raised last, after offsets, recording mode and holders are updated, so handlers
                // see the finished state; the container is read from Source again when the action
                // runs.
                Util.UIThreadUtil.ExecInSTAThread(new Action(() => SampleContainerSelected(this, Source?.SelectedSampleContainer)), null, true);
            }
        }

        /// <summary>
        /// The same provider the constructor subscribed to; after Source is replaced this returns
        /// the new context's attachment, which has no subscription from this class.
        /// </summary>
        public AttachmentProvider AttachmentProvider => Source.LoadedAttachment;
        public DataSchema.LensMagnificationCoefficient CurrentMagnificationRatio
        {
            get
            {
                return Source.CurrentMagnificationRatio;
            }
            set
            {
                Source.CurrentMagnificationRatio = value;
            }
        }

        public double MapViewUISize_Pixel
        {
            get => Source.MapViewUISize_Pixel;
            set => Source.MapViewUISize_Pixel = value;
        }

        public double MapViewUIMinShowSize_Pixel
        {
            get => Source.MapViewUIMinShowSize_Pixel;
            set => Source.MapViewUIMinShowSize_Pixel = value;
        }

        #region LaiozeDB2用

        /// <summary>
        /// These properties keep no copy: each reads and writes the context directly, so values set
        /// here are what the context holds.
        /// </summary>
        public DateTime MeasurementStartedTime { get => Source.MeasurementStartedTime; set => Source.MeasurementStartedTime = value; }

        public int? LastTimePoint { get => Source.LastTimePoint; set => Source.LastTimePoint = value; }

        public int? TotalTimePoint { get => Source.TotalTimePoint; set => Source.TotalTimePoint = value; }

        public bool? HasCompleted { get => Source.HasCompleted; set => Source.HasCompleted = value; }

        public bool? HasForcedRecordingExit { get => Source.HasForcedRecordingExit; set => Source.HasForcedRecordingExit = value; }

        public bool? HasStopedRecording { get => Source.HasStopedRecording; set => Source.HasStopedRecording = value; }

        public bool? HasExceptionExit { get => Source.HasExceptionExit; set => Source.HasExceptionExit = value; }

        public bool? HasAnalysisCompleted { get => Source.HasAnalysisCompleted; set => Source.HasAnalysisCompleted = value; }

        public DateTime? AnalysisStartedTime { get => Source.AnalysisStartedTime; set => Source.AnalysisStartedTime = value; }

        public DataSchema.EMeasurementResult? AnalysisResult
        {
            get => Source.AnalysisResult;
            set => Source.AnalysisResult = value;
        }

        public string ProductID { get => Source.ProductID; set => Source.ProductID = value; }
        public string SerialNumber { get => Source.SerialNumber; set => Source.SerialNumber = value; }

        public string FirmwareVersion { get => Source.FirmwareVersion; set => Source.FirmwareVersion = value; }

        public int AutoFocusRevision { get => Source.AutoFocusRevision; set => Source.AutoFocusRevision = value; }

        public string Dichroic { get => Source.Dichroic; set => Source.Dichroic = value; }
        #endregion
        /// <summary>
        /// Public field: writing it directly skips the notification and the ChangeMaintenanceMode
        /// event that the property raises.
        /// </summary>
        public bool isMaintenanceMode = false;
        public bool IsMaintenanceMode
        {
            get => isMaintenanceMode;
            set
            {
                isMaintenanceMode = value;
                RaisePropertyChanged(nameof(IsMaintenanceMode));

                // Raised after the notification on every set, even when the value is unchanged,
                // since the setter does not compare.
                ChangeMaintenanceMode(this, EventArgs.Empty);
            }
        }

        private bool isRegardedJIG = false;
        public bool IsRegardedJIG
        {
            get => isRegardedJIG;
            set
            {
                isRegardedJIG = value;
                RaisePropertyChanged(nameof(IsRegardedJIG));
            }
        }

        bool canGetAFWaveDebug = false;
        public bool CanGetAFWaveDebug
        {
            get => canGetAFWaveDebug;
            set
            {
                canGetAFWaveDebug = value;
                this.RaisePropertyChanged(nameof(CanGetAFWaveDebug));
            }
        }

        bool canGetAFWaveDebugEveryTime = false;
        public bool CanGetAFWaveDebugEveryTime
        {
            get => canGetAFWaveDebugEveryTime;
            set
            {
                canGetAFWaveDebugEveryTime = value;
                this.RaisePropertyChanged(nameof(CanGetAFWaveDebugEveryTime));
            }
        }

        /// <summary>
        /// Forwards the peaks to AFErrorDetectEventHandler only while CanGetAFWaveDebug is true;
        /// otherwise the call has no effect.
        /// </summary>
        public void AFErrorDetect(Models.AFPeaks pulse)
        {
            if (this.CanGetAFWaveDebug)
            {
                AFErrorDetectEventHandler(this, pulse);
            }
        }

        /// <summary>
        /// Same gate as AFErrorDetect, but for continuous detection and controlled by
        /// CanGetAFWaveDebugEveryTime, so the two can be enabled separately.
        /// </summary>
        public void AFContinuouslyDetect(Models.AFPeaks pulse)
        {
            if (this.CanGetAFWaveDebugEveryTime)
            {
                AFContinuouslyDetectEventHandler(this, pulse);
            }
        }

        bool canAutoGetSFData = false;
        public bool CanAutoGetSFData
        {
            get => canAutoGetSFData;
            set
            {
                canAutoGetSFData = value;
                this.RaisePropertyChanged(nameof(CanAutoGetSFData));
            }
        }

        /// <summary>
        /// Passes the arguments unchanged to ShowSFAnalysisDataSimple while CanAutoGetSFData is
        /// true; that delegate must be assigned first, since invoking a null delegate throws
        /// NullReferenceException.
        /// </summary>
        public void GetSFData(List<Point> p, List<Point> cutp, double answer, double[] a, string luSolve)
        {
            if (this.CanAutoGetSFData)
            {
                this.ShowSFAnalysisDataSimple(p, cutp, answer, a, luSolve);
            }
        }

        /// <summary>
        /// Assigned from outside; GetSFData is its only caller in this class.
        /// </summary>
        public Action<List<Point>,List<Point>, double,double[],string> ShowSFAnalysisDataSimple { get; set; }

        /// <summary>
        /// The three position getters are stored on the context, not here, so whoever holds the
        /// context sees the same delegates.
        /// </summary>
        public Func<DataPrimitive.Position> GetLensTopLimitMOrg
        {
            get
            {
                return Source.GetLensTopLimitMOrg;
            }
            set
            {
                Source.GetLensTopLimitMOrg = value;
            }
        }

        public Func<DataPrimitive.Position> GetAfSerchTopLimitMOrg
        {
            get
            {
                return Source.GetAfSerchTopLimitMOrg;
            }
            set
            {
                Source.GetAfSerchTopLimitMOrg = value;
            }
        }

        public Func<DataPrimitive.Position> GetZ0PosMOrg
        {
            get
            {
                return Source.GetZ0PosMOrg;
            }
            set
            {
                Source.GetZ0PosMOrg = value;
            }
        }

        /// <summary>
        /// Plain auto-property with no notification; nothing in this class updates it.
        /// </summary>
        public int TotalImageCount { get; set; }

        public bool IsMultiWellMapMode
        {
            get => isMultiWellMapMode;
            set => isMultiWellMapMode = value;
        }

        /// <summary>
        /// Rec selects the recording cursor; any other value except Undetermined selects the
        /// preview cursor; Undetermined keeps the current cursor. Before switching, the target is
        /// passed to the current cursor's CopyCommonItem. Example: RegistSampleContainer sets
        /// Undetermined, so registering a container never swaps cursors. The swap goes through the
        /// plain FootPrintCursor setter and raises no property notification.
        /// </summary>
        private void RecordingMode_StatusChanged(object sender, SatusChangedEventArg<ERecordingMode> e)
        {
            if (e.NewValue == ERecordingMode.Rec)
            {
                FootPrintCursor.CopyCommonItem(footPrintCursorRec);
                FootPrintCursor = footPrintCursorRec;
            }
            else if (e.NewValue != ERecordingMode.Undetermined)
            {
                FootPrintCursor.CopyCommonItem(footPrintCursorPreview);
                FootPrintCursor = footPrintCursorPreview;
            }
        }

        public StatusManager<ERecordingMode> RecordingMode
        {
            get { return recordingMode; }
            set { recordingMode = value; }
        }
        public StatusManager<EAnalysisMode> AnalysisMode
        {
            get { return analysisMode; }
            set { analysisMode = value; }
        }
        /// <summary>
        /// Raises AttachmentAttached before AdditionalAttachmentAttached, each with this view model
        /// as sender.
        /// </summary>
        private void LoadedAttachmentAndAddtionalAttachment()
        {
            AttachmentAttached(this, EventArgs.Empty);
            AdditionalAttachmentAttached(this, EventArgs.Empty);
        }

        /// <summary>
        /// Plain storage with no notification.
        /// </summary>
        public StackMode StackMode 
        {
            get => stackMode; 
            set => stackMode = value; 
        }

        public LaserMode LaserMode
        {
            get => laserMode;
            set => laserMode = value;
        }

        private StackMode stackMode;
        private LaserMode laserMode;

        public DataSchema.EGasketType CoverGlassChamberGasketType
        {
            get => coverGlassChamberGasketType;
            set => coverGlassChamberGasketType = value;
        }
        private DataSchema.EGasketType coverGlassChamberGasketType;

        #region 回収側(ハンドリング装置)
        /// <summary> 回収側のアタッチメントの読み込み状態 </summary>
        public StatusManager<EChamjberLoadingStatus> CollectionAttachmentLoadingStatus { get; set; } = new StatusManager<EChamjberLoadingStatus> { Status = EChamjberLoadingStatus.Unloaded };

        /// <summary> 回収側のアタッチメント </summary>
        public CollectionAttachmentProvider CollectionAttachmentProvider { get; } = new CollectionAttachmentProvider();

        /// <summary>
        /// Only changed through SelectedCollectionSampleContainer, which notifies on every set.
        /// </summary>
        private DataSchema.HandlingSampleContainer selectedCollectionSampleContainer;

        /// <summary> 回収側で選んだ容器(無ければ null) </summary>
        public DataSchema.HandlingSampleContainer SelectedCollectionSampleContainer
        {
            get => selectedCollectionSampleContainer;
            set
            {
                selectedCollectionSampleContainer = value;
                RaisePropertyChanged(nameof(SelectedCollectionSampleContainer));
            }
        }
        #endregion

        #region 扉
        /// <summary>
        /// インキュベータの扉(Door1)が動いた(前の位置、新しい位置)。
        /// </summary>
        public event Action<CoverDoorPosition, CoverDoorPosition> IncubatorDoorPositionChanged = (previous, current) => { };

        /// <summary>
        /// サンプルラックの扉が動いた(前の位置、新しい位置)。CoverDoorCh はインキュベータの扉だけを持つので、
        /// このプログラムでは起きない。
        /// </summary>
        public event Action<CoverDoorPosition, CoverDoorPosition> SampleRackDoorPositionChanged = (previous, current) => { };

        /// <summary> 扉ごとの最後に読んだ位置(最初は閉) </summary>
        public Dictionary<CoverDoorCh, CoverDoorPosition> CoverDoorPositions { get; } =
            ((CoverDoorCh[])Enum.GetValues(typeof(CoverDoorCh))).ToDictionary(ch => ch, ch => CoverDoorPosition.CLOSE_Position);

        /// <summary>
        /// 読んだ扉の位置を入れる。前に読んでから開いていた(history が Opened)なら、閉じていても一度開いたものとして知らせる。
        /// </summary>
        public void UpdateCoverDoorStatus(CoverDoorCh doorCh, CoverDoorPosition position, DoorHistory history)
        {
            // The dictionary starts with every defined channel, so a channel cast from an
            // undefined value throws KeyNotFoundException.
            var previous = CoverDoorPositions[doorCh];
            // A door that was opened and closed again between two reads looks closed both times;
            // the Opened history turns this into a reported opening. Example: stored CLOSE, read
            // CLOSE, history Opened raises CLOSE to OPEN here, then OPEN to CLOSE below, two
            // events.
            if (history == DoorHistory.Opened && previous == CoverDoorPosition.CLOSE_Position && position == CoverDoorPosition.CLOSE_Position)
            {
                RaiseDoorPositionChanged(doorCh, previous, CoverDoorPosition.OPEN_Position);
                previous = CoverDoorPosition.OPEN_Position;
            }
            // Stored before the real change is raised, so its handlers read the new position;
            // during the replayed opening the old position is still stored.
            CoverDoorPositions[doorCh] = position;
            // No event when the position is unchanged and no opening was replayed, e.g. stored
            // OPEN, read OPEN.
            if (previous != position)
            {
                RaiseDoorPositionChanged(doorCh, previous, position);
            }
        }

        /// <summary> 読んだすべての扉の位置(と履歴)を入れる </summary>
        public void UpdateCoverDoorStatus(Dictionary<CoverDoorCh, Tuple<CoverDoorPosition, DoorHistory>> positions)
        {
            // Each channel is handled independently in the dictionary's enumeration order, with
            // its own history.
            foreach (var position in positions)
            {
                UpdateCoverDoorStatus(position.Key, position.Value.Item1, position.Value.Item2);
            }
        }

        private void RaiseDoorPositionChanged(CoverDoorCh doorCh, CoverDoorPosition previous, CoverDoorPosition current)
        {
            // Door1 goes to the incubator event; every other channel goes to the sample-rack
            // event.
            if (doorCh == CoverDoorCh.Door1)
            {
                IncubatorDoorPositionChanged(previous, current);
            }
            else
            {
                SampleRackDoorPositionChanged(previous, current);
            }
        }
        #endregion
    }
}
