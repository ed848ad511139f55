/*
 * WPF commands that drive the microscope from the operation window. Most derive from
 * DeviceCommandBase. Its Execute logs the call and has the subclass build an action list through
 * the shared ActionListMaker. It then runs that list synchronously, keeps the ExecResult in
 * LastResult and calls OnExecuted, and any exception is logged and shown in an error message box.
 * The door, auto-preview and live commands derive from CommandBase directly and do their own
 * logging and error handling. Enabling rests on state shared through MainViewModel.Current: most
 * device commands need the measurement view model idle and connected, while initialization,
 * excitation and the door check other status values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.Model.Commands
{
    /// <summary>
    /// 装置を操作するコマンドの共通部分: 待機中で装置に接続しているときだけ実行でき、
    /// アクションリストを作って実行する。失敗はログに残して画面に出す。
    /// </summary>
    public abstract class DeviceCommandBase : CommandBase
    {
        /// <summary>
        /// Subclasses build on this through base.CanExecute; it returns false until the main view
        /// model and its measurement view model exist.
        /// </summary>
        public override bool CanExecute(object parameter)
        {
            var measurementViewModel = MainViewModel.Current?.MeasurementViewModel;
            return measurementViewModel != null && measurementViewModel.IsIdleAndConnected;
        }

        public override void Execute(object parameter)
        {
            // The parameter is logged as text, and a null parameter is logged as an empty string.
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            // Cleared first so that a null action or an exception leaves LastResult null instead
            // of keeping the previous run's result.
            LastResult = null;
            try
            {
                ActionComponent action = MakeAction(parameter);
                // A null action from MakeAction skips Exec, but OnExecuted still runs and sees
                // LastResult as null.
                LastResult = action?.Exec();
                // Not reached when MakeAction or Exec throws; an exception thrown by OnExecuted
                // itself is caught and shown like the others.
                OnExecuted(parameter);
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException { Information = "Error " + GetType().Name, InnerException = ex });
                // The exception is not rethrown, so a caller of Execute sees no failure apart from
                // LastResult staying null.
                MainViewModel.Current.ShowMessageBox(Application.Current?.MainWindow, ex.Message, GetType().Name, MessageBoxButton.OK, MessageBoxImage.Error, false);
            }
        }

        /// <summary>
        /// Returns the action list to run, or null to run nothing; it gets the same parameter that
        /// was passed to Execute.
        /// </summary>
        protected abstract ActionComponent MakeAction(object parameter);

        /// <summary>最後に実行したアクションの結果(実行しなかった、または例外で終わったときは null)</summary>
        protected ExecResult LastResult { get; private set; }

        protected virtual void OnExecuted(object parameter)
        {
        }

        /// <summary>
        /// Read on each use, so it follows whichever MainViewModel is current at that moment.
        /// </summary>
        protected static Welbetor.LS.ICM.ActionList.ActionListMaker.ActionListMaker ActionListMaker => MainViewModel.Current.ActionListMaker;

        /// <summary>
        /// Read from the equipment configuration on each use and passed on to the lens change and
        /// initialization action lists.
        /// </summary>
        protected static bool IsTemperatureControlUnitMounted
            => AppModel.CurrentInstance.EquipmentProvider.Config.OptionUnitsICM.IsTemperatureControlUnit;
    }

    /// <summary>
    /// 対物レンズの切替。引数なしは選ばれているレンズへ、ParamStrOilPos はオイル滴下位置へ、
    /// ParamStrOilPosReturn はオイル滴下位置から元のレンズへ戻す。ObjectiveLens を渡すとそのレンズへ。
    /// </summary>
    public class ChangeObjectiveLensCommand : DeviceCommandBase
    {
        public const string ParamStrOilPos = "OilPos";
        public const string ParamStrOilPosReturn = "OilPosReturn";

        protected override ActionComponent MakeAction(object parameter)
        {
            var main = MainViewModel.Current;
            // An ObjectiveLens parameter wins; any other parameter, including both string
            // constants, falls back to the lens selected in the measurement setting.
            var selected = parameter as ObjectiveLens ?? main.MeasurementSetting.SelectedObjectiveLens;
            if (selected == null)
            {
                // With no lens to move to, nothing runs and OnExecuted sees a null LastResult.
                return null;
            }
            // Only ParamStrOilPos takes the oil position branch; ParamStrOilPosReturn and every
            // other value fall through to the plain lens change with the selected lens.
            if (parameter as string == ParamStrOilPos)
            {
                return ActionListMaker.MakeChangeObjectiveLensToOilPos(selected);
            }
            return ActionListMaker.MakeChangeObjectiveLens(selected, IsTemperatureControlUnitMounted);
        }

        protected override void OnExecuted(object parameter)
        {
            // After a move to the oil position the setting is not reloaded and no lens is taken as
            // selected.
            if (parameter as string != ParamStrOilPos)
            {
                MainViewModel.Current.MeasurementViewModel.OnMeasurementSettingReloaded();
                // The revolver holds the lens now: the lens list, the container's bottom offset and
                // the lens's followers (Z range, the channels it allows) take it.
                if (LastResult?.Result == EResult.OK)
                {
                    // This runs only after an OK result, and the lens is read back from the
                    // revolver model rather than taken from the parameter.
                    MainViewModel.Current.MeasurementViewModel.ObjectiveLensSelectCompleted(MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens);
                }
            }
        }
    }

    /// <summary>オートフォーカス(AFExecMode で範囲を選ぶ)</summary>
    public class AutoFocusExecCommand : DeviceCommandBase
    {
        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }

        /// <summary>最後のオートフォーカスが合焦したか</summary>
        public bool IsLatestAfSuccessed => LastResult != null && LastResult.Result == EResult.OK;

        public override bool CanExecute(object parameter)
        {
            var main = MainViewModel.Current;
            // On top of the idle and connected check, this needs a current lens, a selected sample
            // container and an autofocus unit in the equipment options.
            return base.CanExecute(parameter)
                && main.MeasurementViewModel.CurrentObjectiveLens != null
                && main.MeasurementContextViewModel.SelectedSampleContainer != null
                && AppModel.CurrentInstance.EquipmentProvider.OptionUnits.IsAutoFocusUnit;
        }

        protected override ActionComponent MakeAction(object parameter)
        {
            // Any parameter that is not an AFExecMode, null included, runs as CurrentField.
            var mode = parameter is AFExecMode m ? m : AFExecMode.CurrentField;
            // 0 点合わせと保持具確認は初期化済みの視野でも測り直す。
            bool passesIfInitializedField = !(mode == AFExecMode.AFZero || mode == AFExecMode.CheckSampleHolder);
            // The mode only chooses this flag; every mode builds the same current-field autofocus
            // action.
            return ActionListMaker.MakeActionItemAutoFocusCurrentField(passesIfInitializedField);
        }
    }

    /// <summary>装置の初期化</summary>
    public class InitializeDeviceCommand : DeviceCommandBase
    {
        public override bool CanExecute(object parameter)
        {
            var context = MainViewModel.Current?.MeasurementContextViewModel;
            // Needs only the Idle measurement status and no connection check, unlike the base
            // class.
            return context != null && context.MeasurementStatus.Status == EMeasurementStatus.Idle;
        }

        protected override ActionComponent MakeAction(object parameter)
        {
            // A boxed true asks for resume; false, null or any other type passes false.
            return ActionListMaker.MakeInitializeDevice(AppModel.CurrentInstance.EquipmentProvider, IsTemperatureControlUnitMounted, parameter is bool resume && resume);
        }
    }

    /// <summary>ドアのロック(true)と解除(false)</summary>
    public class SetDoorLockedCommand : CommandBase
    {
        /// <summary>実行できる状態かを確かめずに実行する(外部制御が扉を閉めるとき)</summary>
        public bool IsForceExecution { get; set; }

        public override bool CanExecute(object parameter)
        {
            var main = MainViewModel.Current;
            // Needs a connected device and a device utility, but not the idle status.
            return main?.MeasurementContextViewModel != null
                && main.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected
                && main.DeviceManager?.DeviceUtility != null;
        }

        public override void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            // A parameter that is not a bool does nothing even when IsForceExecution is set; the
            // flag only skips the CanExecute check.
            if (!(parameter is bool isLocked) || !(IsForceExecution || CanExecute(parameter)))
            {
                return;
            }
            try
            {
                MainViewModel.Current.DeviceManager.DeviceUtility.SetIsDoorLocked(isLocked);
            }
            catch (Exception ex)
            {
                // Failures here are only logged; no message box is shown.
                Provider.Current.WriteLog(new HandledException { Information = "Error SetDoorLockedCommand", InnerException = ex });
            }
        }
    }

    /// <summary>レーザー増強: プロトコルのチャンネル設定(DoLaserEnhancement)を装置へ送る。</summary>
    public class SetLaserEnhancementCommand : DeviceCommandBase
    {
        protected override ActionComponent MakeAction(object parameter)
        {
            // A bool parameter overrides the protocol's channel-list value; anything else, null
            // included, sends the protocol value.
            bool doLaserEnhancement = parameter is bool b ? b : MainViewModel.Current.MeasurementSetting.Protocol.ChannelList.DoLaserEnhancement;
            return ActionListMaker.MakeActionListLaserEnhancement(doLaserEnhancement);
        }
    }

    /// <summary>ピンホールディスクの選択(PinholeDisk を渡す)</summary>
    public class SelectPinholeDiskCommand : DeviceCommandBase
    {
        public override bool CanExecute(object parameter)
        {
            // MakeAction casts the parameter without a check and relies on this guard.
            return base.CanExecute(parameter) && parameter is PinholeDisk;
        }

        protected override ActionComponent MakeAction(object parameter)
        {
            return ActionListMaker.MakeActionListCSUDiskPos((PinholeDisk)parameter);
        }
    }

    /// <summary>ピンホールディスクの回転数(rpm)の設定</summary>
    public class SetPinholediskSpeedCommand : DeviceCommandBase
    {
        public override bool CanExecute(object parameter)
        {
            // Requires a speed that TryGetSpeed can read, so 1500 or "1500" enables the command
            // while "fast" or null disables it.
            return base.CanExecute(parameter) && TryGetSpeed(parameter, out _);
        }

        protected override ActionComponent MakeAction(object parameter)
        {
            // An unreadable speed gives a null action, so nothing runs.
            return TryGetSpeed(parameter, out int speed) ? ActionListMaker.MakeActionListCSUSpeed(speed) : null;
        }

        private static bool TryGetSpeed(object parameter, out int speed)
        {
            speed = 0;
            if (parameter is int i)
            {
                speed = i;
                return true;
            }
            // Values other than int are read through their text, e.g. the string "2500" gives
            // 2500; null, or text such as "1.5", returns false with speed left at 0.
            return parameter != null && int.TryParse(parameter.ToString(), out speed);
        }
    }

    /// <summary>
    /// 励起光の照射開始。引数は光源の番号(0 以下は選択中のチャンネルの光源)。
    /// </summary>
    public class StartExcitationCommand : DeviceCommandBase
    {
        /// <summary>
        /// StopExcitationCommand overrides this, so start and stop share the same action building.
        /// </summary>
        protected virtual bool IsStart => true;

        public override bool CanExecute(object parameter)
        {
            var main = MainViewModel.Current;
            // Only a connected device is required, so excitation can be started or stopped while
            // not idle.
            return main?.MeasurementContextViewModel != null
                && main.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected;
        }

        protected override ActionComponent MakeAction(object parameter)
        {
            var protocol = MainViewModel.Current.MeasurementSetting.Protocol;
            List<Channel> channels = protocol.ChannelList.ToList();
            // 設定の画面を閉じるとき(CloseOnlyLightSource)は光源を止めるだけ
            if (parameter is OperationWindowICM.Views.ExcitationSettingContext context && context == OperationWindowICM.Views.ExcitationSettingContext.CloseOnlyLightSource)
            {
                // Light source 0 is used and IsStart is ignored, so the start command also stops
                // the light here.
                return ActionListMaker.MakeExcitationStart(channels, 0, false);
            }
            // Any parameter that is not an int becomes 0, which selects the light source of the
            // selected channel.
            int laserChannel = parameter is int number ? number : 0;
            return ActionListMaker.MakeExcitationStart(channels, laserChannel, IsStart);
        }
    }

    /// <summary>励起光の照射停止(引数は光源の番号)</summary>
    public class StopExcitationCommand : StartExcitationCommand
    {
        protected override bool IsStart => false;
    }

    /// <summary>カバーガラスの厚さの測定。結果はサンプル容器の設定に入れる。</summary>
    public class MeasureCoverGlassThicknessCommand : DeviceCommandBase
    {
        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }
        public MeasurementViewModel MeasurementViewModel { get; set; }

        public override bool CanExecute(object parameter)
        {
            // Uses the injected view models instead of MainViewModel.Current, so both properties
            // must be set before the command can run; MakeAction reads the injected context too.
            return MeasurementViewModel != null
                && MeasurementViewModel.IsIdleAndConnected
                && MeasurementViewModel.CurrentObjectiveLens != null
                && MeasurementContextViewModel?.SelectedSampleContainer != null;
        }

        protected override ActionComponent MakeAction(object parameter)
        {
            var container = MeasurementContextViewModel.SelectedSampleContainer;
            // The container is captured when the action is built, so the reported thickness goes
            // to that container even if the selection changes before the callback runs.
            return ActionListMaker.MakeActionItemMeasureCoverGlassThickness(thickness => container.CoverGlassThickness_mm = thickness);
        }
    }

    /// <summary>オートプレビュー(位置を変えるたびに撮る)の切替。引数は bool(なければ反転)。</summary>
    public class AutoPreviewModeChangeCommand : CommandBase
    {
        public override bool CanExecute(object parameter)
        {
            return MainViewModel.Current?.MeasurementViewModel != null;
        }

        public override void Execute(object parameter)
        {
            var measurementViewModel = MainViewModel.Current.MeasurementViewModel;
            // A bool sets the mode; any other parameter, null included, toggles the current value.
            measurementViewModel.AutoPreviewMode = parameter is bool b ? b : !measurementViewModel.AutoPreviewMode;
        }
    }

    /// <summary>ライブ表示の開始(選択中のチャンネル)</summary>
    public class LiveStartCommand : CommandBase
    {
        public override bool CanExecute(object parameter)
        {
            var main = MainViewModel.Current;
            // Disabled while live recording is already on, so a second start is refused.
            return main?.MeasurementViewModel != null
                && main.MeasurementViewModel.IsIdleAndConnected
                && main.MeasurementViewModel.CurrentObjectiveLens != null
                && main.MeasurementContextViewModel.OperationMode.Status != EOperationMode.LiveRecording;
        }

        public override void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            // Execute checks CanExecute itself, so a direct call in the wrong state does nothing.
            if (!CanExecute(parameter))
            {
                return;
            }
            var main = MainViewModel.Current;
            try
            {
                // The status is switched before acquisition starts, and the catch resets it to
                // Manual if starting throws.
                main.MeasurementContextViewModel.OperationMode.Status = EOperationMode.LiveRecording;
                main.MainCommands.ImageAcquisition.LiveAcqisitionStart(main.MeasurementSetting.SelectedChannel, Model.Models.R104.EAcquisitionMode.Live);
            }
            catch (Exception ex)
            {
                main.MeasurementContextViewModel.OperationMode.Status = EOperationMode.Manual;
                // Logged only; no message box is shown.
                Provider.Current.WriteLog(new HandledException { Information = "Error LiveStartCommand", InnerException = ex });
            }
        }
    }

    /// <summary>ライブ表示の停止</summary>
    public class LiveStopCommand : CommandBase
    {
        public override bool CanExecute(object parameter)
        {
            var context = MainViewModel.Current?.MeasurementContextViewModel;
            return context != null && context.OperationMode.Status == EOperationMode.LiveRecording;
        }

        public override void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            if (!CanExecute(parameter))
            {
                return;
            }
            var main = MainViewModel.Current;
            try
            {
                // The finally puts the status back to Manual even when ending acquisition throws,
                // and with no catch that exception still reaches the caller.
                main.MainCommands.ImageAcquisition.LiveAcqisitionEnd();
            }
            finally
            {
                main.MeasurementContextViewModel.OperationMode.Status = EOperationMode.Manual;
            }
        }
    }
}
