/*
 * Backs the equipment status view: it exposes bindable chamber temperature, CO2, flow, water
 * supply, camera temperature and XY stage speed values held in an EquipmentStatus model, together
 * with commands that push those settings to devices through MainViewModel.Current's device manager
 * and action-list maker. A System.Threading.Timer drives polling. EnvironmentTimer_Tick runs the
 * equipment status query (loader position, laser interlock, attachment detection) and then the
 * action list that EnvironmentTimerStart builds. When the detected attachment changes,
 * ISITemperature is replaced and environment control is reapplied. Polling runs on thread-pool
 * threads, so property notifications and UI work are marshalled to the WPF dispatcher. Laser power
 * calibration stops polling, runs each epi light source through LaserPowerCalibrator on a worker
 * task behind a cancellable progress dialog, and restarts polling once its result box is
 * dismissed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.Utility.WpfControlLibrary;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// This class represents the ViewModel class for equipment status view.
    /// </summary>
    /// <seealso cref="GalaSoft.MvvmLight.ViewModelBase" />
    public class EquipmentStatusViewModel : ViewModelBase
    {
        // NA表記用文字列
        public static readonly string NA_STRING = "--.-";

        /// <summary>
        /// The chamber caption
        /// </summary>
        private const string ICMChanberCaption = "Chamber";

        /// <summary>
        /// The calibrate laser command
        /// </summary>
        public RelayCommand<object> calibrateLaserCommand;

        /// <summary>
        /// The calibrate laser command
        /// </summary>
        public ICommand CalibrateLaserCommand
        {
            // Builds the command on first read; later reads return the same instance. The execute
            // side starts the confirmation flow in CalibrateLaser, and the can-execute side gates
            // it on equipment state, measurement state and machine state.
            get
            {
                if (calibrateLaserCommand == null)
                {
                    calibrateLaserCommand = new RelayCommand<object>(
                        (object param) =>
                        {
                            this.CalibrateLaser();
                        },
                        (object param) =>
                        {
                            // Counts only light sources whose parameter type is Epi. These are the
                            // sources the calibration loop iterates, so an empty set disables the
                            // command instead of running a calibration with nothing to do.
                            var lights = MainViewModel.Current.EquipmentProvider.Config.LightSourceList.Where(
                                l => l.ToLightSourceParameter().Type == LightSourceType.Epi);

                            // Enabled only when every check holds: equipment Ready, measurement
                            // Idle or Error, machine type CV1000, and an objective lens selected.
                            // For example, a Ready machine in Error state with a lens and two epi
                            // lasers returns true, while any failed check falls through to false.
                            if (MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Ready)
                            {
                                if (
                                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                                    ||
                                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Error)
                                {
                                    if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.CV1000
                                    && MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens != null)
                                    {
                                        return lights.Count() > 0;
                                    }
                                }
                            }
                            return false;
                        });
                }
                return calibrateLaserCommand;
            }
        }


        /// <summary>
        /// レーザーパワーの校正を行います。
        /// </summary>
        public void CalibrateLaser()
        {
            // レーザーパワー校正の確認
            var mes = "Do you want to calibrate the laser power?";
            var img = MessageBoxImage.Question;
            var title = "Laser-Power Calibration";
            // Answering No returns before polling is stopped or the worker is started, so nothing
            // on the device changes.
            if (MessageBox.Show(Application.Current.MainWindow, mes, title, MessageBoxButton.YesNo, img) == MessageBoxResult.No)
            { return; }

            // 進捗メッセージを画面に表示
            var mes2 = "Please wait without any operation during processing.";
            // The progress dialog offers only Cancel and is owned by the main window.
            // CalibrateLaserAsync writes progress text into it and closes it when the worker ends.
            var msgdlg = new CVMessageDialog { Title = title, Message = mes2, Buttons = new EDialogButton[] { EDialogButton.Cancel }, Owner = Application.Current.MainWindow, Topmost = false };
            // Receives the outcome when CalibrateLaserAsync finishes: a completion flag, a cancel
            // flag, and one (source name, exception) pair per failure. Cancel is checked first,
            // then errors, then completion. A cancel pressed after a failure was already recorded
            // leaves the cancel flag false, so the error list is shown instead of "Canceled".
            Action<bool, bool, List<Tuple<string, Exception>>> completedAct = (isCompleted, isCanceled, exs) =>
            {
                var results = new StringBuilder();
                img = MessageBoxImage.Asterisk;
                if (isCanceled == true)
                {
                    results.Append("Canceled");
                    img = MessageBoxImage.Asterisk;
                }
                else if(exs.Count() > 0)
                {
                    // Builds an error block that lists each failed source. For one failure it
                    // yields "Error", "[", "  Laser A: <message>" and "]", followed by the restart
                    // and log-file guidance lines.
                    results.AppendLine("Error");
                    results.AppendLine("[");
                    foreach (var ex in exs)
                    {
                        results.AppendLine("  " + ex.Item1 + ": " + ex.Item2.Message);
                    }
                    results.AppendLine("]");
                    results.AppendLine("Please restart software.");
                    results.AppendLine("In case you find the same error after restart, please take a screenshot of the popup-window and send us a log file.");
                    results.Append("How to get log file? ( CVSysRep___******.zip)Help -> Make analysis report");
                    img = MessageBoxImage.Error;
                }
                else if (isCompleted == true)
                {
                    results.Append("Completed");
                    img = MessageBoxImage.Asterisk;
                }
                // If no branch matched (not canceled, no errors, not completed), the box shows an
                // empty message with the Asterisk icon. Polling resumes only after this box is
                // dismissed, because StartWatchEnvironment follows it.
                MessageBox.Show(Application.Current.MainWindow, results.ToString(), title, MessageBoxButton.OK, img);
                this.StartWatchEnvironment();
            };
            // Polling is stopped before the worker starts, so timer ticks do not send device
            // queries while the calibration drives the revolver and lasers.
            this.StopWatchEnvironment();
            // CalibrateLaserAsync is async void and returns at its first await. ShowDialog then
            // blocks here in a modal loop. The await's continuation later runs on this UI thread,
            // closes the dialog and calls completedAct.
            this.CalibrateLaserAsync(msgdlg, completedAct);
            msgdlg.ShowDialog();
        }

        /// <summary>
        /// Lock object that serializes reads and writes of the cancel flag between the dialog
        /// callback and the completion code.
        /// </summary>
        private object obj = new object();
        private bool cancelBtnPushed;
        public bool CancelBtnPushed
        {
            get { lock (obj) { return cancelBtnPushed; } }
            set { lock (obj) { cancelBtnPushed = value; } }
        }
        /// <summary>
        /// Runs the calibration on a thread-pool task and coordinates with the dialog. A cancel
        /// from the dialog cancels the token, and the dialog's close callback waits on an
        /// AutoResetEvent until the worker has restored the revolver and laser enhancement. The
        /// finally block closes the dialog, reports through completedAct, and disposes the event
        /// and the token source.
        /// </summary>
        private async void CalibrateLaserAsync(CVMessageDialog msgdlg, Action<bool, bool, List<Tuple<string, Exception>>> completedAct)
        {
            // Reset on each run, because the flag is an instance member that keeps its value from
            // an earlier calibration.
            this.CancelBtnPushed = false;
            bool isCompleted = false;
            var exceptions = new List<Tuple<string, Exception>>();

            // Declared outside the try so the finally block can dispose them. The null checks
            // there cover a failure before they are assigned.
            AutoResetEvent are = null;
            CancellationTokenSource tsrc = null;
            try
            {
                are = new AutoResetEvent(false);
                tsrc = new CancellationTokenSource();
                // Captures isCompleted and exceptions, which the worker updates. Cancel is
                // honoured only while the run is incomplete, and the cancel flag is raised only if
                // no source has failed yet. WaitOne then holds the callback until the worker
                // signals that restoration has finished.
                msgdlg.ClosedCallbackDelegate = (sender, selectedBtn) =>
                    {
                        if (isCompleted == false)
                        {
                            if (selectedBtn == EDialogButton.Cancel || selectedBtn == EDialogButton.NegativeOrNosOrCancel)
                            {
                                if (exceptions.Count() == 0) { this.CancelBtnPushed = true; }
                                tsrc.Cancel();
                            }
                        }
                        // If this callback runs after the worker has already signalled, the
                        // auto-reset event is set, so the wait returns at once and consumes the
                        // signal.
                        are.WaitOne();
                    };

                // Laser Calibrate
                var mainVM = MainViewModel.Current;
                // Read before Task.Run, so the worker uses this command instance for stopping
                // every light source.
                var stopBcCmd = mainVM.MainCommands.StopBeamCombiner;
                var title = msgdlg.Title;
                var ct = tsrc.Token;
                // The token passed to Task.Run only stops the task from starting once canceled.
                // Cancellation during the run travels through LaserPowerCalibrator.CancelToken and
                // the OperationCanceledException rethrown below, which ends the task as canceled
                // and is swallowed by the outer catch.
                await Task.Run(() =>
                {
                    // Remembered so the restoration in the finally block can return the revolver
                    // to the lens that was selected before calibration.
                    var currentObj = MainViewModel.Current.MeasurementSetting.SelectedObjectiveLens;
                    try
                    {
                        msgdlg.Action = "Preparing...";

                        // Moves the revolver to a fixed position without the final Z move, and
                        // turns laser enhancement off before any source is measured.
                        var optObj = new ObjectiveLens() { RevolverPosition = 7 };
                        this.ChangeRevolverPos(optObj.RevolverPosition.Value, false);
                        this.SetLaserEnhance(false);

                        // 全光源を停止します
                        foreach (var light in mainVM.EquipmentProvider.Config.LightSourceList)
                        {
                            // Each light source is stopped through StopBeamCombiner with its
                            // index. A failure on one source is logged and the loop continues with
                            // the next, so one faulty source does not keep the others lit.
                            var i = light.ToLightSourceParameter().LightSourceIndex;
                            try
                            {
                                if (stopBcCmd.CanExecute(null)) { stopBcCmd.Execute(i); }
                            }
                            catch (Exception ex)
                            {
                                Provider.Current.WriteLog(new HandledException { Information = this.GetType().Name, InnerException = ex });
                            }
                        }

                        // Only epi light sources are calibrated, which matches the filter in the
                        // command's can-execute check.
                        foreach (var ls in mainVM.EquipmentProvider.Config.LightSourceList.Where(
                            l => l.ToLightSourceParameter().Type == LightSourceType.Epi))
                        {
                            // Prefix for every trace line of this source. Title "Laser-Power
                            // Calibration" and source "Laser A" give "Laser-Power Calibration
                            // Laser A start.".
                            var i2 = title + " " + ls.Name;
                            Stopwatch time = new Stopwatch();

                            // Progress is an integer percent. For counter 3 of totalCount 8, 300 /
                            // 8 gives 37 (integer division truncates), shown as "Laser A: 37%".
                            Action<int, int> progChange = (counter, totalCount) =>
                            {
                                msgdlg.Action = ls.Name + ": " + ((counter * 100) / totalCount) + "%";
                            };

                            try
                            {
                                Provider.Current.WriteLog(new TraceLog { Information = i2 + " start." });
                                time.Restart();
                                // A source that is not a Laser makes laser null, so the first
                                // property read throws. That failure lands in the general catch
                                // below like any other failure of this source.
                                var laser = ls as Laser;
                                var results = string.Empty;
                                // Targets and limits come from the laser's
                                // PowerCalibrationSetting, converted to double. Device handles,
                                // the progress callback, the cancel token and the save-memory
                                // action are handed to the calibrator.
                                var lpc = new LaserPowerCalibrator
                                {
                                    WorkingDirectory = FolderUtil.GetCalibrationLogFolder(),
                                    MaxTargetPower_mw = Convert.ToDouble(laser.PowerCalibrationSetting.TargetValue),
                                    MaxPower_mw = Convert.ToDouble(laser.PowerCalibrationSetting.Max),
                                    MinPower_mw = Convert.ToDouble(laser.PowerCalibrationSetting.Min),
                                    AverageCount = laser.PowerCalibrationSetting.MonitorAverageCount,
                                    PowerStep_percent = laser.PowerCalibrationSetting.MonitorPowerStep,
                                    LightSourceName = laser.Name,
                                    LightSourceIndex = laser.LightSourceIndex,
                                    DeviceBeam = mainVM.DeviceManager.DeviceBeam,
                                    DeviceLaserPowerMonitor = mainVM.DeviceManager.DeviceLaserPowerMonitor,
                                    DeviceUtility = mainVM.DeviceManager.DeviceUtility,
                                    ProgressChanged = progChange,
                                    CancelToken = ct,
                                    SaveMemoryDelig = () => {
                                        mainVM.ActionListMaker.MakeSaveMemory(
                                            mainVM.EquipmentProvider.Config.MachineType,
                                            ESaveMemoryMode.Inspection,
                                            mainVM.AppModel.EquipmentProvider.OptionUnits.IsTemperatureControlUnit
                                            ).Exec();
                                    }
                                };
                                // results receives the calibrator's message. Both log lines below
                                // are written before the success check, so readings are logged for
                                // failed runs too. For example, SignalHi_mw 12.34 is logged as
                                // 12.3, and a linearity of 3.6 is rounded to a whole 4.
                                var b = lpc.CalibrateLaserPowerAutomatically(ref results);
                                Provider.Current.WriteLog(new TraceLog
                                {
                                    Information = i2
                                    + " Laser Power[Max: " + Math.Round(lpc.SignalHi_mw, 1) + "mw"
                                    + ", Target: " + Math.Round(lpc.MaxTargetPower_mw, 1) + "mw]"
                                });
                                Provider.Current.WriteLog(new TraceLog
                                {
                                    Information = i2
                                    + " Laser Linearity[Current: " + Math.Round(lpc.MaxLinearity_percent) + "%"
                                    + ", Permission Level: "
                                    + Math.Round(laser.PowerCalibrationSetting.LinearityPermissionLevel) + "%"
                                    + "]"
                                });

                                // A false result is turned into an exception that carries the
                                // calibrator's message, so it follows the same record-and-ask path
                                // as any other failure.
                                if (b == false)
                                {
                                    throw new System.InvalidOperationException(results);
                                }

                                // The CSV name joins the formatted date, the last folder name of
                                // the user setting folder, and the source name. A folder ending in
                                // "UserA" and source "Laser A" give "<date>_UserA_Laser A.csv".
                                // The file is written only after a successful calibration.
                                var date = DateTime.Now.ToString(CV1000DateFormat.FileNameFormat);
                                var usn = new DirectoryInfo(FolderUtil.GetUserSettingFolder()).Name;
                                var fn = date + "_" + usn + "_" + lpc.LightSourceName + ".csv";
                                lpc.WriteResultAsCSVFile(fn);
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation is rethrown rather than recorded, so it leaves the
                                // loop, skips the completion flag and is not reported as an error.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Each failure is logged and recorded under the source name. The
                                // user is then asked, with the progress dialog as owner and Yes as
                                // default, whether to continue: Yes moves to the next source, No
                                // ends the loop.
                                time.Stop();
                                Provider.Current.WriteLog(new HandledException { Information = this.GetType().Name, InnerException = ex });
                                exceptions.Add(new Tuple<string, Exception>(ls.Name, ex));
                                var res = MessageBoxResult.No;
                                var mes = ls.Name + ": " + ex.Message + Environment.NewLine + "Do you want to continue the laser calibration of the next?";
                                // Dispatcher.Invoke blocks the worker until the prompt is
                                // answered, so no further source starts meanwhile.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    res = MessageBox.Show(msgdlg, mes, title, MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.Yes);
                                }, DispatcherPriority.Send, ct);
                                if (res == MessageBoxResult.Yes) { continue; }
                                else { break; }
                            }
                            finally
                            {
                                // Runs after success, failure and cancel alike. After a failure
                                // the stopwatch was already stopped, so the elapsed time covers
                                // the work up to the exception.
                                Provider.Current.WriteLog(new TraceLog { Information = i2 + " end. Elapsed: " + time.ElapsedMilliseconds + "ms" });
                            }
                        }

                        // Completion requires every source to have succeeded. One recorded failure
                        // leaves isCompleted false, even if the user chose to continue.
                        if (exceptions.Count() < 1) { isCompleted = true; }
                    }
                    finally
                    {
                        // Restoration runs whatever happened above. The revolver returns to the
                        // earlier lens with the Z move allowed, and laser enhancement returns to
                        // the acquisition setting.
                        try
                        {
                            this.ChangeRevolverPos(currentObj.RevolverPosition.Value, true); //最後は戻す。
                            this.SetLaserEnhance(MainViewModel.Current.ChannelAcquisitionSettingViewModel.DoLaserEnhancement);
                        }
                        finally
                        {
                            // Signalled in its own finally, so the dialog callback waiting on the
                            // event is released even if restoration throws.
                            are.Set();
                        }
                    }
                }, ct);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other exception, including one thrown during restoration, is recorded under
                // the name "Task" so that the result box lists it.
                Provider.Current.WriteLog(new HandledException { Information = this.GetType().Name, InnerException = ex });
                // なんらかのエラーが発生して終了した場合もここに来る
                exceptions.Add(new Tuple<string, Exception>("Task", ex));
            }
            finally
            {
                // The progress dialog is closed first. The result is then reported with the cancel
                // flag as it stands now, and the event and token source are disposed last.
                msgdlg.Close();
                completedAct(isCompleted, this.CancelBtnPushed, exceptions);
                if (tsrc != null) { tsrc.Dispose(); }
                if (are != null) { are.Dispose(); }
            }
        }

        /// <summary>
        /// The Z axis always moves to DogUp before the revolver turns. The second Z move runs only
        /// when isAllowMovingZFirstPos is true, which the calibration passes only when restoring
        /// the original lens.
        /// </summary>
        private void ChangeRevolverPos(int param, bool isAllowMovingZFirstPos)
        {
            // 下降させる
            MainViewModel.Current.DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.DogUp);
            // レボルバ回転させる
            MainViewModel.Current.DeviceManager.DeviceMSRevolver.SetPos(param);

            if (isAllowMovingZFirstPos)
            {
                MainViewModel.Current.DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.ZCwPos);
            }
        }

        /// <summary>
        /// Builds the laser enhancement action list for the requested state and runs it
        /// immediately.
        /// </summary>
        private void SetLaserEnhance(bool isOn)
        {
            var maker = MainViewModel.Current.ActionListMaker;
            var el = maker.MakeActionListLaserEnhancement(isOn);
            el.Exec();
        }


        /// <summary>
        /// Gets or sets the speed of the x y stage.
        /// </summary>
        /// <value>
        /// The speed of the x y stage.
        /// </value>
        public int XYStageSpeed
        {

            get { return this.model.XYStageSpeed; }
            // Stores the speed in the model, then re-derives the selected list entry by Number.
            // SingleOrDefault yields null when no entry matches and throws if two entries share a
            // Number. For example, speed 3 selects the 20 mm/s "(Fast,Default)" entry of the
            // default list.
            set
            {
                this.model.XYStageSpeed = value;
                RaisePropertyChanged("XYStageSpeed");
                // speedSettingInfoListのSelectedItem変更の通知を追加.
                if (speedSettingInfolist != null)
                {
                    var info = speedSettingInfolist.SingleOrDefault(item => item.Number == XYStageSpeed);
                    selectedSpeedSettingInfo = info;
                    RaisePropertyChanged("SelectedSpeedSettingInfo");
                }
            }
        }

        /// <summary>
        /// The speed setting info list
        /// </summary>
        List<SpeedSettingInfo> speedSettingInfolist = SpeedSettingInfo.GenDefault();

        /// <summary>
        /// Gets or sets the speed setting information list.
        /// </summary>
        /// <value>
        /// The speed setting information list.
        /// </value>
        public List<SpeedSettingInfo> SpeedSettingInfoList
        {
            // Replacing the list does not refresh the selection. The selection is re-derived on
            // the next XYStageSpeed write, or on the next read while the cached selection is null.
            get { return speedSettingInfolist; }
            set
            {
                speedSettingInfolist = value;
                RaisePropertyChanged("SpeedSettingInfoList");
            }
        }

        /// <summary>
        /// The selected speed setting information
        /// </summary>
        SpeedSettingInfo selectedSpeedSettingInfo = null;

        /// <summary>
        /// Gets or sets information about the selected speed setting.
        /// </summary>
        /// <value>
        /// Information about the selected speed setting.
        /// </value>
        public SpeedSettingInfo SelectedSpeedSettingInfo
        {
            // The selection is lazily derived from XYStageSpeed while the cache is null. Setting
            // it only changes the selection; the stage speed changes only when
            // SetStageSpeedCommand runs.
            get
            {
                if (selectedSpeedSettingInfo == null)
                {
                    var info = speedSettingInfolist.SingleOrDefault(item => item.Number == XYStageSpeed);
                    selectedSpeedSettingInfo = info;
                }
                return selectedSpeedSettingInfo;
            }
            set
            {
                selectedSpeedSettingInfo = value;
                RaisePropertyChanged("SelectedSpeedSettingInfo");
            }
        }

        /// <summary>
        /// Snapshot taken when editing starts and restored when editing is cancelled.
        /// </summary>
        private EquipmentStatusViewModel.SpeedSettingInfo previousSelectedSpeedSettingInfo;

        /// <summary>
        /// XYステージ速度設定の実行コマンド
        /// </summary>
        public DelegateCommand<string> setStageSpeedCommand;

        /// <summary>
        /// XYステージ速度 設定／キャンセル ボタン UI有効化／無効化用
        /// </summary>
        public DelegateCommand<bool> editingStartCancelCommand;

        /// <summary>
        /// XYステージ速度設定の実行コマンド
        /// </summary>
        public ICommand SetStageSpeedCommand
        {
            // Created on first read. EditingStartCancel_Execute refreshes this field directly, so
            // this property must have been read before editing is started or cancelled.
            get
            {
                if (setStageSpeedCommand == null)
                {
                    setStageSpeedCommand = new DelegateCommand<string>(SetXYStageSpeedCommand_Execute, SetXYStageSpeedCommand_CanExecute);
                }
                return setStageSpeedCommand;
            }
        }

        /// <summary>
        /// XYステージ速度 設定／キャンセル ボタン UI有効化／無効化用
        /// </summary>
        public ICommand EditingStartCancelCommand
        {
            // The command parameter is true to start editing and false to cancel it.
            get
            {
                if (editingStartCancelCommand == null)
                {
                    editingStartCancelCommand = new DelegateCommand<bool>(EditingStartCancel_Execute);
                }
                return editingStartCancelCommand;
            }
        }

        /// <summary>
        /// setStageSpeedCommand用のCanExecuteメソッド
        /// </summary>
        /// <param name="parameter">XYStageSpeed</param>
        /// <returns>編集中かどうか</returns>
        public Boolean SetXYStageSpeedCommand_CanExecute(String parameter)
        {
            // Allowed only while equipment is Ready, measurement is Idle or ChannelEditMode, and a
            // speed edit is in progress. For example, Ready and Idle but not editing returns
            // false.
            if (MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Ready)
            {
                if (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                    || MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.ChannelEditMode)
                {
                    return this.IsSpeedParamEditing;
                }

            }
            return false;
        }

        /// <summary>
        /// setStageSpeedCommand用のExecuteメソッド
        /// </summary>
        /// <param name="parameter">XYStageSpeed</param>
        public void SetXYStageSpeedCommand_Execute(String parameter)
        {
            // Editing ends first. The selected Number is then sent to the stage and written to
            // XYStageSpeed, and finally copied into the protocol's MoveMode so the protocol
            // carries the new speed. Any failure is logged and shown in an error box.
            try
            {
                Provider.Current.WriteLog(new TraceLog { ClassName = this.GetType().ToString(), MethodName = System.Reflection.MethodBase.GetCurrentMethod().Name, Information = parameter.ToString() });
                this.IsSpeedParamEditing = false;
                this.SetXYStageSpeed(this.selectedSpeedSettingInfo.Number);
                MainViewModel.Current.ProtocolProvider.MeasurementProtocol.MeasurementTarget.EnvironmentSetting.XYStageControlParameter.MoveMode = this.XYStageSpeed;
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException { InnerException = ex });
                MessageBox.Show(Application.Current.MainWindow, ex.Message, "Set XYStage Speed", MessageBoxButton.OK, MessageBoxImage.Error);
                MainViewModel.Current.ChannelAcquisitionSettingViewModel.DoLaserEnhancement = false;
            }
        }

        /// <summary>
        /// XYステージの速度設定
        /// </summary>
        /// <param name="speed">Speed</param>
        private void SetXYStageSpeed(int speed)
        {
            // The device command runs before the property is updated, so a failing command leaves
            // XYStageSpeed and the selection at their previous values.
            var maker = MainViewModel.Current.ActionListMaker;
            maker.MakeXYStageSpeed(speed).Exec();

            this.XYStageSpeed = speed;
        }

        /// <summary>
        /// 編集開始キャンセルの実行
        /// </summary>
        /// <param name="start">Startフラグ</param>
        public void EditingStartCancel_Execute(Boolean start)
        {
            // Starting takes a snapshot of the current selection, and cancelling restores it. Both
            // cases refresh SetStageSpeedCommand's enablement, marshalled to the UI thread when
            // called from another thread.
            if (start)
            {
                previousSelectedSpeedSettingInfo = this.SelectedSpeedSettingInfo;
            }
            else
            {
                this.SelectedSpeedSettingInfo = previousSelectedSpeedSettingInfo;
            }
            Action act = () => this.setStageSpeedCommand.RaiseCanExecuteChanged();
            if (System.Threading.Thread.CurrentThread != Application.Current.Dispatcher.Thread)
            { Application.Current.Dispatcher.Invoke(act); }
            else { act(); }
        }

        /// <summary>
        /// XYステージ速度の編集中フラグ
        /// </summary>
        private Boolean isSpeedParamEditing;

        /// <summary>
        /// XYステージ速度の編集中かどうか
        /// </summary>
        public Boolean IsSpeedParamEditing
        {
            // Read by SetXYStageSpeedCommand_CanExecute. Changing this flag does not refresh that
            // command by itself; EditingStartCancel_Execute does.
            get { return this.isSpeedParamEditing; }
            set
            {
                this.isSpeedParamEditing = value;
                RaisePropertyChanged("IsSpeedParamEditing");
            }
        }

        /// <summary>
        /// ステージのEquipmentStatusModel.
        /// </summary>
        private Welbetor.LS.ICM.Model.Models.EquipmentStatus model;

        /// <summary>
        /// The water supply is error.
        /// </summary>
        bool waterSupplyHasError = false;

        /// <summary>
        /// JIG状態取得.
        /// </summary>
        private JigModeType jigMode;

        /// <summary>
        /// JigMode取得.
        /// </summary>
        public JigModeType JigMode
        {
            // Read by ReadChamberAttachmentStatus to choose which jig ID replaces the generic jig
            // ID. Setting it raises no change notification.
            get { return jigMode; }
            set
            {
                this.jigMode = value;
            }
        }

        /// <summary>
        /// Gets or sets Temperature Setting Box Display.
        /// </summary>
        /// <value>
        /// Temperature Setting Box Display.
        /// </value>
        public BoolSettingItemBase IsTemperatureControlEnabled
        {
            get { return this.model.IsTemperatureControlEnabled; }
            // Replacing the setting object notifies the derived IsTempCtrlUIEnabled and
            // IsTempCtrlUIDisabled properties, not this property itself.
            set
            {
                this.model.IsTemperatureControlEnabled = value;
                RaisePropertyChanged("IsTempCtrlUIEnabled");
                RaisePropertyChanged("IsTempCtrlUIDisabled");
            }
        }

        /// <summary>
        /// Gets or sets CO2 Environment Setting Box Display.
        /// </summary>
        /// <value>
        /// CO2 Envirionment Setting Box Display
        /// </value>
        public BoolSettingItemBase IsCO2ControlEnabled
        {
            get { return this.model.IsCO2ControlEnabled; }
            // Replacing the setting object notifies the two derived CO2 UI properties, not this
            // property itself.
            set
            {
                this.model.IsCO2ControlEnabled = value;
                RaisePropertyChanged("IsCO2CtrlUIEnabled");
                RaisePropertyChanged("IsCO2CtrlUIDisabled");
            }
        }

        /// <summary>
        /// Gets or sets Flow Setting Box Display.
        /// </summary>
        /// <value>
        /// Flow Setting Box Display.
        /// </value>
        public BoolSettingItemBase IsFlowControlEnabled
        {
            get { return this.model.IsFlowControlEnabled; }
            // Replacing the setting object notifies the two derived flow UI properties, not this
            // property itself.
            set
            {
                this.model.IsFlowControlEnabled = value;
                RaisePropertyChanged("IsFlowCtrlUIEnabled");
                RaisePropertyChanged("IsFlowCtrlUIDisabled");
            }
        }

        /// <summary>
        /// UI有効・Temp設定持ち.
        /// </summary>
        public bool IsTempCtrlMountedAndEnabled
        {
            get
            {
                Boolean resultOfTempCtrlMountedAndEnabled;
                // Each link is null-checked in order, and && stops at the first failure. A missing
                // main view model, provider, config, option units or setting therefore yields
                // false instead of an exception. The result is true only when the unit is fitted
                // and its setting is on.
                resultOfTempCtrlMountedAndEnabled = (MainViewModel.Current != null &&
                    MainViewModel.Current.EquipmentProvider != null &&
                    MainViewModel.Current.EquipmentProvider.Config != null &&
                    MainViewModel.Current.EquipmentProvider.OptionUnits != null &&
                    this.IsTemperatureControlEnabled != null &&
                    MainViewModel.Current.EquipmentProvider.OptionUnits.IsTemperatureControlUnit &&
                    this.IsTemperatureControlEnabled.Value);
                return resultOfTempCtrlMountedAndEnabled;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [is temperature ctrl mounted and disabled].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is temperature ctrl mounted and disabled]; otherwise, <c>false</c>.
        /// </value>
        public bool IsTempCtrlMountedAndDisabled
        {
            get
            {
                // Unlike the Enabled variant, there are no null checks, so the option units and
                // IsTemperatureControlEnabled must exist. True only when the unit is fitted and
                // the setting is off; with no unit fitted, both variants are false.
                return MainViewModel.Current.EquipmentProvider.OptionUnits.IsTemperatureControlUnit &&
                       !this.IsTemperatureControlEnabled.Value;
            }
        }

        /// <summary>
        /// UI有効とCO2 Setting.
        /// </summary>
        public bool IsCO2CtrlMountedAndEnabled
        {
            get
            {
                Boolean resultOfCO2CtrlMountedAndEnabled;
                // Same null-checked chain as the temperature variant, applied to the CO2 unit and
                // its setting.
                resultOfCO2CtrlMountedAndEnabled = (MainViewModel.Current != null &&
                    MainViewModel.Current.EquipmentProvider != null &&
                    MainViewModel.Current.EquipmentProvider.Config != null &&
                    MainViewModel.Current.EquipmentProvider.OptionUnits != null &&
                    this.IsCO2ControlEnabled != null &&
                    MainViewModel.Current.EquipmentProvider.OptionUnits.IsCO2ControlUnit &&
                    this.IsCO2ControlEnabled.Value);
                return resultOfCO2CtrlMountedAndEnabled;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [is co2 ctrl mounted and disabled].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is co2 ctrl mounted and disabled]; otherwise, <c>false</c>.
        /// </value>
        public bool IsCO2CtrlMountedAndDisabled
        {
            get
            {
                // No null checks, as in the temperature variant. False when no CO2 unit is fitted.
                return MainViewModel.Current.EquipmentProvider.OptionUnits.IsCO2ControlUnit &&
                       !this.IsCO2ControlEnabled.Value;
            }
        }

        /// <summary>
        /// UI有効性Temp設定持ち
        /// </summary>
        public bool IsTempCtrlUIEnabled
        {
            // Reads the setting's Value directly, so a null setting object throws here.
            get { return IsTemperatureControlEnabled.Value; }
            // The assigned value is not used: any write turns the setting on, and a write to
            // IsTempCtrlUIDisabled turns it off. Both setters notify the pair, so bound two-option
            // controls stay in step.
            set
            {
                IsTemperatureControlEnabled.Value = true;
                RaisePropertyChanged("IsTempCtrlUIEnabled");
                RaisePropertyChanged("IsTempCtrlUIDisabled");
            }
        }

        /// <summary>
        /// UI無効性Temp設定なし
        /// </summary>
        public bool IsTempCtrlUIDisabled
        {
            // Always the inverse of IsTempCtrlUIEnabled.
            get { return !IsTempCtrlUIEnabled; }
            set
            {
                IsTemperatureControlEnabled.Value = false;
                RaisePropertyChanged("IsTempCtrlUIEnabled");
                RaisePropertyChanged("IsTempCtrlUIDisabled");
            }
        }

        /// <summary>
        /// UI有効性CO2設定持ち.
        /// </summary>
        public bool IsCO2CtrlUIEnabled
        {
            get { return IsCO2ControlEnabled.Value; }
            // Any write turns CO2 control on; writing IsCO2CtrlUIDisabled turns it off. Both
            // setters notify the pair.
            set
            {
                IsCO2ControlEnabled.Value = true;
                RaisePropertyChanged("IsCO2CtrlUIEnabled");
                RaisePropertyChanged("IsCO2CtrlUIDisabled");
            }
        }

        /// <summary>
        /// UI無効性CO2設定なし.
        /// </summary>
        public bool IsCO2CtrlUIDisabled
        {
            get { return !IsCO2CtrlUIEnabled; }
            set
            {
                IsCO2ControlEnabled.Value = false;
                RaisePropertyChanged("IsCO2CtrlUIEnabled");
                RaisePropertyChanged("IsCO2CtrlUIDisabled");
            }
        }

        /// <summary>
        /// UI有効性Flow設定持ち.
        /// </summary>
        public bool IsFlowCtrlUIEnabled
        {
            get { return IsFlowControlEnabled.Value; }
            // Any write turns flow control on; writing IsFlowCtrlUIDisabled turns it off. Both
            // setters notify the pair.
            set
            {
                IsFlowControlEnabled.Value = true;
                RaisePropertyChanged("IsFlowCtrlUIEnabled");
                RaisePropertyChanged("IsFlowCtrlUIDisabled");
            }
        }

        /// <summary>
        /// UI無効性Flow設定なし.
        /// </summary>
        public bool IsFlowCtrlUIDisabled
        {
            get { return !IsFlowCtrlUIEnabled; }
            set
            {
                IsFlowControlEnabled.Value = false;
                RaisePropertyChanged("IsFlowCtrlUIEnabled");
                RaisePropertyChanged("IsFlowCtrlUIDisabled");
            }
        }

        /// <summary>
        /// The is flow control UI show
        /// </summary>
        private Boolean isFlowControlUIShow = false;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is flow control UI show.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is flow control UI show; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsFlowControlUIShow
        {
            get
            {
                // Each read inverts the flow setting, notifies, restores it and notifies again
                // before returning the stored show flag. Listeners of the flow UI properties
                // therefore receive two rounds of notifications, while the final value stays
                // unchanged.
                var oldV = this.IsFlowControlEnabled.Value;
                this.IsFlowControlEnabled.Value = !oldV;
                RaisePropertyChanged("IsFlowCtrlUIEnabled");
                RaisePropertyChanged("IsFlowCtrlUIDisabled");
                this.IsFlowControlEnabled.Value = oldV;
                RaisePropertyChanged("IsFlowCtrlUIEnabled");
                RaisePropertyChanged("IsFlowCtrlUIDisabled");
                return this.isFlowControlUIShow;
            }
            set
            {
                this.isFlowControlUIShow = value;
                RaisePropertyChanged("IsFlowControlUIShow");
            }
        }

        /// <summary>
        /// Gets or sets the chamber temperatures.
        /// attributeも含まれている。.
        /// </summary>
        /// <value>
        /// The chamber temperatures.
        /// </value>
        public NumericSettingItemBase<decimal> ChamberTemperature_degree
        {
            // The setting object carries the value plus attributes such as caption and unit, which
            // QueryChamberTemperature reads. The Setting and TextSetting properties below expose
            // its value and a separate edit buffer.
            get { return this.model.ChamberTemperature_degree; }
            set
            {
                this.model.ChamberTemperature_degree = value;
                RaisePropertyChanged("ChamberTemperature_degree");
            }
        }

        /// <summary>
        /// value値を直接操作する.
        /// </summary>
        public decimal SettingChamberTemperature_degree
        {
            // Reads and writes the Value inside ChamberTemperature_degree. Replacing that object
            // changes what this returns without raising a notification for this name.
            get { return this.model.ChamberTemperature_degree.Value; }
            set
            {
                this.model.ChamberTemperature_degree.Value = value;
                RaisePropertyChanged("SettingChamberTemperature_degree");
            }
        }

        /// <summary>
        /// The text setting chamber temperature deg
        /// </summary>
        private decimal textSettingChamberTemperature_degree;

        /// <summary>
        /// Gets or sets the chamber temperatures f.
        /// </summary>
        /// <value>
        /// The chamber temperatures f.
        /// </value>
        public decimal TextSettingChamberTemperature_degree
        {
            // Edit buffer for the text box, kept apart from the applied setting.
            // EditableChamberTemperature's setter copies the applied value into it, which discards
            // unapplied input.
            get { return this.textSettingChamberTemperature_degree; }
            set
            {
                this.textSettingChamberTemperature_degree = value;
                RaisePropertyChanged("TextSettingChamberTemperature_degree");
            }
        }

        /// <summary>
        /// Gets or sets the co2 concentrations.
        /// </summary>
        /// <value>
        /// The co2 concentrations.
        /// </value>
        public NumericSettingItemBase<decimal> CO2Concentration_percent
        {
            // Replaced from the measurement setting by UpdateEnvironmentControllerSetting. The
            // Setting and TextSetting properties below expose its value and an edit buffer.
            get { return this.model.CO2Concentration_percent; }
            set
            {
                this.model.CO2Concentration_percent = value;
                RaisePropertyChanged("CO2Concentration_percent");
            }
        }

        /// <summary>
        /// セットされる設定値.
        /// </summary>
        public decimal SettingCO2Concentration_percent
        {
            // Reads and writes the Value inside CO2Concentration_percent, so replacing that object
            // changes the result without a notification for this name.
            get { return this.model.CO2Concentration_percent.Value; }
            set
            {
                this.model.CO2Concentration_percent.Value = value;
                RaisePropertyChanged("SettingCO2Concentration_percent");
            }
        }

        /// <summary>
        /// The text setting co2 concentration deg
        /// </summary>
        private decimal textSettingCO2Concentration_percent;

        /// <summary>
        /// Gets or sets the co2 concentration as edited by text box (%).
        /// </summary>
        /// <value>
        /// The co2 concentration as edited by text box (%).
        /// </value>
        public decimal TextSettingCO2Concentration_percent
        {
            // Edit buffer for the concentration text box. EditableCO2Concentration's setter resets
            // it to the applied value.
            get { return this.textSettingCO2Concentration_percent; }
            set
            {
                this.textSettingCO2Concentration_percent = value;
                RaisePropertyChanged("TextSettingCO2Concentration_percent");
            }
        }

        /// <summary>
        /// Gets or sets the co2 gasflows.
        /// </summary>
        /// <value>
        /// The co2 gasflows.
        /// </value>
        public NumericSettingItemBase<decimal> CO2Gasflow_mlPerMin
        {
            // QueryCO2Concentration reads this object's Value on every CO2 pass, so it must not be
            // null while CO2 polling runs.
            get { return this.model.CO2Gasflow_mlPerMin; }
            set
            {
                this.model.CO2Gasflow_mlPerMin = value;
                RaisePropertyChanged("CO2Gasflow_mlPerMin");
            }
        }
        /// <summary>
        /// value値を直接操作する.
        /// </summary>
        public decimal SettingCO2Gasflow_mlPerMin
        {
            // Reads and writes the Value inside CO2Gasflow_mlPerMin. This is the flow SetCO2 sends
            // when concentration is applied or the CO2 controller is reconfigured.
            get { return this.model.CO2Gasflow_mlPerMin.Value; }
            set
            {
                this.model.CO2Gasflow_mlPerMin.Value = value;
                RaisePropertyChanged("SettingCO2Gasflow_mlPerMin");
            }
        }
        /// <summary>
        /// The text setting CO2 gasflow_ml per min
        /// </summary>
        private decimal textSettingCO2Gasflow_mlPerMin;

        /// <summary>
        /// Gets or sets the co2 gasflow as edited by text box (ml/min).
        /// </summary>
        /// <value>
        /// The co2 gasflow as edited by text box (ml/min).
        /// </value>
        public decimal TextSettingCO2Gasflow_mlPerMin
        {
            // Edit buffer for the gas-flow text box. EditableCO2Gasflow's setter resets it to the
            // applied value.
            get { return this.textSettingCO2Gasflow_mlPerMin; }
            set
            {
                this.textSettingCO2Gasflow_mlPerMin = value;
                RaisePropertyChanged("TextSettingCO2Gasflow_mlPerMin");
            }
        }

        /// <summary>
        /// Gets or sets the camera temperatures.
        /// </summary>
        /// <value>
        /// The camera temperatures.
        /// </value>
        public NumericSettingItemBase<decimal> CameraTemperature_degree
        {
            get { return this.model.CameraTemperature_degree; }
            set
            {
                this.model.CameraTemperature_degree = value;
                RaisePropertyChanged("CameraTemperature_degree");
            }
        }

        /// <summary>
        /// Gets or sets the setting camera temperature deg.
        /// </summary>
        /// <value>
        /// The setting camera temperature deg.
        /// </value>
        public Nullable<decimal> SettingCameraTemperature_degree
        {
            // Written by QueryCameraTemperature from the camera's cooling setpoint; null when the
            // camera reports none.
            get { return this.model.SettingCameraTemperature_degree; }
            set
            {
                this.model.SettingCameraTemperature_degree = value;
                RaisePropertyChanged("SettingCameraTemperature_degree");
            }
        }

        /// <summary>
        /// Gets or sets the camera temperature status.
        /// </summary>
        /// <value>The camera temperature status.</value>
        public string CameraTemperatureStatus
        {
            // Status text from the camera, replaced on every camera query, including with an empty
            // string.
            get { return this.model.CameraTemperatureStatus; }
            set
            {
                this.model.CameraTemperatureStatus = value;
                RaisePropertyChanged("CameraTemperatureStatus");
            }
        }

        /// <summary>
        /// Gets or sets the current temperature caption.
        /// </summary>
        /// <value>The current temperature caption.</value>
        public string CurrentTemperatureCaption
        {
            // UpdateEnvironmentControllerSetting and QueryChamberTemperature set this to the
            // accessor's caption on X1 and to "Chamber" on CV1000.
            get { return this.model.CurrentTemperatureCaption; }
            set
            {
                this.model.CurrentTemperatureCaption = value;
                RaisePropertyChanged("CurrentTemperatureCaption");
            }
        }

        /// <summary>
        /// Gets or sets the current chamber temperature deg.
        /// </summary>
        /// <value>
        /// The current chamber temperature deg.
        /// </value>
        public Nullable<decimal> CurrentChamberTemperature_degree
        {
            // Written on every chamber query from the controller's estimated sample temperature.
            get { return this.model.CurrentChamberTemperature_degree; }
            set
            {
                this.model.CurrentChamberTemperature_degree = value;
                RaisePropertyChanged("CurrentChamberTemperature_degree");
            }
        }

        /// <summary>
        /// Gets or sets the current co2 concentration percent.
        /// </summary>
        /// <value>
        /// The current co2 concentration percent.
        /// </value>
        public Nullable<decimal> CurrentCO2Concentration_percent
        {
            // Set to null by QueryCO2Concentration whenever the pump does not report on; the log
            // then shows "-.-".
            get { return this.model.CurrentCO2Concentration_percent; }
            set
            {
                this.model.CurrentCO2Concentration_percent = value;
                RaisePropertyChanged("CurrentCO2Concentration_percent");
            }
        }

        /// <summary>
        /// Gets or sets the current co2 gasflow ml per min.
        /// </summary>
        /// <value>
        /// The current co2 gasflow ml per min.
        /// </value>
        public Nullable<decimal> CurrentCO2Gasflow_mlPerMin
        {
            get { return this.model.CurrentCO2Gasflow_mlPerMin; }
            set
            {
                this.model.CurrentCO2Gasflow_mlPerMin = value;
                RaisePropertyChanged("CurrentCO2Gasflow_mlPerMin");
            }
        }

        /// <summary>
        /// Gets or sets the current camera temperature deg.
        /// </summary>
        /// <value>
        /// The current camera temperature deg.
        /// </value>
        public Nullable<decimal> CurrentCameraTemperature_degree
        {
            // Written on every camera query from the camera's actual cooling temperature.
            get { return this.model.CurrentCameraTemperature_degree; }
            set
            {
                this.model.CurrentCameraTemperature_degree = value;
                RaisePropertyChanged("CurrentCameraTemperature_degree");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is temperature control unit mounted.
        /// 温調装置・Mounted状態.
        /// </summary>
        public Boolean IsTemperatureControlUnitMounted
        {
            get
            {
                return this.model.IsTemperatureControlUnitMounted;
            }
            set
            {
                // SetChanberControl clears this when the temperature unit returns a command error.
                this.model.IsTemperatureControlUnitMounted = value;
                RaisePropertyChanged("IsTemperatureControlUnitMounted");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is CO2 control unit mounted.
        /// </summary>
        public Boolean IsCo2ControlUnitMounted
        {
            get
            {
                return this.model.IsCo2ControlUnitMounted;
            }
            set
            {
                this.model.IsCo2ControlUnitMounted = value;
                RaisePropertyChanged("IsCo2ControlUnitMounted");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [is variable temperature setting enabled].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is variable temperature setting enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool IsVariableTemperatureSettingEnabled
        {
            // Part of the gate in SetChamberTemperatureCommand_CanExecute. It is copied from the
            // controller accessor when the environment info differs.
            get { return this.model.IsVariableTemperatureSettingEnabled; }
            set
            {
                this.model.IsVariableTemperatureSettingEnabled = value;
                RaisePropertyChanged("IsVariableTemperatureSettingEnabled");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [is water supply selection enabled].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is water supply selection enabled]; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsWaterSupplySelectionEnabled
        {
            get { return this.model.IsWaterSupplySelectionEnabled; }
            set
            {
                // Copied from the controller accessor when UpdateEnvironmentControllerSetting
                // finds the environment info changed.
                this.model.IsWaterSupplySelectionEnabled = value;
                RaisePropertyChanged("IsWaterSupplySelectionEnabled");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [is water supply enabled].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is water supply enabled]; otherwise, <c>false</c>.
        /// </value>
        public BoolSettingItemBase IsWaterSupplyEnabled
        {
            get { return this.model.IsWaterSupplyEnabled; }
            set
            {
                this.model.IsWaterSupplyEnabled = value;
                RaisePropertyChanged("IsWaterSupplyEnabled");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is chamber mounted.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is chamber mounted; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsChamberMounted
        {
            // On CV1000 it decides whether the temperature group box is enabled, and it also
            // decides the CO2 and gas-flow handling in SetCO2Controller and
            // SetCO2GasflowCommand_Execute.
            get { return this.model.IsChamberMounted; }
            set
            {
                this.model.IsChamberMounted = value;
                RaisePropertyChanged("IsChamberMounted");
            }
        }

        /// <summary>
        /// The is temperature group box enabled
        /// </summary>
        private Boolean isTemperatureGroupBoxEnabled;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is temperature group box enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is temperature group box enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsTemperatureGroupBoxEnabled
        {
            // Set by UpdateEnvironmentControllerSetting: always true on X1, and equal to
            // IsChamberMounted on CV1000.
            get { return this.isTemperatureGroupBoxEnabled; }
            set
            {
                this.isTemperatureGroupBoxEnabled = value;
                RaisePropertyChanged("IsTemperatureGroupBoxEnabled");
            }
        }

        /// <summary>
        /// CO2濃度が入力可能かどうか.
        /// </summary>
        public Boolean IsEditableCO2Concentration
        {
            get { return this.model.IsEditableCO2Concentration; }
            set
            {
                this.model.IsEditableCO2Concentration = value;
                RaisePropertyChanged("IsEditableCO2Concentration");
            }
        }

        /// <summary>
        /// The editable camber temperature
        /// </summary>
        private Boolean editableCamberTemperature;

        /// <summary>
        /// Gets or sets a value indicating whether [editable camber temperature].
        /// </summary>
        /// <value>
        /// <c>true</c> if [editable camber temperature]; otherwise, <c>false</c>.
        /// </value>
        public Boolean EditableChamberTemperature
        {
            set
            {
                // The flag is stored first. The notifications, the reset of the text buffer to the
                // applied value and the command refresh then run on the UI thread. This reads
                // setChamberTemperatureCommand directly, so SetChamberTemperatureCommand must have
                // been read before this is set.
                editableCamberTemperature = value;
                Action act = () =>
                    {
                        RaisePropertyChanged("EditableChamberTemperature");
                        RaisePropertyChanged("NotEditableChamberTemperature");
                        this.TextSettingChamberTemperature_degree = this.SettingChamberTemperature_degree;
                        this.setChamberTemperatureCommand.RaiseCanExecuteChanged();
                    };
                // Dispatcher.Invoke is synchronous, so the setter returns only after the UI-side
                // work has finished.
                if (System.Threading.Thread.CurrentThread != Application.Current.Dispatcher.Thread)
                { Application.Current.Dispatcher.Invoke(act); }
                else { act(); }
            }
            get { return editableCamberTemperature; }
        }

        /// <summary>
        /// Gets a value indicating whether [not editable chamber temperature].
        /// </summary>
        /// <value>
        /// <c>true</c> if [not editable chamber temperature]; otherwise, <c>false</c>.
        /// </value>
        public Boolean NotEditableChamberTemperature { get { return !EditableChamberTemperature; } }

        /// <summary>
        /// The editable co2 concentration
        /// </summary>
        private Boolean editableCO2Concentration;

        /// <summary>
        /// Gets or sets a value indicating whether [editable co2 concentration].
        /// </summary>
        /// <value>
        /// <c>true</c> if [editable co2 concentration]; otherwise, <c>false</c>.
        /// </value>
        public Boolean EditableCO2Concentration
        {
            set
            {
                // Same pattern as EditableChamberTemperature, applied to concentration.
                // SetCO2ConcentrationCommand must have been read first so the refreshed field
                // exists.
                editableCO2Concentration = value;
                Action act = () =>
                {
                    RaisePropertyChanged("EditableCO2Concentration");
                    RaisePropertyChanged("NotEditableCO2Concentration");
                    this.TextSettingCO2Concentration_percent = this.SettingCO2Concentration_percent;
                    this.setCO2ConcentrationCommand.RaiseCanExecuteChanged();
                };
                if (System.Threading.Thread.CurrentThread != Application.Current.Dispatcher.Thread)
                { Application.Current.Dispatcher.Invoke(act); }
                else { act(); }
            }
            get { return editableCO2Concentration; }
        }

        /// <summary>
        /// Gets a value indicating whether [not editable co2 concentration].
        /// </summary>
        /// <value>
        /// <c>true</c> if [not editable co2 concentration]; otherwise, <c>false</c>.
        /// </value>
        public Boolean NotEditableCO2Concentration { get { return !EditableCO2Concentration; } }

        /// <summary>
        /// The editable co2 gasflow
        /// </summary>
        private Boolean editableCO2Gasflow;

        /// <summary>
        /// Gets or sets a value indicating whether [editable co2 gasflow].
        /// </summary>
        /// <value>
        /// <c>true</c> if [editable co2 gasflow]; otherwise, <c>false</c>.
        /// </value>
        public Boolean EditableCO2Gasflow
        {
            set
            {
                // Same pattern as EditableChamberTemperature, applied to gas flow.
                // SetCO2GasflowCommand must have been read first so the refreshed field exists.
                editableCO2Gasflow = value;
                Action act = () =>
                {
                    RaisePropertyChanged("EditableCO2Gasflow");
                    RaisePropertyChanged("NotEditableCO2Gasflow");
                    this.TextSettingCO2Gasflow_mlPerMin = this.SettingCO2Gasflow_mlPerMin;
                    this.setCO2GasflowCommand.RaiseCanExecuteChanged();
                };
                if (System.Threading.Thread.CurrentThread != Application.Current.Dispatcher.Thread)
                { Application.Current.Dispatcher.Invoke(act); }
                else { act(); }
            }
            get { return editableCO2Gasflow; }
        }

        /// <summary>
        /// Gets a value indicating whether [not editable co2 gasflow].
        /// </summary>
        /// <value>
        /// <c>true</c> if [not editable co2 gasflow]; otherwise, <c>false</c>.
        /// </value>
        public Boolean NotEditableCO2Gasflow { get { return !EditableCO2Gasflow; } }

        /// <summary>
        /// 通信管理クラスで使用するためのダミー機器使用指定.
        /// CV1000では使用しない
        /// </summary>
        public bool UseDummySerialDevice
        {
            get { return this.model.UseDummySerialDevice; }
            set
            {
                this.model.UseDummySerialDevice = value;
                RaisePropertyChanged("UseDummySerialDevice");
            }
        }

        /// <summary>
        /// Gets or sets the lower temperature.
        /// </summary>
        public float LowerTemperature { get; set; }

        /// <summary>
        /// The camera tempertureStability_Deg
        /// </summary>
        private decimal cameraTempertureStability_deg = 0.5m;

        /// <summary>
        /// Gets or sets the camera tempertureStability_Deg.
        /// </summary>
        /// <value>
        /// The camera tempertureStability_Deg.
        /// </value>
        public decimal CameraTemperatureStability_deg
        {
            // Defaults to 0.5 degrees. QueryCameraTemperature replaces it when the camera reports
            // a stability value. No notification is raised on change.
            get { return this.cameraTempertureStability_deg; }
            set
            {
                this.cameraTempertureStability_deg = value;
            }
        }

        /// <summary>
        /// The chamber tempertureStability_Deg
        /// </summary>
        private decimal chamberTempertureStability_deg = 0.1m;

        /// <summary>
        /// Gets or sets the chamber tempertureStability_Deg.
        /// </summary>
        /// <value>
        /// The chamber tempertureStability_Deg.
        /// </value>
        public decimal ChamberTemperatureStability_deg
        {
            // Defaults to 0.1. QueryChamberTemperature sets it on every pass: 0.1 on X1 and 1 on
            // CV1000.
            get { return this.chamberTempertureStability_deg; }
            set
            {
                this.chamberTempertureStability_deg = value;
            }
        }

        /// <summary>
        /// Gets or sets the temperature.
        /// </summary>
        /// <value>The temperature.</value>
        public IEnvironmentController ISITemperature
        {
            get
            {
                // The first read creates a default controller with a cap cover, attachment -1 and
                // table type 1. actSetISITemperature later replaces it for each attachment, and
                // setting null makes the next read create a default again.
                if (isiTemperature == null)
                {
                    isiTemperature = GetInitialIEnvironmentController();
                }
                return isiTemperature;
            }
            set
            {
                isiTemperature = value;
            }
        }

        /// <summary>
        /// 環境制御に使用するEnvironmentController
        /// </summary>
        private IEnvironmentController isiTemperature;

        /// <summary>
        /// MeasurementContextViewModelクラスのインスタンス
        /// </summary>
        private MeasurementContextViewModel measurementContextViewModel;

        /// <summary>
        /// MeasurementContextViewModelクラスの取得
        /// 設定時にMeasurementStatus変更通知を通知する関数を追加
        /// </summary>
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return this.measurementContextViewModel; }
            set
            {
                // Subscribes on every set, so each measurement status change raises IsIdleOrPause
                // for the bound UI. A null value throws at the subscription.
                this.measurementContextViewModel = value;
                this.measurementContextViewModel.MeasurementStatus.SatusChanged += new EventHandler<SatusChangedEventArg<EMeasurementStatus>>(
                    (object sender, SatusChangedEventArg<EMeasurementStatus> args) => { this.RaisePropertyChanged("IsIdleOrPause"); });
            }
        }

        /// <summary>
        /// Laser Calibration, No Laser Command 切り替え用のフラグ.
        /// </summary>
        public bool IsIdleOrPause
        {
            get
            {
                // True only for Idle or ChannelEditMode.
                return this.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle
                    || this.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.ChannelEditMode;
            }
        }

        /// <summary>
        /// Gets or sets the microplate temperature control method number.
        /// </summary>
        public static int MicroPlateTemperatureControlMethodNumber
        {
            // Static, so one value is shared by all instances. GetTempTableType falls back to it
            // when the device cannot report a table type. The default is 3.
            get { return EquipmentStatusViewModel.microPlateTemperatureControlMethodNumber; }
            set
            {
                EquipmentStatusViewModel.microPlateTemperatureControlMethodNumber = value;
            }
        }

        /// <summary>
        /// Microplate温度制御方法の名称
        /// </summary>
        public enum EMPTempCtrlMethod
        {
            /// <summary>
            /// バイオイメージング
            /// </summary>
            BioImaging = 1,
            Gunma = 2,
            /// <summary>
            /// PP-201201,第3者制御
            /// </summary>
            PP_201201 = 3,
        }

        /// <summary>
        /// Microplate温度制御方法
        /// </summary>
        private static int microPlateTemperatureControlMethodNumber = 3;

        /// <summary>
        /// The environment status query items
        /// </summary>
        private List<Action> environmentStatusQueryItems = new List<Action>();

        /// <summary>
        /// The previous incubator type
        /// </summary>
        private int previousIncubatorType = -1;

        /// <summary>
        /// The previous addtional attachment identifier
        /// </summary>
        private string previousAddtionalAttachmentID = "";

        /// <summary>
        /// Raises the property changed.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected void RaisePropertyChanged(string propertyName)
        {
            // Thread-pool threads, such as the environment timer's, are background threads, so
            // notifications raised there are sent synchronously through the WPF dispatcher. A
            // foreground non-UI thread would raise the notification directly.
            if (System.Threading.Thread.CurrentThread.IsBackground)
            {
                Action<string> act = base.RaisePropertyChanged;
                Application.Current.Dispatcher.Invoke(act, propertyName);
                return;
            }

            base.RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EquipmentStatusViewModel"/> class.
        /// </summary>
        public EquipmentStatusViewModel()
            : this(new Welbetor.LS.ICM.Model.Models.EquipmentStatus()) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="EquipmentStatusViewModel"/> class.
        /// </summary>
        /// <param name="equipmentStatus">The equipment status.</param>
        public EquipmentStatusViewModel(Welbetor.LS.ICM.Model.Models.EquipmentStatus equipmentStatus)
        {
            // Stores the model that backs most properties. The subscription below re-syncs
            // environment settings on every attachment loading status change, and it is made only
            // when AppModel exists.
            this.model = equipmentStatus;

            // MainViewModel.Current must be set before this view model is constructed.
            if (MainViewModel.Current.AppModel != null)
            {
                MainViewModel.Current.MeasurementContextViewModel.AttachmentLoadingStatus.SatusChanged +=
                    delegate(object sender, SatusChangedEventArg<EChamjberLoadingStatus> arg)
                    {
                        UpdateEnvironmentControllerSetting();
                    };
            }
        }
        #region Switch Control Command 追加

        /// <summary>
        /// Temperature Swithcingの実行コマンド
        /// </summary>
        public DelegateCommand<string> switchTemperatureControlCommand;

        /// <summary>
        /// Temperature Swithcingの実行コマンド
        /// </summary>
        public ICommand SwitchTemperatureControlCommand
        {
            get
            {
                // Created on first read. The handlers added here refresh enablement on every
                // measurement or equipment status change, since the can-execute result depends
                // only on those.
                if (switchTemperatureControlCommand == null)
                {
                    switchTemperatureControlCommand = new DelegateCommand<string>(SwitchTemperatureControlCommand_Execute, SwitchTemperatureControlCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EMeasurementStatus> arg) { switchTemperatureControlCommand.RaiseCanExecuteChanged(); };
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EEcquipmentStatus> arg) { switchTemperatureControlCommand.RaiseCanExecuteChanged(); };
                }
                return switchTemperatureControlCommand;
            }
        }

        /// <summary>
        /// switchTemperatureControlCommand用のCanExecuteメソッド
        /// </summary>
        /// <param name="parameter">Temperature Control</param>
        /// <returns>実行可否</returns>
        public Boolean SwitchTemperatureControlCommand_CanExecute(String parameter)
        {
            // Each can-execute evaluation also re-raises the two temperature UI properties, so the
            // radio states refresh whenever enablement is queried. The command is enabled when
            // equipment is Ready and measurement is Idle or ChannelEditMode.
            this.RaisePropertyChanged("IsTempCtrlUIEnabled");
            this.RaisePropertyChanged("IsTempCtrlUIDisabled");
            var m = MainViewModel.Current.MeasurementContextViewModel;
            return m != null &&
                   m.EcquipmentStatus.Status == EEcquipmentStatus.Ready &&
                   (m.MeasurementStatus.Status == EMeasurementStatus.Idle ||
                    m.MeasurementStatus.Status == EMeasurementStatus.ChannelEditMode);
        }

        /// <summary>
        /// switchTemperatureControlCommand用のExecuteメソッド
        /// </summary>
        /// <param name="parameter">Temperature Control</param>
        public void SwitchTemperatureControlCommand_Execute(String parameter)
        {
            // The parameter must not be null, because ToString runs outside any try.
            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = System.Reflection.MethodBase.GetCurrentMethod().Name,
                Information = parameter.ToString()
            });
            // Only the exact, case-sensitive strings "ON" and "OFF" act; any other value is only
            // logged. The controller flag is set before SetChanberControl, which then applies the
            // state read from IsTemperatureControlEnabled.
            if (parameter == "ON")
            {
                this.ISITemperature.IsTemperatureControlEnabled = true;
                this.SetChanberControl();
            }
            else if (parameter == "OFF")
            {
                this.ISITemperature.IsTemperatureControlEnabled = false;
                this.SetChanberControl();
            }
        }

        /// <summary>
        /// Swithcing用の実行コマンド
        /// </summary>
        public DelegateCommand<string> switchCO2ControlCommand;

        /// <summary>
        /// Swithcingの実行コマンド
        /// </summary>
        public ICommand SwitchCO2ControlCommand
        {
            get
            {
                if (switchCO2ControlCommand == null)
                {
                    // Created on first read, with the same status-change refresh handlers as the
                    // temperature switch.
                    switchCO2ControlCommand = new DelegateCommand<string>(SwitchCO2ControlCommand_Execute, SwitchCO2ControlCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EMeasurementStatus> arg) { switchCO2ControlCommand.RaiseCanExecuteChanged(); };
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EEcquipmentStatus> arg) { switchCO2ControlCommand.RaiseCanExecuteChanged(); };
                }
                return switchCO2ControlCommand;
            }
        }

        /// <summary>
        /// switchCO2ControlCommand用のCanExecuteメソッド
        /// </summary>
        /// <param name="parameter">CO2コントローラー</param>
        /// <returns>実行可否</returns>
        public Boolean SwitchCO2ControlCommand_CanExecute(String parameter)
        {
            // Re-raises the two CO2 UI properties on each evaluation. Enabled when equipment is
            // Ready and measurement is Idle or ChannelEditMode.
            this.RaisePropertyChanged("IsCO2CtrlUIEnabled");
            this.RaisePropertyChanged("IsCO2CtrlUIDisabled");
            var m = MainViewModel.Current.MeasurementContextViewModel;
            return m != null && m.EcquipmentStatus.Status == EEcquipmentStatus.Ready &&
                   (m.MeasurementStatus.Status == EMeasurementStatus.Idle ||
                    m.MeasurementStatus.Status == EMeasurementStatus.ChannelEditMode);
        }

        /// <summary>
        /// switchCO2ControlCommand用のExecuteメソッド
        /// </summary>
        /// <param name="parameter">CO2コントローラー</param>
        public void SwitchCO2ControlCommand_Execute(String parameter)
        {
            // Only "ON" and "OFF" act; any other value is logged and ignored.
            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = System.Reflection.MethodBase.GetCurrentMethod().Name,
                Information = parameter.ToString()
            });
            // Both values reapply chamber control and then the CO2 controller setup.
            if (parameter == "ON")
            {
                this.SetChanberControl();
                this.SetCO2Controller();
            }
            else if (parameter == "OFF")
            {
                this.SetChanberControl();
                this.SetCO2Controller();
            }
        }

        /// <summary>
        /// Flow Swithcing用の実行コマンド
        /// </summary>
        public DelegateCommand<string> switchFlowControlCommand;

        /// <summary>
        /// Flow Swithcingの実行コマンド
        /// </summary>
        public ICommand SwitchFlowControlCommand
        {
            get
            {
                if (switchFlowControlCommand == null)
                {
                    // Created on first read. UpdateFlowControlProperty refreshes this field
                    // directly, so this property must have been read before the CO2 controller is
                    // reconfigured.
                    switchFlowControlCommand = new DelegateCommand<string>(SwitchFlowControlCommand_Execute, SwitchFlowControlCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EMeasurementStatus> arg) { switchFlowControlCommand.RaiseCanExecuteChanged(); };
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EEcquipmentStatus> arg) { switchFlowControlCommand.RaiseCanExecuteChanged(); };
                }
                return switchFlowControlCommand;
            }
        }

        /// <summary>
        /// switchFlowControlCommand用のCanExecuteメソッド
        /// </summary>
        /// <param name="parameter">Flowコントローラー</param>
        /// <returns>実行可否</returns>
        public Boolean SwitchFlowControlCommand_CanExecute(String parameter)
        {
            // Re-raises the two flow UI properties on each evaluation. Enabled when equipment is
            // Ready and measurement is Idle or ChannelEditMode.
            this.RaisePropertyChanged("IsFlowCtrlUIEnabled");
            this.RaisePropertyChanged("IsFlowCtrlUIDisabled");
            var m = MainViewModel.Current.MeasurementContextViewModel;
            return m != null && m.EcquipmentStatus.Status == EEcquipmentStatus.Ready &&
                  (m.MeasurementStatus.Status == EMeasurementStatus.Idle ||
                   m.MeasurementStatus.Status == EMeasurementStatus.ChannelEditMode);
        }

        /// <summary>
        /// switchFlowControlCommand用のExecuteメソッド
        /// </summary>
        /// <param name="parameter">Flowコントローラー</param>
        public void SwitchFlowControlCommand_Execute(String parameter)
        {
            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = System.Reflection.MethodBase.GetCurrentMethod().Name,
                Information = parameter.ToString()
            });
            // Only "ON" and "OFF" act. Either value reapplies chamber control, which reads the
            // flow state from the bound setting.
            if (parameter == "ON")
            {
                this.SetChanberControl();
            }
            else if (parameter == "OFF")
            {
                this.SetChanberControl();
            }
        }
        #endregion

        #region Parameter Setting Command 追加

        /// <summary>
        /// Chamber Tempature Settingの実行コマンド
        /// </summary>
        public RelayCommand<Decimal> setChamberTemperatureCommand;

        /// <summary>
        /// Chamber Tempature Settingの実行コマンド
        /// </summary>
        public ICommand SetChamberTemperatureCommand
        {
            get
            {
                if (setChamberTemperatureCommand == null)
                {
                    // A RelayCommand of Decimal, so the binding must supply a value that converts
                    // to decimal. The status handlers refresh enablement on every state change.
                    setChamberTemperatureCommand = new RelayCommand<Decimal>(SetChamberTemperatureCommand_Execute, SetChamberTemperatureCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EMeasurementStatus> arg) { setChamberTemperatureCommand.RaiseCanExecuteChanged(); };
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EEcquipmentStatus> arg) { setChamberTemperatureCommand.RaiseCanExecuteChanged(); };
                }
                return setChamberTemperatureCommand;
            }
        }

        /// <summary>
        /// setChamberTemperatureCommand用のCanExecuteメソッド
        /// </summary>
        /// <param name="parameter">Temperature Control</param>
        /// <returns>実行可否</returns>
        public Boolean SetChamberTemperatureCommand_CanExecute(Decimal parameter)
        {
            var m = MainViewModel.Current.MeasurementContextViewModel;
            if (m != null)
            {
                // Requires the temperature unit fitted and enabled, variable temperature allowed,
                // equipment Ready, measurement Idle or ChannelEditMode, and an edit in progress.
                // For example, with all else true but EditableChamberTemperature false, applying
                // stays disabled.
                return this.IsTempCtrlMountedAndEnabled && this.IsVariableTemperatureSettingEnabled &&
                    m.EcquipmentStatus.Status == EEcquipmentStatus.Ready &&
                    ((m.MeasurementStatus.Status == EMeasurementStatus.Idle) ||
                    m.MeasurementStatus.Status == EMeasurementStatus.ChannelEditMode) &&
                       this.EditableChamberTemperature;
            }
            return false;
        }

        /// <summary>
        /// setChamberTemperatureCommand用のExecuteメソッド
        /// </summary>
        /// <param name="parameter">Temperature Control</param>
        private void SetChamberTemperatureCommand_Execute(decimal parameter)
        {

            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = System.Reflection.MethodBase.GetCurrentMethod().Name,
                Information = parameter.ToString()
            });
            // The target is written to the controller's setting, then sent to the device through
            // SetTemperature as a float (37.5m becomes 37.5f), then copied to the main view
            // model's status instance and to the accessor's item. Ending editing last copies the
            // applied value back into the text buffer.
            var c = parameter;
            this.ISITemperature.SettingChamberTemperature_degree = c;
            this.ISITemperature.SetTemperature((float)c);
            MainViewModel.Current.EquipmentStatusViewModel.SettingChamberTemperature_degree = c;
            this.ISITemperature.GetAccessor().ChamberTemperature_degree.Value = c;
            MainViewModel.Current.EquipmentStatusViewModel.EditableChamberTemperature = false;

        }

        /// <summary>
        /// setCO2GasflowCommand用の実行コマンド
        /// </summary>
        public RelayCommand<object> setCO2GasflowCommand;

        /// <summary>
        /// setCO2GasflowCommand用の実行コマンド
        /// </summary>
        public ICommand SetCO2GasflowCommand
        {
            get
            {
                if (setCO2GasflowCommand == null)
                {
                    setCO2GasflowCommand = new RelayCommand<object>(SetCO2GasflowCommand_Execute, SetCO2GasflowCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EMeasurementStatus> arg) { setCO2GasflowCommand.RaiseCanExecuteChanged(); };
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EEcquipmentStatus> arg) { setCO2GasflowCommand.RaiseCanExecuteChanged(); };
                }
                return setCO2GasflowCommand;
            }
        }

        /// <summary>
        /// setCO2GasflowCommand用のCanExecuteメソッド
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns>実行可否</returns>
        public Boolean SetCO2GasflowCommand_CanExecute(object parameter)
        {
            var m = MainViewModel.Current.MeasurementContextViewModel;
            // Requires a fitted CO2 unit, equipment Ready, measurement Idle or ChannelEditMode,
            // and a gas-flow edit in progress. Unlike the concentration command, it does not
            // require CO2 control to be enabled.
            return m != null && MainViewModel.Current.EquipmentProvider.OptionUnits.IsCO2ControlUnit &&
                   m.EcquipmentStatus.Status == EEcquipmentStatus.Ready &&
                  (m.MeasurementStatus.Status == EMeasurementStatus.Idle ||
                  m.MeasurementStatus.Status == EMeasurementStatus.ChannelEditMode) &&
                   this.EditableCO2Gasflow;
        }

        /// <summary>
        /// setCO2GasflowCommand用のExecuteメソッド
        /// </summary>
        /// <param name="parameter">Gas Flow</param>
        public void SetCO2GasflowCommand_Execute(object parameter)
        {
            // The parameter must be a boxed decimal; a boxed int or a string throws
            // InvalidCastException before anything is sent.
            decimal Concentration = (decimal)parameter;
            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = System.Reflection.MethodBase.GetCurrentMethod().Name,
                Information = Concentration.ToString()
            });
            // With CO2 fitted but switched off and a chamber mounted, concentration 0 is sent with
            // the new flow, which SetCO2 handles on its stop path. Otherwise the current
            // concentration setting is used; for example, setting 5 with flow 160 starts flow at
            // 160.
            if (this.IsCO2CtrlMountedAndDisabled && this.IsChamberMounted)
            {
                SetCO2(0, Concentration);
            }
            else
            {
                SetCO2(this.SettingCO2Concentration_percent, Concentration);
            }
            // Stored only after SetCO2 returns, so a device failure leaves the previous flow in
            // place and the edit open.
            this.SettingCO2Gasflow_mlPerMin = Concentration;
            this.EditableCO2Gasflow = false;
        }

        /// <summary>
        /// setCO2ConcentrationCommand用の実行コマンド
        /// </summary>
        public RelayCommand<object> setCO2ConcentrationCommand;

        /// <summary>
        /// setCO2ConcentrationCommand用の実行コマンド
        /// </summary>
        public ICommand SetCO2ConcentrationCommand
        {
            get
            {
                if (setCO2ConcentrationCommand == null)
                {
                    setCO2ConcentrationCommand = new RelayCommand<object>(SetCO2ConcentrationCommand_Execute, SetCO2ConcentrationCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EMeasurementStatus> arg) { setCO2ConcentrationCommand.RaiseCanExecuteChanged(); };
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EEcquipmentStatus> arg) { setCO2ConcentrationCommand.RaiseCanExecuteChanged(); };
                }
                return setCO2ConcentrationCommand;
            }
        }

        /// <summary>
        /// setCO2ConcentrationCommand用のCanExecuteメソッド
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns>実行可否</returns>
        public Boolean SetCO2ConcentrationCommand_CanExecute(object parameter)
        {
            var m = MainViewModel.Current.MeasurementContextViewModel;
            // Requires CO2 control both fitted and enabled, equipment Ready, measurement Idle or
            // ChannelEditMode, and an edit in progress.
            return m != null && this.IsCO2CtrlMountedAndEnabled && m.EcquipmentStatus.Status == EEcquipmentStatus.Ready &&
                  (m.MeasurementStatus.Status == EMeasurementStatus.Idle ||
                  m.MeasurementStatus.Status == EMeasurementStatus.ChannelEditMode) &&
                   this.EditableCO2Concentration;
        }

        /// <summary>
        /// setCO2ConcentrationCommand用のExecuteメソッド
        /// </summary>
        /// <param name="parameter">CO2 Concnetration</param>
        public void SetCO2ConcentrationCommand_Execute(object parameter)
        {
            var Concentration = (decimal)parameter;
            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = System.Reflection.MethodBase.GetCurrentMethod().Name,
                Information = Concentration.ToString()
            });
            // The new concentration is sent together with the current gas flow. The setting is
            // updated afterwards and editing ends, which refreshes the text buffer.
            SetCO2(Concentration, this.SettingCO2Gasflow_mlPerMin);
            this.SettingCO2Concentration_percent = Concentration;
            this.EditableCO2Concentration = false;
        }

        /// <summary>
        /// CO2濃度ブースタ取得用プロパティ
        /// </summary>
        public ICO2ConcentrationBooster Co2ConcentrationBooster
        {
            get
            {
                // Created once from the stage incubator device and the boost parameters in the
                // setting provider. SetCO2 and QueryCO2Concentration reassign IStageIncubator
                // before each use.
                if (this.co2ConcentrationBooster == null)
                {
                    var f = new Co2ConcentrationBoosterFactory
                    {
                        IStageIncubator = MainViewModel.Current.DeviceManager.DeviceStageIncubator,
                        Parameter = MainViewModel.Current.AppModel.SettingProvider.CompatibleCV1000.Co2ConcentrationBoostParameter
                    };
                    this.co2ConcentrationBooster = f.CreateBooster();
                }
                return this.co2ConcentrationBooster;
            }
        }

        /// <summary>
        /// CO2濃度ブースタ.
        /// </summary>
        private ICO2ConcentrationBooster co2ConcentrationBooster;
        #endregion

        #region Water Supply Command 追加

        /// <summary>
        /// 通水設定用の制御コマンド
        /// </summary>
        public DelegateCommand<Boolean> setWaterSupplyEnvironmentTableCommand;

        /// <summary>
        /// 通水設定用の制御コマンド
        /// </summary>
        public ICommand SetWaterSupplyEnvironmentTableCommand
        {
            get
            {
                if (setWaterSupplyEnvironmentTableCommand == null)
                {
                    // Refreshed only on measurement status changes; equipment status changes do
                    // not re-evaluate it.
                    setWaterSupplyEnvironmentTableCommand = new DelegateCommand<bool>(SetWaterSupplyEnvironmentTableCommand_Execute, SetWaterSupplyEnvironmentTableCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EMeasurementStatus> arg) { setWaterSupplyEnvironmentTableCommand.RaiseCanExecuteChanged(); };
                }
                return setWaterSupplyEnvironmentTableCommand;
            }
        }

        /// <summary>
        /// 通水設定用の制御コマンド用のCanExecuteメソッド
        /// </summary>
        /// <param name="parameter">Temperature Setting</param>
        /// <returns>実行可否</returns>
        public Boolean SetWaterSupplyEnvironmentTableCommand_CanExecute(Boolean parameter)
        {
            var m = MainViewModel.Current.MeasurementContextViewModel;
            // Reads MeasurementContextViewModel without a null check. Requires equipment Ready and
            // measurement Idle or ChannelEditMode.
            return m.EcquipmentStatus.Status == EEcquipmentStatus.Ready &&
                   (m.MeasurementStatus.Status == EMeasurementStatus.Idle ||
                    m.MeasurementStatus.Status == EMeasurementStatus.ChannelEditMode);
        }

        /// <summary>
        /// 通水設定制御実行用のExecuteメソッド.
        /// </summary>
        /// <param name="parameter">Temperature Setting</param>
        public void SetWaterSupplyEnvironmentTableCommand_Execute(Boolean parameter)
        {
            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = System.Reflection.MethodBase.GetCurrentMethod().Name,
                Information = parameter.ToString()
            });
            var isWaterSupplyEnabled = this.IsWaterSupplyEnabled.Value;
            // Reapplies the temperature controller from the current settings.
            this.SetTemperatureController();
        }

        /// <summary>
        /// The water supply command
        /// </summary>
        public DelegateCommand<bool> waterSupplyCommand;

        /// <summary>
        /// The water supply command
        /// </summary>
        public ICommand WaterSupplyCommand
        {
            get
            {
                if (waterSupplyCommand == null)
                {
                    // Refreshed only on measurement status changes.
                    waterSupplyCommand = new DelegateCommand<bool>(WaterSupplyCommand_Execute, WaterSupplyCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EMeasurementStatus> arg) { waterSupplyCommand.RaiseCanExecuteChanged(); };
                }
                return waterSupplyCommand;
            }
        }

        /// <summary>
        /// The water supply command can execute.
        /// </summary>
        /// <param name="parameter">if set to <c>true</c> [parameter].</param>
        /// <returns><c>true</c> if executable, <c>false</c> otherwise.</returns>
        public bool WaterSupplyCommand_CanExecute(bool parameter)
        {
            MeasurementContextViewModel mvm = MainViewModel.Current.MeasurementContextViewModel;
            // Adds an interlock condition to the usual state checks: the interlock must be
            // Unlocked. CheckWaterSupplyCompleted reuses this check to decide whether the machine
            // is back in a usable state.
            return mvm.EcquipmentStatus.Status == EEcquipmentStatus.Ready &&
                mvm.InterlockStatus.Status == EInterlockStatus.Unlocked &&
                (mvm.MeasurementStatus.Status == EMeasurementStatus.Idle || mvm.MeasurementStatus.Status == EMeasurementStatus.ChannelEditMode);
        }

        /// <summary>
        /// The water supply command execute.
        /// </summary>
        /// <param name="parameter">if set to <c>true</c> [parameter].</param>
        public void WaterSupplyCommand_Execute(bool parameter)
        {
            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = System.Reflection.MethodBase.GetCurrentMethod().Name,
                Information = parameter.ToString()
            });
            this.WaterSupplyRun();
        }
        #endregion Water Supply Command 追加

        #region Water Supply Method
        private void WaterSupplyRun()
        {
            var mainVM = MainViewModel.Current;
            var device = mainVM.DeviceManager;

            // Reset on each run. The device sequence sets it, and the display-update and
            // completion callbacks read it and take different paths when it is set.
            this.waterSupplyHasError = false;

            // 通水メッセージ画面を表示。
            var msgdlg = new WaterSupplyMessageDialog();
            msgdlg.Message = "Please do not open the door.";
            msgdlg.IsButtonEnabled = false;
            // The dialog receives three callbacks: one to update its text and button, one to
            // confirm that the work is finished, and one for end processing.
            msgdlg.DisplayUpdateEvent = this.WaterSupplyDisplayUpdate;
            msgdlg.IsCompleteFunc = CheckWaterSupplyCompleted;
            msgdlg.CompleteEvent = this.WaterSupplyComplete;

            // The steps run in order, and the first exception only sets the flag. Every later step
            // is then skipped; for example, a failed stage move leaves the heater and camera
            // untouched. The door is locked first, so it is held before anything moves.
            Action act = () =>
                {
                    try
                    {
                        // ドアロック
                        device.DeviceUtility.SetIsDoorLocked(true);
                        // 下降させる
                        device.DeviceZMotor.SetPos(IZMotor_Pos.DogUp);
                        // ステージ移動させる
                        device.DeviceStage.SetMove(2, 450000);
                        device.DeviceStage.SetMove(1, 0);
                        // BOX HEATER OFF
                        device.DeviceTopTopStageHeater.SetPos(2);
                        // The camera is disconnected only when the connection manager reports it
                        // should be at power-off.
                        ConnectionManagerViewModel cvm = mainVM.ConnectionManagerViewModel;
                        if (cvm.IsCheckCameraConnectionAtPowerOff())
                        {
                            cvm.DisconnectCamera();
                        }
                    }
                    catch(Exception)
                    {
                        this.waterSupplyHasError = true;
                    }
                };
            // The device sequence is handed to the dialog to run.
            msgdlg.ShowDialog(act);
        }

        /// <summary>
        /// The water supply display update.
        /// Msg画面の操作可否、表示メッセージの操作
        /// </summary>
        /// <param name="dialog">The dialog.</param>
        private void WaterSupplyDisplayUpdate(WaterSupplyMessageDialog dialog)
        {
            // The button is enabled in both cases; only the message depends on whether the device
            // sequence failed.
            dialog.IsButtonEnabled = true;
            if (this.waterSupplyHasError)
            {
                dialog.Message = "Some error occurred during the operation.\n- Do not turn off the power.\n- Please do not open the door.\nPlease check the above and try again.";
            }
            else
            {
                dialog.Message = "Press the OK button after finishing the work.";
            }
        }

        /// <summary>
        /// The check water supply completed.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <returns>Completed Water Supply Process</returns>
        private bool CheckWaterSupplyCompleted(Window target)
        {
            // Returns true at once when equipment is Ready, the interlock Unlocked and measurement
            // Idle or ChannelEditMode. Otherwise it asks the user, and only Yes allows ending; for
            // example, with the interlock still Locked, the question appears.
            var res = WaterSupplyCommand_CanExecute(false);
            if (res == false)
            {
                var mes = "It is possible that the water supply has not been completed." + Environment.NewLine + "Do you want to do the end processing ?";
                res = MessageBox.Show(target, mes, "", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes;
            }
            return res;
        }

        /// <summary>
        /// The water supply complete.
        /// </summary>
        private void WaterSupplyComplete()
        {
            MainViewModel mainVM = MainViewModel.Current;

            var device = mainVM.DeviceManager;
            // After a sequence error only the door is unlocked. The stage, heater and cameras stay
            // as the failed sequence left them.
            if (waterSupplyHasError)
            {
                device.DeviceUtility.SetIsDoorLocked(false);
            }
            else
            {
                // Normal end: the stage returns to origin, the heater is restored, cameras are
                // reassigned when needed, then the door is unlocked. A failure still unlocks the
                // door before the error box, so every path attempts an unlock.
                try
                {
                    // 通常姿勢
                    device.DeviceStage.SetPos(0, IStage_Pos.Origin);
                    // BOX HEATER ON
                    device.DeviceTopTopStageHeater.SetPos(1);
                    ConnectionManagerViewModel cvm = mainVM.ConnectionManagerViewModel;
                    if (cvm.IsCheckCameraConnectionAtPowerOff())
                    {
                        Welbetor.LS.ICM.Model.Models.CameraAssignManager.Current.AssignCameraToEachChannel();
                    }

                    device.DeviceUtility.SetIsDoorLocked(false);
                }
                catch (Exception)
                {
                    device.DeviceUtility.SetIsDoorLocked(false);
                    // エラーが発生して終了
                    var msg = "An error occurred during the termination process.\nPlease close the door and turn the power off and then on again.";
                    MessageBox.Show(Application.Current.MainWindow, msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        #endregion Water Supply Method

        /// <summary>
        /// Update environment status
        /// </summary>
        public void UpdateEnvironmentControllerSetting()
        {
            // Compares the controller's current environment info with the measurement setting's
            // copy. Setting items are transferred and the stored info replaced only when they
            // differ, so a repeat call with no change skips this block.
            var device_EnvForceInfo = this.ISITemperature.GetInfo();
            EnvironmentControlInfoComparer comp = new EnvironmentControlInfoComparer();
            var measurementSetting = MainViewModel.Current.MeasurementSetting;
            if (comp.Equals(device_EnvForceInfo, measurementSetting.EnvironmentControlInfo) == false)
            {
                // MeasurementSettingに強制配置する
                var acr = this.ISITemperature.GetAccessor();

                // 値を転写
                acr.CopyNumeriSettingItem(measurementSetting.ChamberTemperature_degree, acr.ChamberTemperature_degree);
                acr.CopyNumeriSettingItem(measurementSetting.CO2Concentration_percent, acr.CO2Concentration_percent);
                acr.CopyNumeriSettingItem(measurementSetting.CO2Gasflow_mlPerMin, acr.CO2Gasflow_mlPerMin);

                acr.CopyBoolSettingItem(measurementSetting.IsCO2ControlEnabled, acr.IsCO2ControlEnabled);
                acr.CopyBoolSettingItem(measurementSetting.IsFlowControlEnabled, acr.IsFlowControlEnabled);
                // On X1 the temperature-enable item is transferred and the caption comes from the
                // accessor. On CV1000 the accessor's enable flag is written into the protocol's
                // DoControl and the caption is "Chamber".
                switch (MainViewModel.Current.EquipmentProvider.Config.MachineType)
                {
                    case EMachineType.X1:
                        acr.CopyBoolSettingItem(measurementSetting.IsTemperatureControlEnabled, acr.IsTemperatureControlEnabled);
                        this.CurrentTemperatureCaption = acr.CurrentTemperatureCaption;
                        break;
                    case EMachineType.CV1000:
                        MainViewModel.Current.ProtocolProvider.MeasurementProtocol.MeasurementTarget.EnvironmentSetting.TemperatureControlParameter.DoControl = acr.IsTemperatureControlEnabled.Value;
                        this.CurrentTemperatureCaption = ICMChanberCaption;
                        break;
                }
                acr.CopyBoolSettingItem(measurementSetting.IsWaterSupplyEnabled, acr.IsWaterSupplyEnabled);

                // これ以降はGetInfoで対応しないものを転写
                this.IsVariableTemperatureSettingEnabled = acr.IsVariableTemperatureSettingEnabled;
                this.IsChamberMounted = acr.IsChamberMounted;
                this.IsWaterSupplySelectionEnabled = acr.IsWaterSupplySelectionEnabled;
                // Storing the controller info makes the next comparison equal until the controller
                // reports different values.
                measurementSetting.EnvironmentControlInfo = device_EnvForceInfo;
            }

            // Everything from here on is copied on every call, whether or not the block above ran.
            this.ChamberTemperature_degree = measurementSetting.ChamberTemperature_degree;
            // On X1 the displayed target comes from the measurement setting. On CV1000 it comes
            // from the protocol's TargetValue, so a protocol target of 37 shows 37 even if the
            // setting item holds another value.
            switch (MainViewModel.Current.EquipmentProvider.Config.MachineType)
            {
                case EMachineType.X1:
                    SettingChamberTemperature_degree = measurementSetting.ChamberTemperature_degree.Value;
                    TextSettingChamberTemperature_degree = measurementSetting.ChamberTemperature_degree.Value;
                    break;
                case EMachineType.CV1000:
                    decimal temp = MainViewModel.Current.ProtocolProvider.MeasurementProtocol.MeasurementTarget.EnvironmentSetting.TemperatureControlParameter.TargetValue;
                    SettingChamberTemperature_degree = temp;
                    TextSettingChamberTemperature_degree = temp;
                    break;
            }

            // Concentration and gas flow are taken from the measurement setting for both the
            // setting objects and their text buffers, which discards any unapplied edits.
            this.CO2Concentration_percent = measurementSetting.CO2Concentration_percent;
            SettingCO2Concentration_percent = measurementSetting.CO2Concentration_percent.Value;
            TextSettingCO2Concentration_percent = measurementSetting.CO2Concentration_percent.Value;
            this.CO2Gasflow_mlPerMin = measurementSetting.CO2Gasflow_mlPerMin;
            SettingCO2Gasflow_mlPerMin = measurementSetting.CO2Gasflow_mlPerMin.Value;
            TextSettingCO2Gasflow_mlPerMin = measurementSetting.CO2Gasflow_mlPerMin.Value;

            // Assigning the setting object raises the temperature UI notifications. On CV1000 its
            // Value is then overwritten from the protocol's DoControl, so on that machine the
            // protocol decides whether temperature control is on.
            this.IsTemperatureControlEnabled = measurementSetting.IsTemperatureControlEnabled;
            switch (MainViewModel.Current.EquipmentProvider.Config.MachineType)
            {
                case EMachineType.X1:
                    IsTemperatureGroupBoxEnabled = true;
                    break;
                case EMachineType.CV1000:
                    IsTemperatureGroupBoxEnabled = this.IsChamberMounted;
                    IsTemperatureControlEnabled.Value = MainViewModel.Current.ProtocolProvider.MeasurementProtocol.MeasurementTarget.EnvironmentSetting.TemperatureControlParameter.DoControl;
                    break;
            }
            this.IsCO2ControlEnabled = measurementSetting.IsCO2ControlEnabled;
            this.IsFlowControlEnabled = measurementSetting.IsFlowControlEnabled;
            this.IsWaterSupplyEnabled = measurementSetting.IsWaterSupplyEnabled;

            // UI周りの状態値通知
            RaisePropertyChanged("IsTempCtrlUIEnabled");
            RaisePropertyChanged("IsTempCtrlUIDisabled");
            RaisePropertyChanged("IsCO2CtrlUIEnabled");
            RaisePropertyChanged("IsCO2CtrlUIDisabled");
            RaisePropertyChanged("IsFlowCtrlUIEnabled");
            RaisePropertyChanged("IsFlowCtrlUIDisabled");
        }

        /// <summary>
        /// 取得実行用のDelegateCommandクラス
        /// </summary>
        public DelegateCommand<object> getEnvironmentCommand;

        /// <summary>
        /// 取得実行用のICommand
        /// </summary>
        public ICommand GetEnvironmentCommand
        {
            get
            {
                if (getEnvironmentCommand == null)
                {
                    // Created on first read and refreshed on measurement or equipment status
                    // changes.
                    getEnvironmentCommand = new DelegateCommand<object>(
                        this.GetEnvironmentCommand_Execute, this.GetEnvironmentCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EMeasurementStatus> arg)
                       { getEnvironmentCommand.RaiseCanExecuteChanged(); };
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EEcquipmentStatus> arg)
                       { getEnvironmentCommand.RaiseCanExecuteChanged(); };
                }
                return getEnvironmentCommand;
            }
        }

        /// <summary>
        /// getEnvironmentCommand用のCanExecuteメソッド
        /// </summary>
        /// <param name="parameter">GetEnvironment</param>
        /// <returns>Get実行可否</returns>
        public Boolean GetEnvironmentCommand_CanExecute(Object parameter)
        {
            // Requires equipment Ready and measurement Idle or ChannelEditMode, so environment
            // queries pause during measurement.
            MeasurementContextViewModel mvm = MainViewModel.Current.MeasurementContextViewModel;
            return mvm != null &&
                mvm.EcquipmentStatus.Status == EEcquipmentStatus.Ready &&
                (mvm.MeasurementStatus.Status == EMeasurementStatus.Idle ||
                mvm.MeasurementStatus.Status == EMeasurementStatus.ChannelEditMode);
        }

        /// <summary>
        /// getEnvironmentCommand用のExecuteメソッド
        /// </summary>
        /// <param name="parameter">GetEnvironment</param>
        public void GetEnvironmentCommand_Execute(Object parameter)
        {
            if (System.Threading.Thread.CurrentThread != System.Windows.Threading.Dispatcher.CurrentDispatcher.Thread)
            {
                Action act = QueryEnvironmentStatus;
                Application.Current.Dispatcher.Invoke(act);
            }
            else
            {
                this.QueryEnvironmentStatus();
            }
        }

        /// <summary>
        /// 環境状態を調べます
        /// </summary>
        private void QueryEnvironmentStatus()
        {
            // Runs the actions built by EnvironmentTimerStart in list order. An exception from one
            // stops the rest of this pass and reaches the caller. For example, a camera query that
            // throws skips the housing and inspection queries until the next tick.
            this.environmentStatusQueryItems.ForEach(act => act());
        }

        /// <summary>
        /// Gets the current room temperature cache.
        /// 画面表示用のメソッド
        /// </summary>
        /// <returns>温度</returns>
        public decimal GetCurrentRoomTemperature_degree()
        {
            // Reads the device only while the model value is empty. Later calls return the cached
            // value until something clears it.
            if (!model.CurrentRoomTemperature_degree.HasValue)
            {
                ITemperature d = MainViewModel.Current.DeviceManager.DeviceTemperatureControl;
                // The device's float reading is cast to decimal before caching.
                model.CurrentRoomTemperature_degree = (decimal)(d.GetCurrentTemperature(12));
            }
            return model.CurrentRoomTemperature_degree.Value;
        }

        private void QueryICMInHousingTemperature()
        {
            EThermoSensorStatus sta = (EThermoSensorStatus)9999;
            float temp = 0f;
            try
            {
                var subDevice_UB = MainViewModel.Current.DeviceManager.DeviceUtilityBox;
                subDevice_UB.GetCurrentTemperature(ref temp, ref sta);
                var subDevice_TC = MainViewModel.Current.DeviceManager.DeviceTemperatureControl2;
                subDevice_TC.GetCurrentTemperature(1, ref temp, ref sta);
                subDevice_TC.GetCurrentTemperature(2, ref temp, ref sta);
            }
            catch (Exception oex)
            {
                // A read failure raises a system thermo-sensor alarm with a Retry button and the
                // exception message; no callback is attached.
                EDialogButton[] btns = new EDialogButton[] { EDialogButton.Retry };
                Provider.Current.RaiseAlarm(EAlarmKind.Error, AlarmDefines.THERMO_SENSOR_ABNORMAL, isSystemAlarmRequired: true, buttons: btns, callBack: null, msgArgs: new string[] { oex.Message });
            }
        }

        private void QueryICMInHousingFanStatus()
        {
            // UtilityBoxの各 Fan 状態を取得
            try
            {
                // Each device group has its own try, so a failure in the utility box does not skip
                // the temperature control unit. Failures are ignored.
                var subDevice_UB = MainViewModel.Current.DeviceManager.DeviceUtilityBox;
                subDevice_UB.GetFanErrorStatus(EUBCoolingFanChNum.InnerFlowFan);
                subDevice_UB.GetFanErrorStatus(EUBCoolingFanChNum.DoorFan);
            }
            catch
            { }
            // TemperatureControlUnitの各 Fan 状態を取得
            try
            {
                var subDevice_TC = MainViewModel.Current.DeviceManager.DeviceTemperatureControl2;
                subDevice_TC.GetFanErrorStatus(ETCCoolingFanChNum.InnerFan);
                subDevice_TC.GetFanErrorStatus(ETCCoolingFanChNum.SampleBox);
                subDevice_TC.GetFanErrorStatus(ETCCoolingFanChNum.TotalBox);
            }
            catch
            { }
        }

        /// <summary>
        /// Queries the chamber temperature.
        /// </summary>
        private void QueryChamberTemperature()
        {
            try
            {
                var mslRevolver = MainViewModel.Current.DeviceManager.MSRevolverModel;
                var currentObj = mslRevolver.CurrentObjectiveLens == null
                    ? MainViewModel.Current.EquipmentProvider.Config.ObjectiveLenses.First()
                    : mslRevolver.CurrentObjectiveLens;
                // The controller receives the current device handles and target on every pass
                // before it is read, so a controller just replaced by an attachment change works
                // on the same devices.
                ITemperature2 tempCTRL = MainViewModel.Current.DeviceManager.DeviceTemperatureControl2;
                this.ISITemperature.TemperatureControllerDevice = tempCTRL;
                this.ISITemperature.DevUtil = MainViewModel.Current.DeviceManager.DeviceUtility;

                // The target comes from the ChamberTemperature_degree setting object.
                this.ISITemperature.SettingChamberTemperature_degree = this.ChamberTemperature_degree.Value;
                decimal currentTemp = ISITemperature.CurrentSampleEstimationTemperature_degree;

                var caption = string.Empty;
                // Stability and captions depend on machine type. On CV1000 a reading of 37.0 is
                // logged as "Chamber Temperature[℃]: 37.0"; on X1 the caption is built from the
                // accessor's caption and unit attributes.
                switch (MainViewModel.Current.EquipmentProvider.Config.MachineType)
                {
                    case EMachineType.X1:
                        ChamberTemperatureStability_deg = 0.1m;
                        this.CurrentTemperatureCaption = ISITemperature.GetAccessor().CurrentTemperatureCaption;
                        caption = ISITemperature.GetAccessor().ChamberTemperature_degree.Attribute.Caption + "[" + ISITemperature.GetAccessor().ChamberTemperature_degree.Attribute.Unit + "]: ";
                        break;
                    case EMachineType.CV1000:
                        ChamberTemperatureStability_deg = 1m;
                        this.CurrentTemperatureCaption = ICMChanberCaption;
                        caption = "Chamber Temperature[℃]: ";
                        break;
                }
                this.CurrentChamberTemperature_degree = currentTemp;
                Provider.Current.WriteLog(new OperationLog { Information = caption + this.CurrentChamberTemperature_degree.ToString() });
            }
            catch (RiseErrorException rex)
            {
                // A controller error raises an alarm offering two buttons. Retry reapplies chamber
                // control. Abort turns off status checks and temperature control, reapplies
                // chamber control, and refreshes the temperature switch command, which must
                // already exist.
                var buttons = new EDialogButton[] { EDialogButton.Retry, EDialogButton.Abort };
                Action<EDialogButton> clickAction = (btn) =>
                {
                    switch (btn)
                    {
                        case EDialogButton.Retry:
                            {
                                // 再度トライする。
                                SetChanberControl();
                            } break;
                        case EDialogButton.Abort:
                            {
                                // 温度制御を停止する
                                ISITemperature.IsStatusCheckEnabled = false;
                                IsTemperatureControlEnabled.Value = false;
                                SetChanberControl();
                                switchTemperatureControlCommand.RaiseCanExecuteChanged();
                            } break;
                    }
                };
                Provider.Current.RaiseAlarm(EAlarmKind.Error, AlarmDefines.TEMPERATURE_CONTROL_ABNORMAL, isSystemAlarmRequired: true, buttons: buttons, callBack: clickAction, msgArgs: rex.MsgArgs, actArgs: rex.ActArgs, causeCommand: rex.CauseCommand);
            }
        }
        #region 環境制御状態取得イベント追加
        /// <summary>
        /// Gets or sets Command for Query Equipment Staut.
        /// </summary>
        public DelegateCommand<object> getEquipmentStasutCommand;

        /// <summary>
        /// Gets Command for Query Equipment Staut.
        /// </summary>
        public ICommand GetEquipmentStasutCommand
        {
            get
            {
                if (getEquipmentStasutCommand == null)
                {
                    // Created on first read and refreshed on measurement or equipment status
                    // changes.
                    getEquipmentStasutCommand = new DelegateCommand<object>(
                        this.GetEquipmentStasutCommand_Execute, this.GetEquipmentStasutCommand_CanExecute);
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EMeasurementStatus> arg) { getEquipmentStasutCommand.RaiseCanExecuteChanged(); };
                    MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.SatusChanged +=
                       delegate(object sender, SatusChangedEventArg<EEcquipmentStatus> arg) { getEquipmentStasutCommand.RaiseCanExecuteChanged(); };
                }
                return getEquipmentStasutCommand;
            }
        }

        /// <summary>
        /// Checks whether the GetEquipmentStasutCommand is executable.
        /// </summary>
        /// <param name="parameter">GetEnvironment.</param>
        /// <returns>True or False.</returns>
        public Boolean GetEquipmentStasutCommand_CanExecute(Object parameter)
        {
            // Unlike the environment query, this also runs during MeasureAndWaitToEnd. It requires
            // the connection source to be open.
            return MainViewModel.Current.MeasurementContextViewModel != null &&
                   MainViewModel.Current.ConnectionManagerViewModel.Source.IsOpened &&
                   MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Ready &&
                   (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle ||
                   MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.ChannelEditMode ||
                   MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.MeasureAndWaitToEnd);
        }

        public void GetEquipmentStasutCommand_Execute(Object parameter)
        {
            // A null parameter is logged as an empty string.
            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = System.Reflection.MethodBase.GetCurrentMethod().Name,
                Information = (parameter ?? "").ToString()
            });

            QueryEquipmentStatus();
        }

        /// <summary>
        /// 装置状態を調べます
        /// </summary>
        private void QueryEquipmentStatus()
        {
            MeasurementContextViewModel mvm = MainViewModel.Current.MeasurementContextViewModel;
            // Loader state is skipped while a protocol is started, and the interlock is read on
            // every pass. Attachment detection runs only when neither a protocol is started nor
            // measurement is in MeasureAndWaitToEnd.
            if (mvm.ProtocolStatus.Status != EProtocolStatus.Start) { this.UpdateLoaderStatus(); }
            this.UpdateLaserInterlock();
            if (mvm.MeasurementStatus.Status != EMeasurementStatus.MeasureAndWaitToEnd &&
                mvm.ProtocolStatus.Status != EProtocolStatus.Start)
            { this.ReadChamberAttachmentStatus(); }
        }

        private void ReadChamberAttachmentStatus()
        {
            // Both stay null unless read, and the catch swallows any failure. A failure after the
            // first read leaves incubatorType set and the additional ID null. A failure before it
            // leaves both null, which SetAttachment treats as lost communication.
            Int32? incubatorType = null;
            String addtionalAttachmentID = null;
            try
            {
                // The filter mode picks the source of the type: the utility device on X1,
                // otherwise the attachment device's type 1 and type 2 readings.
                if (MainViewModel.Current.EquipmentProvider.AttachmentsInformation.FilterMode == EMachineType.X1)
                {
                    incubatorType = MainViewModel.Current.DeviceManager.DeviceUtility.GetStageIncubatorType();
                }
                else
                {
                    var dm = MainViewModel.Current.DeviceManager;
                    incubatorType = dm.DeviceAttachment.GetType(1);
                    var intSheet = dm.DeviceAttachment.GetType(2);
                    // A reading of 0 means no additional attachment. Other values are zero-padded
                    // to six digits, so 42 becomes "000042".
                    if (intSheet == 0) { addtionalAttachmentID = null; }
                    else
                    {
                        addtionalAttachmentID = String.Format("{0:D6}", intSheet);
                        // The generic jig ID is narrowed by JigMode: DISH_MODE gives the left dish
                        // jig, SLIDE_CENTER_MODE the centre slide jig, and any other mode the
                        // right slide jig.
                        if (addtionalAttachmentID == AdditionalAttachment.ID_Jig)
                        {
                            if (JigMode == JigModeType.DISH_MODE) { addtionalAttachmentID = AdditionalAttachment.ID_Left_Dish_Jig; }
                            else if (JigMode == JigModeType.SLIDE_CENTER_MODE) { addtionalAttachmentID = AdditionalAttachment.ID_Center_Slide_Jig; }
                            else { addtionalAttachmentID = AdditionalAttachment.ID_Right_Slide_Jig; }
                        }
                    }
                }
            }
            catch { }
            this.SetAttachment(incubatorType, addtionalAttachmentID);
        }

        public void SetAttachment(Int32? incubatorType, String addtionalAttachmentID)
        {
            // A null type while Loaded unloads the attachment, forgets the previous type and
            // unlocks the door. A type while not Loaded clears the container and loads. A type
            // while Loaded reloads only if the type or additional ID changed. A null type while
            // not Loaded, or an unchanged pair while Loaded, does nothing.
            if (incubatorType == null)
            {
                // 通信異常
                if (MainViewModel.Current.MeasurementContextViewModel.AttachmentLoadingStatus.Status == EChamjberLoadingStatus.Loaded)
                {
                    this.ChangeAttachmentUnloaded();
                    this.previousIncubatorType = -1;
                    MainViewModel.Current.MainCommands.SetDoorLocked.Execute(false);
                }
            }
            else if (MainViewModel.Current.MeasurementContextViewModel.AttachmentLoadingStatus.Status != EChamjberLoadingStatus.Loaded)
            {
                // Detectしていない場合
                if (MainViewModel.Current.MeasurementContextViewModel.AttachmentLoadingStatus.Status == EChamjberLoadingStatus.Unsupported)
                {
                    MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                }
                MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                this.OnAtattchmentLoaded(incubatorType.Value, addtionalAttachmentID);
            }
            else if (this.previousIncubatorType != incubatorType
                || this.previousAddtionalAttachmentID != addtionalAttachmentID)
            {
                // アタッチメント種別切替が発生している場合。
                MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                this.OnAtattchmentLoaded(incubatorType.Value, addtionalAttachmentID);
            }
        }

        private void OnAtattchmentLoaded(int incubatorType, String addtionalAttachmentID)
        {
            // The sample container is rebuilt only when the pair differs from the last one
            // recorded, and the pair is recorded either way. The fields start as -1 and "", so the
            // first detection, such as (3, null), always rebuilds.
            if (this.previousAddtionalAttachmentID != addtionalAttachmentID
                || this.previousIncubatorType != incubatorType)
            {
                this.UpdateSampleContainer(incubatorType, addtionalAttachmentID);
            }
            this.previousIncubatorType = incubatorType;
            this.previousAddtionalAttachmentID = addtionalAttachmentID;
        }

        private void ChangeAttachmentUnloaded()
        {
            // Marks the status NoSignal and clears the attachment and container. It then
            // reconfigures the environment controller with -1 as the no-attachment marker, which
            // skips the table-type query.
            MainViewModel.Current.MeasurementContextViewModel.AttachmentLoadingStatus.Status = EChamjberLoadingStatus.NoSignal;
            MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.SetAttachment(null, null);
            MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
            this.UpdateEnvironmentController((EAttachmentType)(-1));
        }

        private void UpdateSampleContainer(int incubatorType,String addtionalAttachmentID)
        {
            // The attachment is looked up by the incubator type as a string. A holding adapter is
            // replaced by the dish jig entry when the measurement context regards it as a jig.
            var att = MainViewModel.Current.EquipmentProvider.AttachmentsInformation.GetAttachmentFromID((incubatorType).ToString());
            var aaAtt = MainViewModel.Current.EquipmentProvider.AttachmentsInformation.GeAdditionalAttachmentListFromID(addtionalAttachmentID);
            if (att != null && att.AttachmentType == EAttachmentType.HoldingAdapter &&
                    MainViewModel.Current.MeasurementContextViewModel.IsRegardedJIG)
            {
                EAttachmentType kind = EAttachmentType._DishJIG;
                att = MainViewModel.Current.EquipmentProvider.AttachmentsInformation.GetAttachmentFromID(kind, ((int)kind).ToString());
            }

            MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.SetAttachment(att, aaAtt);

            // The status becomes Loaded even for an unknown attachment, which is only logged.
            // SetAttachment therefore skips it on later passes until the reading changes.
            MainViewModel.Current.MeasurementContextViewModel.AttachmentLoadingStatus.Status = EChamjberLoadingStatus.Loaded;

            if (att == null)
            {
                Provider.Current.WriteLog(new OperationLog { Information = "Unknown Attachment Loaded. SYS_SITYPE[" + incubatorType.ToString() + "]" });
            }
            else
            {
                // For a known attachment, the environment controller is reconfigured first and the
                // holder-specific details are applied second, both on the UI thread.
                Action<EAttachmentType> act = (sampleHolderType) =>
                {
                    UpdateEnvironmentController(sampleHolderType);
                    // ISITemperatureに転写
                    this.actSetISITemperatureDetail(sampleHolderType);

                };
                Application.Current.Dispatcher.Invoke(act, att.AttachmentType);
            }
        }
        private void UpdateEnvironmentController(EAttachmentType siType)
        {
            Action<EAttachmentType> act = (sampleHolderType) =>
            {
                // The table type stays 0 for the no-attachment marker; otherwise it is read from
                // the device. The controller is replaced first, then settings are synchronised
                // from it, the door lock mode is set, and chamber control is reapplied, which
                // gives the new controller its device handles.
                int TemperatureTableType = 0;
                if (siType != (EAttachmentType)(-1))            // Noアタッチメントでなければ取得
                {
                    TemperatureTableType = GetTempTableType();
                }
                this.actSetISITemperature(sampleHolderType, TemperatureTableType, MainViewModel.Current.EquipmentProvider.OptionUnits.OfficialHousing);
                this.UpdateEnvironmentControllerSetting();
                this.SetDoorLockModeForMPC();
                this.SetChanberControl();
            };
            // Invoke runs inline when already on the UI thread, as it is when called from
            // UpdateSampleContainer's dispatched action. From the polling thread it blocks until
            // the work finishes.
            Application.Current.Dispatcher.Invoke(act, siType);
        }
        private void SetDoorLockModeForMPC()
        {
            // Locks the door when a chambered well plate with water supply is loaded and unlocks
            // it otherwise, each only if the door command can execute.
            if (MainViewModel.Current.MainCommands.IsChamberedWellPlateWithWaterSupplyLoaded)
            {
                if (MainViewModel.Current.MainCommands.SetDoorLocked.CanExecute(null))
                { MainViewModel.Current.MainCommands.SetDoorLocked.Execute(true); }
            }
            else
            {
                if (MainViewModel.Current.MainCommands.SetDoorLocked.CanExecute(null))
                { MainViewModel.Current.MainCommands.SetDoorLocked.Execute(false); }
            }
        }

        /// <summary>
        /// Gets the current glass heater temperature.
        /// </summary>
        /// <param name="tempCTRL">The temperature CTRL.</param>
        /// <returns></returns>
        private float GetCurrentGlassHeaterTemperature(ITemperature tempCTRL)
        {
            // Returns the sensor reading, or 0 if the read failed before setting it. A
            // MemNotMountedError status is turned into a temperature-control alarm with a cover
            // hint, raised as a system alarm only while measurement is Idle. Other failures are
            // only logged.
            float gtemp = 0f;
            EThermoSensorStatus tstatus = 0;
            try
            {
                tempCTRL.GetCurrentTemperature(11, ref gtemp, ref tstatus);
                if (tstatus == EThermoSensorStatus.MemNotMountedError)
                {
                    RiseErrorException ex = new RiseErrorException(AlarmDefines.TEMPERATURE_CONTROL_ABNORMAL, "", null);
                    ex.ActArgs = new string[] { "Cover of the microplate attachment may not have been installed.\nPlease make sure that the cover is installed correctly." };
                    throw ex;
                }
            }
            catch (RiseErrorException rex)
            {
                bool InWaterSupply = false;
                if (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle)
                {
                    InWaterSupply = true;
                }
                Provider.Current.RaiseAlarm(rex.AlarmLevel, rex.AlarmCode, isSystemAlarmRequired: InWaterSupply, buttons: null, callBack: null, msgArgs: rex.MsgArgs, actArgs: rex.ActArgs, causeCommand: rex.CauseCommand);
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException() { Information = "GetCurrentGlassHeaterTemperature", InnerException = ex });
            }
            return gtemp;
        }
        private bool isTemperatureControlBoardFirmVersionCheckPassed = false;

        /// <summary>
        /// 温度制御基盤のVersionが想定通りならばフラグを立て、
        /// それ以降はチェックを行わないようにする。
        /// </summary>
        public void CheckFirmVersionOfTemperatureControlBoard(ITemperature tempCTRL, IUtility devUtil, bool isOfficalHousingMounted)
        {
            // Once the probe has passed, later calls return immediately for the life of this
            // instance.
            if (this.isTemperatureControlBoardFirmVersionCheckPassed)
            {
                return;
            }
            try
            {
                // A probe command. A command-level failure leads to InitTempCtrlBoardParam, and
                // the exception is rethrown only if that returns false. Other exception types
                // propagate unchanged and leave the flag unset.
                tempCTRL.GetAlarmLowTemperature(1);
            }
            catch (RemoteDeviceBaseCommandException rex)
            {
                if (InitTempCtrlBoardParam(tempCTRL, devUtil, isOfficalHousingMounted) == false)
                {
                    throw rex;
                }
            }
            this.isTemperatureControlBoardFirmVersionCheckPassed = true;
        }

        private static int GetTempTableType()
        {
            var tableType = 0;

            try
            {
                // Any failure falls back to the static method number (default 3) and shows a
                // warning that names it, such as "assigned No.3". The box is shown synchronously
                // on the UI thread, so the caller waits until it is dismissed.
                tableType = MainViewModel.Current.DeviceManager.DeviceUtility.GetStageIncubatorTempTableType();
            }
            catch
            {
                {
                    // 古いファームウェアでは設定ファイルの値を使用する
                    tableType = MicroPlateTemperatureControlMethodNumber;
                    string mbTitle = "Warning";
                    string mbMessa = "Temperature Controller Table is assigned No." + tableType + " which written in 'SystemSetting.xml'.\n" +
                                     "Because firmware of the CV1000 is older than R1.07.\n" +
                                     "Please update the firmware.";
                    Action act = () =>
                    {
                        MessageBox.Show(mbMessa, mbTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    };
                    Application.Current.Dispatcher.Invoke(act);
                }
            }
            return tableType;
        }

        /// <summary>
        /// 初期状態のEnvironmentControllerを返すメソッド
        /// </summary>
        /// <returns>Initial ITemperatureController</returns>
        private static IEnvironmentController GetInitialIEnvironmentController()
        {
            // The initial controller is requested with a cap cover, attachment type -1 and table
            // type 1.
            var coverType = ECoverType.Cap;
            var cType = 1;

            var arg = new EnvironmentControllerGetterArgments
            {
                CoverType = coverType,
                AttachmentType = -1,
                EnvironmentControlTableType = cType
            };
            EnvironmentControllerProvidor provider = EnvironmentControllerProvidor.Instace;
            return provider.GetController(arg).Controller;
        }

        /// <summary>
        /// The get i temperature controller
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns>IEnvironmentController</returns>
        private IEnvironmentController GetIEnvironmentController(EnvironmentControllerGetterArgments arg)
        {
            EnvironmentControllerProvidor provider = EnvironmentControllerProvidor.Instace;
            EnvironmentControllerGetterResult res = provider.GetController(arg);
            // The error and warning cases both still return the provider's controller, each after
            // a blocking message box. Error means no controller matched the requested attachment.
            // Warning means another table type was substituted, and the message names it from the
            // returned controller's parameter.
            if (res.HasError)
            {
                // 取得できない場合はメッセージボックス表示
                String mbTitle = "Error";
                String mbMessa = "The requested stage-incubator type is '" + arg.AttachmentType
                    + "',and temperature-table type is '" + arg.EnvironmentControlTableType + "'.\n"
                    + "The temperature controller does not found.\n"
                    + "Temperature Controller will run on unknown-attachment type.\n";
                Action act = () =>
                {
                    MessageBox.Show(mbMessa, mbTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                };
                Application.Current.Dispatcher.Invoke(act);
                return res.Controller;
            }
            else if (res.HasWarning)
            {
                // 代替のコントローラーを使用する場合はメッセージボックス表示
                String mbTitle = "Warning";
                String mbMessa = "The requested temperature-table type is '" + arg.EnvironmentControlTableType + "'.\n"
                    + "The temperature Controller does not found.\n"
                    + "Temperature Controller will run on recently type '" + res.Controller.Parameter.EnvironmentControlTableType + "'.";
                Action act = () =>
                {
                    MessageBox.Show(mbMessa, mbTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                };
                Application.Current.Dispatcher.Invoke(act);
                return res.Controller;
            }
            else
            {
                return res.Controller;
            }
        }

        public bool InitTempCtrlBoardParam(ITemperature tempCtrl, IUtility devUtil, bool isOfficalHousingMounted)
        {
            return true;
        }
        #endregion

        #region Simple Command Setter

        /// <summary>
        /// The actSetISITemperature for void SetAttachment(int? incubatorType, String addtionalAttachmentID).
        /// </summary>
        /// <param name="holderType">Sample Holder Category.</param>
        /// <param name="tableType">Table Type</param>
        /// <param name="isOfficialHousingMounted">Official housing mounted.</param>
        public void actSetISITemperature(EAttachmentType holderType, int tableType, bool isOfficialHousingMounted)
        {
            // Always requests a cap cover and uses the enum's int value as the attachment type.
            // SetChanberControl, which UpdateEnvironmentController calls after this, assigns
            // device handles to the new controller.
            EnvironmentControllerGetterArgments arg = new EnvironmentControllerGetterArgments
            {
                CoverType = ECoverType.Cap,
                AttachmentType = (int)holderType,
                EnvironmentControlTableType = tableType
            };

            this.ISITemperature = GetIEnvironmentController(arg);
        }

        /// <summary>
        /// The actSetISITemperatureDetail for void SetAttachment(int? incubatorType, String addtionalAttachmentID).
        /// </summary>
        /// <param name="sampleHolderType">Sample holder type.</param>
        public void actSetISITemperatureDetail(EAttachmentType sampleHolderType)
        {
            // Prepared slides select the first qualifying prepared slide container, and First
            // throws if none qualifies. CupCL resets the field centre offset and clears the
            // container. ChamberedWell only resets the offset. Other types change nothing.
            switch (sampleHolderType)
            {
                #region Prepared Slide Holder
                case EAttachmentType.Human_PreparedSlide:
                    var preSlide = MainViewModel.Current.EquipmentProvider.ContainersInformation.PreparedSlides.Where(
                        s => PreparedSlide.IsPreparedSlide(s)).First();
                    MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = preSlide;
                    break;

                #endregion

                #region CL
                case EAttachmentType.CupCL:
                    FieldStageWrap.FieldCenterOffset_mm = new Coord();
                    MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = null;
                    break;
                #endregion

                #region Wells.
                case EAttachmentType.ChamberedWell:
                    FieldStageWrap.FieldCenterOffset_mm = new Coord();
                    break;
                #endregion
            }
        }
        #endregion

        #region LaserInterlock

        private void UpdateLaserInterlock()
        {
            // A device value of 1 means Locked and any other value Unlocked. The status is written
            // only when it differs, so repeated polls do not reassign the same value.
            var deviceValue = MainViewModel.Current.DeviceManager.DeviceUtility.GetInterlock();
            var status = deviceValue == 1 ? EInterlockStatus.Locked : EInterlockStatus.Unlocked;
            if (MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status != status)
            {
                MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status = status;
            }
        }

        #endregion

        #region Drawer

        /// <summary>
        /// Load状態取得・UI処理.
        /// </summary>
        private void UpdateLoaderStatus()
        {
            // Stage現在位置
            var xPos = MainViewModel.Current.DeviceManager.DeviceStage.GetPos(0);

            // The stage position is read on the calling thread, and status changes run on the UI
            // thread. At DownPosition, measurement switches once to MeasureAndWaitToEnd, the
            // sample tab is selected, and the method returns. At any other position, a Closed
            // loader while in MeasureAndWaitToEnd restores the previous measurement status.
            Action act = () =>
            {
                switch (xPos)
                {
                    case IStage_Pos.DownPosition:
                        {
                            // Open@Drawer
                            if (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status
                                != EMeasurementStatus.MeasureAndWaitToEnd)
                            {
                                MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.MeasureAndWaitToEnd;
                                //ボタンを戻すロジック
                                MainViewModel.Current.SelectSampleTab();
                            }
                        }
                        return;
                    case IStage_Pos.Origin:
                        {
                            // NOP
                        }
                        break;
                    default:
                        {
                            // NOP
                        }
                        break;
                }
                if ((MainViewModel.Current.MeasurementContextViewModel.LoaderStatus.Status == ELoaderStatus.Closed
                   && MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.MeasureAndWaitToEnd))
                {
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.ReturnToHistory();
                    //ボタンを戻すロジック
                    MainViewModel.Current.SelectSampleTab();
                }
            };
            Application.Current.Dispatcher.Invoke(act);
        }
        #endregion

        #region EnvironmentTimer
        private DispatcherTimer diskObservationTimer;

        /// <summary>
        /// Gets the disk observation timer.
        /// </summary>
        public DispatcherTimer DiskObservationTimer
        {
            get
            {
                if (diskObservationTimer == null)
                {
                    // Built once on first read, and only when the configured minutes are positive;
                    // 30 gives a 30-minute interval. Zero or a negative value leaves the timer
                    // null, and StartWatchEnvironment then skips disk checks.
                    int min = MainViewModel.Current.SystemSetting.OtherSystemParameters.DiskSpaceCheckTime;
                    if (min > 0)
                    {
                        diskObservationTimer = new DispatcherTimer();
                        diskObservationTimer.Interval = TimeSpan.FromMinutes(min);
                        diskObservationTimer.Tick += (sender, arg) =>
                        {
                            MainViewModel.Current.UpdateDriveFreeInfo();
                        };
                    }
                }
                return diskObservationTimer;
            }
        }

        private System.Threading.Timer environmentTimer;

        /// <summary>
        /// Gets the environment timer.
        /// </summary>
        public System.Threading.Timer EnvironmentTimer
        {
            get
            {
                // The first read creates the timer already running, with the first tick at once
                // and then every 5000 ms. EnvironmentTimerStart and EnvironmentTimerStop reprogram
                // it through Change. Callbacks run on thread-pool threads and may overlap, which
                // EnvironmentTimer_Tick guards against.
                if (environmentTimer == null)
                {
                    System.Threading.TimerCallback tc = (obj) => { EnvironmentTimer_Tick(this, EventArgs.Empty); };
                    environmentTimer = new System.Threading.Timer(tc, null, 0, 5000);
                }
                return environmentTimer;
            }
        }

        /// <summary>
        /// Gets or sets Timer Interval System Param.
        /// </summary>
        public TimeSpan EnvironmentTimerInterval
        {
            // Defaults to 5 seconds and takes effect at the next EnvironmentTimerStart.
            get { return this.environmentTimerInterval; }
            set { this.environmentTimerInterval = value; }
        }

        /// <summary>
        /// COMポート異常チェック.
        /// </summary>
        private void CheckCommunicationPort()
        {
            try
            {
                // Tries to open the port on each pass. Failures are ignored here and surface
                // through the connection checks in the tick.
                MainViewModel.Current.ConnectionManagerViewModel.Source.PortOpen();
            }
            catch { }
        }

        /// <summary>
        /// 監視処理開始.
        /// </summary>
        private void EnvironmentTimerStart()
        {
            // The list is rebuilt on every start, so repeated starts add no duplicates. The port
            // check always comes first and the inspection commands last. For a temperature unit
            // only, a camera on the first channel and CV1000, the order is port, chamber, camera,
            // housing temperature, fans, inspection.
            environmentStatusQueryItems.Clear();
            this.environmentStatusQueryItems.Add(this.CheckCommunicationPort);
            if (MainViewModel.Current.EquipmentProvider.OptionUnits.IsTemperatureControlUnit)
            {
                this.environmentStatusQueryItems.Add(this.QueryChamberTemperature);
            }
            if (MainViewModel.Current.EquipmentProvider.OptionUnits.IsCO2ControlUnit)
            {
                this.environmentStatusQueryItems.Add(this.QueryCO2Concentration);
            }
            // The camera query is added only when the first channel has a camera at start time,
            // and it reads that first channel on every pass.
            if (MainViewModel.Current.MeasurementSetting.Protocol.ChannelList.Count > 0 && MainViewModel.Current.MeasurementSetting.Protocol.ChannelList.First().CameraSetting.Camera != null)
            {
                this.environmentStatusQueryItems.Add(this.QueryCameraTemperature);
            }

            if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.CV1000)
            {
                this.environmentStatusQueryItems.Add(this.QueryICMInHousingTemperature);
                this.environmentStatusQueryItems.Add(this.QueryICMInHousingFanStatus);
            }

            // A new sender is created on every start, bound to the user setting folder and the
            // remote device.
            inspectionCommandSender = new InspectionCommandSender(FolderUtil.GetUserSettingFolder(), MainViewModel.Current.DeviceManager.RemoteDevice);
            this.environmentStatusQueryItems.Add(this.inspectionCommandSender.QueryCommands);

            // A zero due time runs the first pass at once, then one pass every interval.
            this.EnvironmentTimer.Change(TimeSpan.Zero, this.EnvironmentTimerInterval);
        }

        /// <summary>
        /// Queries the camera temperature.
        /// </summary>
        private void QueryCameraTemperature()
        {
            // Uses the first channel's camera; the list was checked to be non-empty when this
            // query was added.
            var pcontrol = MainViewModel.Current.MeasurementSetting.Protocol.ChannelList.First().CameraSetting.Camera;
            if (pcontrol != null)
            {
                this.CurrentCameraTemperature_degree = pcontrol.IProperty.ActualCoolingTemp_degC;
                this.SettingCameraTemperature_degree = pcontrol.IProperty.SettingCoolingTemp_degC;
                // Stability keeps its previous value when the camera reports none.
                if (pcontrol.IProperty.TempStability_degC.HasValue)
                {
                    this.CameraTemperatureStability_deg = pcontrol.IProperty.TempStability_degC.Value;
                }

                var text = string.Empty;
                var eStatus = ECameraTemperatureStatus.NA;
                pcontrol.IFunction.GetTemperatureStatus(ref text, ref eStatus);
                this.CameraTemperatureStatus = text;

                Provider.Current.WriteLog(new OperationLog { Information = "Camera Temperature : " + this.CurrentCameraTemperature_degree });
                // The status line is logged only when the camera returned text.
                if (text != string.Empty)
                {
                    Provider.Current.WriteLog(new OperationLog
                    {
                        Information = "Camera Temperature Status: " + text
                    });
                }
            }
        }

        /// <summary>
        /// Queries the carbonate concentration of atmosphere in the incubator.
        /// </summary>
        private void QueryCO2Concentration()
        {
            int settingGasflow_mlPerMin = (int)this.CO2Gasflow_mlPerMin.Value;

            MainViewModel.Current.DeviceManager.DeviceStageIncubator.GetCurrentCo2();
            // When the booster is enabled, it is given the current incubator device and updated,
            // and its status and out-flow DA value are logged on each pass.
            if (this.Co2ConcentrationBooster.IsEnabled)
            {
                this.Co2ConcentrationBooster.IStageIncubator = MainViewModel.Current.DeviceManager.DeviceStageIncubator;
                this.Co2ConcentrationBooster.UpdateStatus();
                int daData = MainViewModel.Current.DeviceManager.DeviceStageIncubator.GetDaData(EStageIncubatorDaCtrlChNum.OutFlow);
                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "CO2_Concentration_Booster #Status: "
                     + this.Co2ConcentrationBooster.Status.ToString()
                     + ", #DADATA: " + daData
                });
            }

            string caption;

            var pump_status = MainViewModel.Current.DeviceManager.DeviceStageIncubator.GetPumpOn();
            // Any pump value other than 1 clears the current concentration. Pump 0 therefore logs
            // "CO2 : -.-", while a held 5.0 with the pump on logs "CO2 : 5.0".
            if (pump_status != 1)
            {
                this.CurrentCO2Concentration_percent = null;
            }

            caption = (this.CurrentCO2Concentration_percent.HasValue)
                ? this.CurrentCO2Concentration_percent.ToString() : "-.-";

            Provider.Current.WriteLog(new OperationLog() { Information = "CO2 : " + caption });
        }

        /// <summary>
        /// 監視間隔の設定値
        /// </summary>
        private TimeSpan environmentTimerInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// 監視処理終了.
        /// </summary>
        private void EnvironmentTimerStop()
        {
            // -1 for both due time and period disables the timer without disposing it, so a later
            // start can reuse it.
            EnvironmentTimer.Change(-1, -1);
        }

        /// <summary>
        /// Inspection Command Sender
        /// </summary>
        private InspectionCommandSender inspectionCommandSender;

        /// <summary>
        /// Start Environment Info Monitoring
        /// </summary>
        public void StartWatchEnvironment()
        {
            // Settings are applied before polling starts, so the first pass sees the configured
            // chamber and stage state. Drive info is refreshed once at once, and the disk timer is
            // started when configured. StopWatchEnvironment leaves the disk timer running.
            SetEnvironmentSetting();
            EnvironmentTimerStart();
            // start general
            MainViewModel.Current.UpdateDriveFreeInfo();
            if (DiskObservationTimer != null)
            {
                DiskObservationTimer.Start();
            }
        }

        /// <summary>
        /// Stop Environment Info Monitoring
        /// </summary>
        public void StopWatchEnvironment()
        {
            // Stops only the environment timer; a pass already running finishes.
            EnvironmentTimerStop();
        }

        /// <summary>
        /// 処理中カウンタ
        /// </summary>
        private int processingCount;

        /// <summary>
        /// Gets a value indicating whether this instance is running environment timer_ tick.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is running environment timer_ tick; otherwise, <c>false</c>.
        /// </value>
        public bool IsRunningEnvironmentTimer_Tick
        {
            get
            {
                // Non-zero while a tick is being processed.
                return processingCount != 0;
            }
        }

        /// <summary>
        /// The environment timer_ tick
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void EnvironmentTimer_Tick(object sender, EventArgs e)
        {
            // Names the thread-pool thread the first time a tick runs on it. This is visible in
            // debugger and log output only.
            if (System.Threading.Thread.CurrentThread.Name == null)
            {
                System.Threading.Thread.CurrentThread.Name = "EnvironmentTimer_Tick TID=" + System.Threading.Thread.CurrentThread.ManagedThreadId;
            }
            // A tick that finds another one running returns at once, so a pass that overlaps a
            // running pass is skipped. The counter is changed with Interlocked and always
            // decremented in finally.
            if (IsRunningEnvironmentTimer_Tick)
            {
                return;
            }

            System.Threading.Interlocked.Increment(ref this.processingCount);
            string orgInformation = "Equipment status querry has aborted.";
            try
            {
                #region Static Query
                // The connection transition is attempted first. The queries run only when the COM
                // connection is OK, and each is gated by its own can-execute check.
                if (MainViewModel.Current.ConnectionManagerViewModel.CheckAndTransitCanExecute())
                {
                    MainViewModel.Current.ConnectionManagerViewModel.CheckAndTransit();
                }
                if (MainViewModel.Current.ConnectionManagerViewModel.IsComConnectionOK)
                {
                    // The calls go through MainViewModel.Current.EquipmentStatusViewModel, the
                    // instance that the main view model holds.
                    if (MainViewModel.Current.EquipmentStatusViewModel.GetEquipmentStasutCommand_CanExecute(null))
                    {
                        MainViewModel.Current.EquipmentStatusViewModel.GetEquipmentStasutCommand_Execute(null);
                    }
                    // 環境取得コマンド
                    if (MainViewModel.Current.EquipmentStatusViewModel.GetEnvironmentCommand_CanExecute(null))
                    {
                        MainViewModel.Current.EquipmentStatusViewModel.GetEnvironmentCommand_Execute(null);
                    }
                }
                #endregion
            }
            catch (Welbetor.LS.ICM.Devices.DevicesCommunication.RemoteDeviceException orde)
            {
                // Device communication errors are logged. On X1 the reader is also disconnected
                // and reconnected.
                Provider.Current.WriteLog(new HandledException() { Information = orgInformation, InnerException = orde });
                if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.X1)
                {
                    MainViewModel.Current.ConnectionManagerViewModel.DisconnectReader();
                    MainViewModel.Current.ConnectionManagerViewModel.MakeConnection();
                }
            }
            catch (Welbetor.LS.ICM.Devices.DevicesCommunication.DeviceControlTimeoutException tex)
            {
                // Timeouts are logged. On X1 the reader is also disconnected and a thermo-sensor
                // alarm raised. Any other exception is only logged.
                Provider.Current.WriteLog(new HandledException() { Information = orgInformation, InnerException = tex });
                if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.X1)
                {
                    MainViewModel.Current.ConnectionManagerViewModel.DisconnectReader();
                    Provider.Current.RaiseAlarm(AlarmDefines.THERMO_SENSOR_ABNORMAL);
                }
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException() { Information = orgInformation, InnerException = ex });
            }
            finally
            {
                System.Threading.Interlocked.Decrement(ref this.processingCount);
            }
        }
        #region SetEnvironmentSetting

        #region SetX1EnvironmentSetting

        /// <summary>
        /// Set Equiepmnt's Environment with Setting
        /// </summary>
        public void SetEnvironmentSetting()
        {
            // Chamber control is applied first, then the stage speed from the protocol's MoveMode.
            SetChanberControl();
            SetXYStageSpeed(MainViewModel.Current.ProtocolProvider.MeasurementProtocol.MeasurementTarget.EnvironmentSetting.XYStageControlParameter.MoveMode);
        }

        /// <summary>
        /// Set ChamberControl
        /// </summary>
        private void SetChanberControl()
        {
            var equiepmnt = MainViewModel.Current.EquipmentProvider;
            // Does nothing without a temperature unit. Device handles are assigned to the current
            // controller before every apply, which covers a controller that was just replaced.
            if (equiepmnt.OptionUnits.IsTemperatureControlUnit)
            {
                try
                {
                    var tempCtrl = MainViewModel.Current.DeviceManager.DeviceTemperatureControl2;
                    var devUtil = MainViewModel.Current.DeviceManager.DeviceUtility;
                    this.ISITemperature.TemperatureControllerDevice = tempCtrl;
                    this.ISITemperature.DevUtil = devUtil;
                    SetTemperatureController();
                }
                catch (RemoteDeviceBaseCommandException ex)
                {
                    // A command error is logged and raises an alarm, and the temperature unit is
                    // then marked absent. Later calls here skip, and the next
                    // EnvironmentTimerStart omits the chamber query. Any other exception is
                    // ignored.
                    Provider.Current.WriteLog(new HandledException { InnerException = ex, Information = "Command error returned about Temperature Control Unit" });
                    EDialogButton[] buttons = new EDialogButton[1];
                    Provider.Current.RaiseAlarm(EAlarmKind.Error, AlarmDefines.TEMPERATURE_CONTROL_UNIT_COMMAND_ERROR, false, buttons, null, new string[] { ex.Message }, null, null);
                    equiepmnt.OptionUnits.IsTemperatureControlUnit = false;
                    IsTemperatureControlUnitMounted = false;
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion SetX1EnvironmentSetting

        /// <summary>
        /// Set CO2 Controller
        /// </summary>
        private void SetCO2Controller()
        {
            // CO2 is Enable
            if (IsCO2CtrlMountedAndEnabled)
            {
                // When CO2 is fitted and enabled, both settings are sent, flow control is shown as
                // on, and the flow switch is not offered.
                SetCO2(this.SettingCO2Concentration_percent, this.SettingCO2Gasflow_mlPerMin);
                UpdateFlowControlProperty(true, false);
            }
            // CO2 is Disable
            else if (IsCO2CtrlMountedAndDisabled)
            {
                // When CO2 is fitted but disabled with a chamber, concentration 0 is sent. The
                // flow keeps its setting only if flow control is on and is otherwise 0, and the
                // flow switch is offered. Without a chamber both values are 0 and flow is off and
                // hidden. With no CO2 unit nothing happens.
                if (IsChamberMounted)
                {
                    bool isTrue = false;
                    if (this.IsFlowControlEnabled.Value)
                    {
                        // flowはONでCO2のみOFF
                        SetCO2(0, this.SettingCO2Gasflow_mlPerMin);
                        isTrue = true;
                    }
                    else
                    {
                        // flowも0
                        SetCO2(0, 0);
                        isTrue = false;
                    }
                    UpdateFlowControlProperty(isTrue, true);
                }
                else
                {
                    SetCO2(0, 0);
                    UpdateFlowControlProperty(false, false);
                }
            }
        }

        private void UpdateFlowControlProperty(bool isFlowCtrlEnabled, bool isEnabledOfFlowSwitch)
        {
            // Shows the flow UI, sets the flow flag to its inverse and then to the target,
            // refreshing the flow switch command after each change, and finally sets whether the
            // switch is shown. SwitchFlowControlCommand must have been read first. For example,
            // (true, false) ends with flow on and the switch hidden.
            this.IsFlowControlUIShow = true;
            this.IsFlowControlEnabled.Value = !isFlowCtrlEnabled;
            switchFlowControlCommand.RaiseCanExecuteChanged();
            this.IsFlowControlEnabled.Value = isFlowCtrlEnabled;
            switchFlowControlCommand.RaiseCanExecuteChanged();
            this.IsFlowControlUIShow = isEnabledOfFlowSwitch;
        }

        /// <summary>
        /// Set Temperature Controller
        /// </summary>
        public void SetTemperatureController()
        {
            // Temp is Enable
            if (IsTempCtrlMountedAndEnabled)
            {
                // Marking the temperature editable first satisfies the editability condition in
                // SetChamberTemperatureCommand_CanExecute. Executing the command applies the
                // current target and ends editing again.
                MainViewModel.Current.EquipmentStatusViewModel.EditableChamberTemperature = true;
                this.SetChamberTemperatureCommand.Execute(this.SettingChamberTemperature_degree);
                this.ISITemperature.IsTemperatureControlEnabled = true;
                this.ISITemperature.IsStatusCheckEnabled = true;
            }
            // Temp is Disable
            else if (IsTempCtrlMountedAndDisabled)
            {
                // The controller stops everything before its enable flag is cleared.
                this.ISITemperature.StopAll();
                this.ISITemperature.IsTemperatureControlEnabled = false;
            }

            // 温度制御の設定値をプロトコルに反映
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.MeasurementTarget.EnvironmentSetting.TemperatureControlParameter.DoControl = this.IsTemperatureControlEnabled.Value;
            // Runs in all three cases, so the protocol always ends up with the current enable flag
            // and target, even when no temperature unit is fitted.
            MainViewModel.Current.ProtocolProvider.MeasurementProtocol.MeasurementTarget.EnvironmentSetting.TemperatureControlParameter.TargetValue = this.SettingChamberTemperature_degree;
        }

        /// <summary>
        /// 二酸化炭素モードを設定します
        /// </summary>
        /// <param name="concentration_percent">濃度</param>
        /// <param name="gasflow_mlPerMin">流量</param>
        private void SetCO2(decimal concentration_percent, decimal gasflow_mlPerMin)
        {
            // When both values are non-zero, flow starts at the truncated gas flow, so (5, 160.7)
            // sends 160. If either is zero the stop path runs: it stops any boost, then sends the
            // flow value, so (0, 160) sends 160 and (0, 0) sends 0. The booster receives the
            // current incubator device before either path.
            int lebel = 0; float degree = 0;
            this.Co2ConcentrationBooster.IStageIncubator = MainViewModel.Current.DeviceManager.DeviceStageIncubator;
            if (concentration_percent != 0 && gasflow_mlPerMin != 0)
            {
                lebel = (int)gasflow_mlPerMin;
                if (this.Co2ConcentrationBooster.IsEnabled)
                {
                    this.Co2ConcentrationBooster.StartBoost(degree, lebel);
                }
                else
                {
                    MainViewModel.Current.ActionListMaker.MakeSetCO2Gasflow(lebel, degree).Exec();
                }
            }
            else
            {
                lebel = (int)gasflow_mlPerMin;
                degree = 0;
                if (this.Co2ConcentrationBooster.IsEnabled)
                {
                    this.Co2ConcentrationBooster.StopBoost();
                }
                MainViewModel.Current.ActionListMaker.MakeSetCO2Gasflow(lebel, degree).Exec();
            }
        }
        #endregion SetEnvironmentSetting

        #endregion

        /// <summary>
        /// XYステージ速度設定の情報
        /// </summary>
        public class SpeedSettingInfo
        {
            /// <summary>
            /// Gets or sets the speed number.
            /// </summary>
            public int Number { get; set; }

            /// <summary>
            /// Gets or sets the velocity (mm/s).
            /// </summary>
            public decimal Velocity { get; set; }

            /// <summary>
            /// Gets or sets the acceleration (mm/ss).
            /// </summary>
            public decimal Acceleration { get; set; }

            /// <summary>
            /// Gets or sets the comment.
            /// </summary>
            public string Comment { get; set; }

            /// <summary>
            /// Entry 3 produces "3 (20mm/s, 25mm/ss, (Fast,Default)".
            /// </summary>
            public override string ToString()
            {
                return Number + " (" + Velocity + "mm/s, " + Acceleration + "mm/ss, " + Comment;
            }

            /// <summary>
            /// 既定の速度設定一覧を生成します。
            /// </summary>
            /// <returns>速度設定一覧</returns>
            public static List<SpeedSettingInfo> GenDefault()
            {
                // Numbers 0 to 3 are unique, so the SingleOrDefault lookups by Number find at most
                // one match in this list. Entry 3 is the one marked as the default.
                return new List<SpeedSettingInfo>
                {
                    new SpeedSettingInfo { Number = 0, Velocity = 4m, Acceleration = 1m, Comment = "(Slow)" },
                    new SpeedSettingInfo { Number = 1, Velocity = 8m, Acceleration = 2m, Comment = "" },
                    new SpeedSettingInfo { Number = 2, Velocity = 12m, Acceleration = 3m, Comment = "" },
                    new SpeedSettingInfo { Number = 3, Velocity = 20m, Acceleration = 25m, Comment = "(Fast,Default)" },
                };
            }
        }
    }
}
