/*
 * Runs one-off image acquisitions (snap, map, current area, one-click, pre-recording) and stops
 * them. The abstract start command sets the context's recording mode and sets the footprint cursor
 * counts. It then builds an action sequence through ActionListMaker, gives it to the shared
 * MeasurementSequencer as its Work, and starts it. Subclasses choose only the shown mode, the mode
 * the sequence is built with, whether it is a snap, whether all channels are used and, for
 * pre-recording, the cursor counts. On completion or on a setup exception, the previous recording
 * mode is restored and ExitAcquision is raised. The stop commands stop the same sequencer, but
 * only while it records in their own mode.
 */
using System;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// 1 回だけの取込(スナップ、マップ、現在エリア、ワンクリック、事前取込)の共通部分。
    /// 記録モードを切り替えて取込シーケンスを作り、プレビュー用のワーカーで実行する。
    /// 終了すると記録モードを戻して ExitAcquision を通知する。
    /// </summary>
    public abstract class PreviewAcquisitionCommandBase : CommandBase
    {
        /// <summary>
        /// Starts with an empty delegate, so raising it needs no null check even with no
        /// subscribers.
        /// </summary>
        public event Action ExitAcquision = delegate { };

        /// <summary>取込中の記録モード</summary>
        protected abstract ERecordingMode RecordingMode { get; }

        /// <summary>取込シーケンスの作り方を決める記録モード(撮る視野を決める)</summary>
        protected virtual ERecordingMode SequenceMode => RecordingMode;

        /// <summary>撮像視野の数</summary>
        public int TotalFieldCount => MainViewModel.Current.MainCommands.StartRecording.TotalFieldCount;

        public override bool CanExecute(object parameter)
        {
            var main = MainViewModel.Current;
            if (main?.MeasurementViewModel == null || main.MeasurementContextViewModel == null)
            {
                return false;
            }
            // All five must hold: idle and connected, a container selected, an objective lens
            // known, the interlock cleared and every channel available.
            return main.MeasurementViewModel.IsIdleAndConnected
                && main.MeasurementContextViewModel.SelectedSampleContainer != null
                && main.MeasurementViewModel.CurrentObjectiveLens != null
                && main.MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Cleared
                && main.ChannelAcquisitionSettingViewModel.IsAvailableAllChannel;
        }

        public override void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            // The interlock is checked only after CanExecute passed; when CheckInterlock returns
            // true, nothing starts.
            if (!CanExecute(parameter) || StartRecordingCommand.CheckInterlock(GetType()))
            {
                return;
            }
            var main = MainViewModel.Current;
            var context = main.MeasurementContextViewModel;
            var protocol = main.MeasurementSetting.Protocol;
            // Saved before any change, so both the completion handler and the catch block can put
            // this mode back.
            var previousMode = context.RecordingMode.Status;
            try
            {
                context.RecordingMode.Status = RecordingMode;
                main.MeasurementContextViewModel.MeasurementStartedTime = DateTime.Now;
                context.MeasurementPrevirewData.ClearChannelImageStacks();
                PrepareFootPrintCursor(context.FootPrintCursor, protocol, parameter);
                // Called before the next line reads MeasurementSequencer, so worker is the
                // sequencer as InitializeSequencer leaves it.
                main.MainCommands.InitializeSequencer();

                IRecordable worker = main.MainCommands.MeasurementSequencer;
                bool isSnap = IsSnap(parameter);
                bool isMultiColor = IsMultiColor(parameter, protocol);
                // The laser mode follows the same multi-color choice used for the cursor and the
                // sequence.
                context.LaserMode = isMultiColor ? LaserMode.Multicolor : LaserMode.Monochromatic;
                // マップ(と全色の現在エリア)の画像は Map フォルダに書き、マップ画像の一覧に載せる(ImageDeliverer.DeliverToMapImages)。
                if (RecordingMode == ERecordingMode.Map || (RecordingMode == ERecordingMode.CurrentArea && isMultiColor))
                {
                    main.AppModel.Experiment.MakeRecordingItems(RecordingMode);
                    // This flag is turned on only for these two cases, and it is turned off again
                    // both on completion and in the catch block.
                    main.MainCommands.ImageAcquisition.Deliverer.IsDelivarableToImageWriter = true;
                }
                // A snap mode is passed only for snaps and null otherwise. The worker's
                // IsStopActionCompositeFunc is handed to the sequence, tying the sequence to this
                // worker.
                ActionComponent sequence = main.ActionListMaker.MakeSequenceZFirstPriority(
                    SequenceMode, isMultiColor, isSnap, isSnap ? GetSnapMode(parameter) : (SnapMode?)null, worker.IsStopActionCompositeFunc);

                worker.Work = () =>
                {
                    worker.RunNextField(0, 1);
                    sequence.Exec();
                    worker.RunNextField(1, 1);
                };
                worker.CompletedWork = index =>
                {
                    // Both handlers are cleared first, so a later start on the shared sequencer
                    // does not reuse this acquisition's work or completion code.
                    worker.Work = null;
                    worker.CompletedWork = null;
                    main.MainCommands.ImageAcquisition.Deliverer.IsDelivarableToImageWriter = false;
                    context.RecordingMode.Status = previousMode;
                    // OnCompleted runs before ExitAcquision, so subscribers see the imaging area
                    // already updated.
                    OnCompleted();
                    ExitAcquision();
                };
                worker.StartMeasurement();
            }
            catch (Exception ex)
            {
                // Undoes the same state as the completion handler; OnCompleted is not called on
                // this path, but ExitAcquision still is.
                main.MainCommands.ImageAcquisition.Deliverer.IsDelivarableToImageWriter = false;
                context.RecordingMode.Status = previousMode;
                Provider.Current.WriteLog(new HandledException { Information = "Error " + GetType().Name, InnerException = ex });
                main.ShowMessageBox(Application.Current.MainWindow, ex.Message, GetType().Name, MessageBoxButton.OK, MessageBoxImage.Error, false);
                ExitAcquision();
            }
        }

        /// <summary>取込の前に、撮る数をカーソルに設定する。</summary>
        protected virtual void PrepareFootPrintCursor(FootPrintCursor cursor, Models.ModelData.Schema.ImagingProtocol protocol, object parameter)
        {
            // One well, one field and one time point; only channels and Z vary. Example:
            // multi-color with 3 enabled channels and a 5-slice Z setting gives C 3, Z 5 when not
            // a snap, and Z 1 for a snap.
            cursor.W_Count = 1;
            cursor.F_Count = 1;
            cursor.T_Count = 1;
            cursor.C_Count = IsMultiColor(parameter, protocol) ? protocol.EnabledChannels.Count : 1;
            cursor.Z_Count = IsSnap(parameter) ? 1 : protocol.ZSetting.Slices;
            cursor.InitToFirst();
        }

        /// <summary>
        /// By default every start command is a snap, which means a single Z plane unless a subclass
        /// overrides this.
        /// </summary>
        protected virtual bool IsSnap(object parameter) => true;

        protected virtual bool IsMultiColor(object parameter, Models.ModelData.Schema.ImagingProtocol protocol) => false;

        /// <summary>
        /// Any parameter that is not a SnapMode, null included, falls back to Center.
        /// </summary>
        protected virtual SnapMode GetSnapMode(object parameter) => parameter is SnapMode mode ? mode : SnapMode.Center;

        /// <summary>取込が終わった(または止まった)後の処理</summary>
        protected virtual void OnCompleted()
        {
            MainViewModel.Current.MapViewModel.UpdateImagingArea();
        }
    }

    /// <summary>現在エリアの 1 視野を、選んだ Z 位置(中心、上端、下端)で 1 枚撮る。</summary>
    public class StartSnapSingleAcquisionCommand : PreviewAcquisitionCommandBase
    {
        protected override ERecordingMode RecordingMode => ERecordingMode.Snap;
    }

    /// <summary>マップ(広範囲のプレビュー)を撮る。</summary>
    public class StartMapAcquisionCommand : PreviewAcquisitionCommandBase
    {
        protected override ERecordingMode RecordingMode => ERecordingMode.Map;
        protected override ERecordingMode SequenceMode => ERecordingMode.PreviewImage;
    }

    /// <summary>現在エリアを、プロトコルの Z スタックで撮る。"SamePlaceColor"(マップの 2 つ目のボタン)は有効な全チャンネルで撮り、マップに残す。</summary>
    public class StartCurrentAreaAcquisionCommand : PreviewAcquisitionCommandBase
    {
        protected override ERecordingMode RecordingMode => ERecordingMode.CurrentArea;
        /// <summary>
        /// Built as a snap sequence, yet IsSnap is false, so the protocol's full Z stack is taken
        /// and no snap mode is passed.
        /// </summary>
        protected override ERecordingMode SequenceMode => ERecordingMode.Snap;
        protected override bool IsSnap(object parameter) => false;
        /// <summary>
        /// Only the exact string "SamePlaceColor" turns on all channels; any other parameter,
        /// directions included, uses one channel.
        /// </summary>
        protected override bool IsMultiColor(object parameter, Models.ModelData.Schema.ImagingProtocol protocol)
            => parameter as string == StartOneClickAcquisionCommand.ParamSamePlaceColor;
    }

    /// <summary>
    /// ワンクリック取込: 1 エリアを撮る。"SamePlaceColor" は有効な全チャンネルを同じ場所で撮る。
    /// 視野移動ボタンの方向("LeftUp" ～ "SamePlace")を受けたときは、先に視野をスライド比だけその方向へ動かす。
    /// IsNoResetFeature が true の間は、特徴量の表示を消さない。
    /// </summary>
    public class StartOneClickAcquisionCommand : PreviewAcquisitionCommandBase
    {
        public const string ParamSamePlaceColor = "SamePlaceColor";

        /// <summary>視野移動ボタン(FieldMoveAcqCommand)の方向</summary>
        static readonly string[] Directions = { "LeftUp", "Up", "RightUp", "Left", "Right", "LeftDown", "Down", "RightDown", "SamePlace" };

        public bool IsNoResetFeature { get; set; }

        protected override ERecordingMode RecordingMode => ERecordingMode.OneField;

        protected override bool IsMultiColor(object parameter, Models.ModelData.Schema.ImagingProtocol protocol)
            => parameter as string == ParamSamePlaceColor;

        public override void Execute(object parameter)
        {
            // The feature table is cleared even when the acquisition is afterwards refused by
            // CanExecute or the interlock check.
            if (!IsNoResetFeature)
            {
                MainViewModel.Current.FeatureTableViewModel.ResetData();
            }
            var direction = parameter as string;
            // The view moves before base.Execute, so the acquisition takes the new area.
            // CanExecute is checked here so the view is not moved when nothing would be acquired.
            // "SamePlace" is passed to GetOneArea like the other directions.
            if (Directions.Contains(direction) && CanExecute(parameter))
            {
                var main = MainViewModel.Current;
                // The step is the preview data's SlideRatio, converted to double.
                main.MeasurementViewModel.GetOneArea(direction, (double)main.MeasurementContextViewModel.MeasurementPrevirewData.SlideRatio);
            }
            base.Execute(parameter);
        }
    }

    /// <summary>事前取込: プロトコルの全視野を 1 時点だけ撮る(記録はしない)。</summary>
    public class StartPreRecordingAcquisionCommand : PreviewAcquisitionCommandBase
    {
        protected override ERecordingMode RecordingMode => ERecordingMode.PreRec;
        /// <summary>
        /// Shown as PreRec, built as DensityMapPreview, with every enabled channel and the full Z
        /// stack.
        /// </summary>
        protected override ERecordingMode SequenceMode => ERecordingMode.DensityMapPreview;
        protected override bool IsSnap(object parameter) => false;
        protected override bool IsMultiColor(object parameter, Models.ModelData.Schema.ImagingProtocol protocol) => true;

        public override bool CanExecute(object parameter)
        {
            return base.CanExecute(parameter) && TotalFieldCount > 0;
        }

        protected override void PrepareFootPrintCursor(FootPrintCursor cursor, Models.ModelData.Schema.ImagingProtocol protocol, object parameter)
        {
            // Unlike the base, spans every enabled well. Example: 4 wells, 2 channels and 10
            // slices give W 4, C 2, Z 10, with one field and one time point.
            cursor.W_Count = protocol.EnabledWells.Count;
            cursor.F_Count = 1;
            cursor.T_Count = 1;
            cursor.C_Count = protocol.EnabledChannels.Count;
            cursor.Z_Count = protocol.ZSetting.Slices;
            cursor.InitToFirst();
        }
    }

    /// <summary>
    /// 1 回だけの取込を止める停止コマンドの共通部分: その記録モードで取込中のときだけ実行できる。
    /// </summary>
    public abstract class StopPreviewAcquisitionCommandBase : CommandBase
    {
        protected abstract ERecordingMode RecordingMode { get; }

        public override bool CanExecute(object parameter)
        {
            var context = MainViewModel.Current?.MeasurementContextViewModel;
            // Needs the measurement to be recording now and in this command's own mode, so the map
            // stop cannot stop a one-click acquisition.
            return context != null
                && context.MeasurementStatus.Status == EMeasurementStatus.Recording
                && context.RecordingMode.Status == RecordingMode;
        }

        public override void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            if (!CanExecute(parameter))
            {
                return;
            }
            // Only asks the sequencer to stop; restoring the mode and raising ExitAcquision are
            // left to the completion handler set by the start command.
            MainViewModel.Current.MainCommands.MeasurementSequencer.StopMeasurement();
        }
    }

    public class StopMapAcquisionCommand : StopPreviewAcquisitionCommandBase
    {
        protected override ERecordingMode RecordingMode => ERecordingMode.Map;
    }

    public class StopCurrentAreaAcquisionCommand : StopPreviewAcquisitionCommandBase
    {
        protected override ERecordingMode RecordingMode => ERecordingMode.CurrentArea;
    }

    public class StopOneClickAcquisionCommand : StopPreviewAcquisitionCommandBase
    {
        protected override ERecordingMode RecordingMode => ERecordingMode.OneField;
    }
}
