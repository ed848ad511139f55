/*
 * Manages the serial link to the instrument and its cameras, and records the result in the status
 * fields of the shared main view model's measurement context. A lazily created background worker
 * first opens or initializes the port, then probes the firmware up to 720 times, waits for the
 * interlock to clear and runs device initialization, and finally assigns cameras to channels. Its
 * completion handler turns the worker's Result into equipment and measurement statuses and raises
 * Connected through a dialog-wrapped dispatcher call. CheckAndTransit reads the firmware status
 * and either reconnects, marks the link lost after a 60 second grace period, or marks it
 * connected. A counter flags reconnections started by CheckAndTransit, so that their completion
 * keeps the current measurement status.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.CodeDom;

using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Analysis;
using Welbetor.LS.ICM.LocalizeResource.Properties;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using System.IO.Compression;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Must have Source set before any connect, check or disconnect call, because every one of them
    /// dereferences it.
    /// </summary>
    public class ConnectionManagerViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        public ConnectionManager Source { get; set; }
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return this.measurementContextViewModel; }
            // Handlers are removed from the old context before the new one is stored, so replacing
            // or re-assigning the context never leaves two subscriptions firing the same handler.
            set
            {   //もし、measurementContextViewModelが有効ならデリゲートを回収。
                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.MeasurementStatus.SatusChanged -= MeasurementStatus_SatusChanged;
                    measurementContextViewModel.EcquipmentStatus.SatusChanged -= EcquipmentStatus_SatusChanged;
                }
                measurementContextViewModel = value;
                if (measurementContextViewModel != null)
                {
                    measurementContextViewModel.MeasurementStatus.SatusChanged += MeasurementStatus_SatusChanged;
                    measurementContextViewModel.EcquipmentStatus.SatusChanged += EcquipmentStatus_SatusChanged;
                }
            }
        }

        /// <summary>
        /// Entering Repairing closes the cameras, and leaving Repairing (PreviousValue was
        /// Repairing) reassigns them. Both happen only when IsCheckCameraConnectionAtPowerOff(true)
        /// holds, that is, on a CQ1 machine whose current setting has a channel camera flagged to
        /// disconnect at power off.
        /// </summary>
        void MeasurementStatus_SatusChanged(object sender, Model.Primitive.SatusChangedEventArg<EMeasurementStatus> e)
        {
            if (measurementContextViewModel == null)
            {
                return;
            }
            if (measurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Repairing)
            {
                if (this.IsCheckCameraConnectionAtPowerOff(true))
                {
                    this.DisconnectCamera();
                }
            }
            else if (e.PreviousValue == EMeasurementStatus.Repairing)
            {
                if (this.IsCheckCameraConnectionAtPowerOff(true))
                {
                    CameraAssignManager.Current.AssignCameraToEachChannel(null);//再接続
                }
            }
        }

        /// <summary>
        /// Losing the equipment connection closes the cameras, under the same CQ1 power-off
        /// condition used for repair.
        /// </summary>
        void EcquipmentStatus_SatusChanged(object sender, Model.Primitive.SatusChangedEventArg<EEcquipmentStatus> e)
        {
            if (measurementContextViewModel == null)
            {
                return;
            }
            if (e.NewValue == EEcquipmentStatus.NotConnected && this.IsCheckCameraConnectionAtPowerOff(true))
            {
                DisconnectCamera();
            }

        }
        /// <summary>
        /// Starts with an empty handler, so Connected can be invoked without a null check even when
        /// nobody has subscribed.
        /// </summary>
        public event EventHandler Connected = (sender, arg) => { };

        public EquipmentProvider EquipmentProvider
        {
            get
            {
                return MainViewModel.Current.EquipmentProvider;
            }
        }

        /// <summary>
        /// Time of the first NOT_ACCESS result in CheckAndTransit. NORMAL and PROTECTED results
        /// clear it, so the grace period starts again after each recovery.
        /// </summary>
        private DateTime? disconnectedTime;
        /// <summary>
        /// Grace period in seconds that a link which is still open but unreachable may last before
        /// it is marked NotConnected.
        /// </summary>
        private int disconnectedWaitTime = 60; //60[s]
        private MeasurementContextViewModel measurementContextViewModel = null;

        /// <summary>
        /// Created on first access with cancellation and progress enabled, and its handlers are
        /// wired only in that branch, so they are attached exactly once.
        /// </summary>
        protected BackgroundWorker ConnectionWorker
        {
            get
            {
                if (this.connectionWorker == null)
                {
                    this.connectionWorker = new BackgroundWorker();
                    this.connectionWorker.WorkerSupportsCancellation = true;
                    this.connectionWorker.WorkerReportsProgress = true;
                    this.connectionWorker.DoWork += this.connectionWorker_DoWork;
                    this.connectionWorker.RunWorkerCompleted += this.connectionWorker_RunWorkerCompleted;
                    this.connectionWorker.ProgressChanged += this.connectionWorker_ProgressChanged;
                }
                return this.connectionWorker;
            }
        }

        void connectionWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState is cast directly to EEcquipmentStatus, so any ReportProgress call must
            // pass that enum. The only shown call passes Connecting.
            MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = (EEcquipmentStatus)e.UserState;
        }

        void connectionWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception that escaped DoWork ends as NotConnected/NotConnect. This path returns
            // before the resume counter is decremented.
            if (e.Error != null)
            {
                MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.NotConnected;
                MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.NotConnect;
                return;
            }
            var result = e.Result;
            // A null Result means DoWork finished without storing a failure. Every failure path in
            // DoWork stores an exception or an OperationCanceledException in Result.
            if (result == null && !e.Cancelled)
            {
                MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.Connected;
                if (this.IsEnteringResumeConnection)
                {//レジューム接続のときは測定状態を変更しない
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status = MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status;
                }
                else
                {
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Idle;
                }
            }
            else
            {
                MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.NotConnected;
                // A Result without cancellation, such as an initialization error or the user
                // choosing Cancel in the error dialog, leaves the measurement Idle. Only a
                // cancelled run sets NotConnect.
                if (e.Cancelled)
                {
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.NotConnect;
                }
                else
                {
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Idle;
                }
            }
            // Connected is raised only for a null Result. It runs on the dispatcher inside
            // RunActionWithDialogMessage, which shows the initializing-software message.
            if (result == null)
            {
                Action action = () =>
                {
                    Application.Current.Dispatcher.Invoke(
                    () =>
                    {
                        this.Connected(this, e);
                    });
                };
                MainViewModel.Current.RunActionWithDialogMessage(action, Resources.MSG_ConnectManager_InitializingSoftware, true);
            }
            // Balances the increment made in CheckAndTransit's NORMAL case. It comes last, so
            // IsEnteringResumeConnection is still true while the statuses above are chosen.
            if (this.IsEnteringResumeConnection)
            {
                Interlocked.Decrement(ref this.EnteringResumeConnectionCount);
            }
        }
        /// <summary>
        /// Number of resume reconnections still in progress. It is changed only with Interlocked,
        /// and IsEnteringResumeConnection reads it as "greater than zero".
        /// </summary>
        private int EnteringResumeConnectionCount = 0;
        public void MakeConnection()
        {
            // A call made while a run is in progress is ignored, so only one connection attempt
            // runs at a time.
            if (this.ConnectionWorker.IsBusy)
            {
                return;
            }
            this.ConnectionWorker.RunWorkerAsync();
        }
        private void ConnectReader()
        {
        }
        /// <summary>
        /// Only requests cancellation. DoWork checks CancellationPending at the start of each
        /// firmware probe attempt, and not during port setup or device initialization.
        /// </summary>
        public void CancelMakeConnection()
        {
            if (this.ConnectionWorker.IsBusy)
            {
                this.ConnectionWorker.CancelAsync();
            }
        }
        /// <summary>
        /// Used only with dummy serial devices, because it casts the port object to
        /// TestSiteEmulatedSerialPort. It installs callbacks that feed the emulator sample AF peak
        /// positions and intensities.
        /// </summary>
        private void CreateDummyAF()
        {
            var emulateParams = ((MainViewModel.Current.DeviceManager.RemoteDevice.SerialClient.PortObj) as TestSiteEmulatedSerialPort).EmurateParams;
            var afPeakInfoTable = AFWaveSampleData.GenAFWavePeakTable_FromRealData();
            //AFピークのデータの補正
            if ((EquipmentProvider.MachineType).IsCQSeries())
            {
                foreach (var afWavePeakPattern in afPeakInfoTable)
                {
                    foreach (var afPeak in afWavePeakPattern.PeakInfos)
                    {
                        // CQ-series machines shift every sample peak position down by 40000, for
                        // example a peak at P = 100000 becomes 60000.
                        afPeak.P -= 40000;
                    }
                }
            }
            Welbetor.LS.ICM.Models.ModelData.Schema.ObjectiveLens currentObjectiveLensAtGetPeakPattern = null;
            Welbetor.LS.ICM.Models.ModelData.Schema.SampleContainer selectedSampleContainer = null;
            EPattern abnormalCase = EPattern.Fine;
            // Evaluated again on every callback, so the peak pattern follows the objective lens
            // and sample container current at that moment. It always uses the Fine pattern and
            // takes the first match.
            Func<AFWavePeakPattern> getPeakPattern = () =>
            {
                currentObjectiveLensAtGetPeakPattern = MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens;
                selectedSampleContainer = MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer;
                return AFWavePeakPattern.GetAFWavePeakPatterns(afPeakInfoTable, currentObjectiveLensAtGetPeakPattern, selectedSampleContainer, abnormalCase).First();
            };

            emulateParams.GetAFPeakPosition = (peakNum) =>
            {
                var peak = getPeakPattern().GetPeakInfo(peakNum);
                // A peak number that has no peak in the pattern reports position 0, and intensity
                // 0 below.
                return (peak == null) ? 0 : peak.P;
            };
            emulateParams.GetAFPeakIntensity = (peakNum) =>
            {
                var peak = getPeakPattern().GetPeakInfo(peakNum);
                return (peak == null) ? 0 : peak.I;
            };
        }


        void connectionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "ConnectionWorker";
            var isDummy = AppModel.CurrentInstance.SettingProvider.User.DebugParameter.UseDummySerialDevices;
            var COM = AppModel.CurrentInstance.SettingProvider.System.SerialCommunication.SerialPort;
            var baudrate = AppModel.CurrentInstance.SettingProvider.System.SerialCommunication.BaudRate;
            // Used unless the deploy settings list an Icon resource. If several do, the last
            // matching entry wins.
            var iconSourceDefault = "CQAppIcon.ico";
            foreach (var resource in AppModel.CurrentInstance.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (resource.Name == Welbetor.LS.ICM.Models.ModelData.Schema.EResourceFeature.Icon.ToString())
                {
                    iconSourceDefault = resource.FileName;
                }
            }
            this.Source.IconSource = iconSourceDefault;
            // Repeats port setup until it succeeds or the user presses Cancel in the error dialog;
            // pressing OK tries again.
            while (true)
            {//リトライ時はエラーメッセージを再度表示する
                try
                {
                    // The first run fully initializes the serial device, and later runs only
                    // reopen the port. The dummy AF callbacks are installed only after a first
                    // initialization.
                    if (!this.Source.IsIntialized)
                    {
                        this.Source.InitSerialDevice(isDummy, COM, baudrate, EquipmentProvider);
                        if (isDummy)
                        {
                            CreateDummyAF();
                        }
                    }
                    else
                    {
                        this.Source.PortOpen();
                    }
                    break; //成功脱出
                }
                catch (Exception ex)
                {
                    Provider.Current.WriteLog(new HandledException() { Information = ex.Message, InnerException = ex.InnerException });
                    UIThreadUtil.ExecInSTAThread(new Action(() =>
                    {
                        new ActionResult<System.Windows.MessageBoxResult>(
                          System.Windows.MessageBox.Show(
                            Application.Current.MainWindow,
                            ex.Message + Environment.NewLine + Resources.MSG_ConnectManager_InitializingErrorMSG,
                            Resources.MSG_ConnectManager_InitializingError,
                        System.Windows.MessageBoxButton.OKCancel,
                            System.Windows.MessageBoxImage.Error));
                    }), null, true);
                    // Cancel ends the worker with the exception as its Result, so the completion
                    // handler sets NotConnected.
                    if (ActionResult<System.Windows.MessageBoxResult>.Result == MessageBoxResult.Cancel)
                    {
                        e.Result = ex;
                        return;
                    }
                }
            }
            //シリアル通信OKならFirmStatusをRunnningに変更.
            MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.Connecting;
            // Firmware stateがInterlockOpen or SampleExistの場合リトライ数だけチェック
            bool success = false;
            // Starts as a TimeoutException, so when all 720 probes return false without throwing,
            // that timeout becomes the Result.
            Exception lastException = new TimeoutException();
            // The retry count bounds the wait. If every attempt threw RemoteDeviceException, the
            // 5000 ms sleeps alone would add 720 × 5 s, one hour.
            for (int retry = 0; retry < 720 && !success; retry++)
            {
                if (this.ConnectionWorker.CancellationPending)
                { 
                    e.Result = new OperationCanceledException();
                    return; 
                }
                int timeout_ms = 5000;
                SystemState? systemState = null;
                try
                {
                    // Uses a short 5 second command timeout while probing. The longer working
                    // timeout is set only after success.
                    SetTimeout(timeout_ms);
                    if (!this.Source.CheckPreCondition(ref systemState, timeout_ms))
                    {
                        // A false precondition retries at once with no sleep; the finally block
                        // still shows the state that was read.
                        continue;//外側のforでretry
                    }
                    string firmVer = MainViewModel.Current.DeviceManager.DeviceUtility.GetSystemVersion();
                    int afRev = MainViewModel.Current.DeviceManager.DeviceAF.REVISION;
                    string sn = MainViewModel.Current.DeviceManager.DeviceUtility.GetSn();
                    string productID = MainViewModel.Current.DeviceManager.DeviceUtility.GetProductID();
                    string dichroic = MainViewModel.Current.DeviceManager.DeviceUtility.GetDmName(1);  // ダイクロイックミラー名取得
                    MainViewModel.Current.MeasurementContextViewModel.ProductID = productID;
                    MainViewModel.Current.MeasurementContextViewModel.SerialNumber = sn;
                    MainViewModel.Current.MeasurementContextViewModel.FirmwareVersion = firmVer;
                    MainViewModel.Current.MeasurementContextViewModel.AutoFocusRevision = afRev;
                    MainViewModel.Current.MeasurementContextViewModel.Dichroic = dichroic;
                    string modelName = EquipmentProvider.Config.ProductInformation.ModelType;
                    Provider.Current.WriteLog(new OperationLog()
                    {
                        Information = modelName + " connection has established., FirmVer: " + firmVer +
                                        ", Serial#: " + sn + ", ProductID: " + productID + ", AFRev.: " + afRev
                    });
                    // Once this is true, the loop condition ends the loop even if a later call in
                    // this block throws into one of the catches.
                    success = true;
                    MainViewModel.Current.DeviceManager.DeviceUtility.SetINT(1);   //IntLockTimerを有効にする
                    ConnectionWorker.ReportProgress(50, EEcquipmentStatus.Connecting);
                    if (EquipmentProvider.HandlingMachineType.IsSS2000())
                    {
                        // SS2000 handling machines get 300000 ms (5 minutes); other machines get
                        // the device manager's default.
                        timeout_ms = 300000; //5分
                    }
                    else
                    {
                        timeout_ms = MainViewModel.Current.DeviceManager.DefaultCommandTimeOutMs;
                    }
                    SetTimeout(timeout_ms);
                    lastException = null;
                    break;
                }
                catch (RemoteDeviceException ex)
                {//Retryチェック（RetryしないExceptionは個別にハンドリング）
                    // Logs the attempt, tries to reopen the port and waits the probe timeout
                    // before the next try. Errors from reopening are swallowed.
                    Provider.Current.WriteLog(new HandledException() { Information = "Retry=" + retry, InnerException = ex });
                    try { Source.PortOpen(); }
                    catch { }
                    lastException = ex; //リトライ後に回収
                    System.Threading.Thread.Sleep(timeout_ms);
                }
                catch (DeviceControlTimeoutException ex2)
                {
                    // Command timeouts are retried after a shorter 1 second pause, without
                    // reopening the port.
                    Provider.Current.WriteLog(new OperationLog() { Information = "Retry=" + retry });
                    lastException = ex2; //リトライ後に回収
                    System.Threading.Thread.Sleep(1000);
                }
                finally
                {// 装置状態を表示しておく
                    // Also runs on continue and on success, so the displayed system state follows
                    // every attempt, including a null state.
                    MainViewModel.Current.MeasurementContextViewModel.SetEquipmentSystemState(systemState);
                }
            }
            if (!success)
            {//リトライしきった.エラー終了.
                // After all retries fail, the port is closed and the result skips the interlock
                // check, initialization and camera assignment.
                this.Source.PortClose();
                Provider.Current.RaiseAlarm(AlarmDefines.NOT_CONNECTREADER);
                e.Result = lastException;
                return;
            }
            try
            {
                EDialogButton selectButton = EDialogButton.Retry;
                // An interlock value of 1 means Locked; any other value counts as Cleared.
                MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status = Source.DeviceManager.DeviceUtility.GetInterlock() == 1 ? EInterlockStatus.Locked : EInterlockStatus.Cleared;
                //リトライ以外のボタンが押されるまでインタロックチェック
                while ((MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status == EInterlockStatus.Locked) && (selectButton == EDialogButton.Retry))
                {
                    // The alarm dialog reports the pressed button through this callback, and the
                    // loop reads selectButton after RaiseAlarm returns.
                    Action<EDialogButton> onAlarmButton = (button) =>
                    {
                        selectButton = button;
                    };
                    Provider.Current.RaiseAlarm(AlarmDefines.Warning_InternalLockingOpen, true, new EDialogButton[] { EDialogButton.Retry, EDialogButton.Cancel }, onAlarmButton);//開放している場合、エラーダイアログ表示(Retry/Cancel)
                    if (selectButton == EDialogButton.Retry)
                    {
                        MainViewModel.Current.MeasurementContextViewModel.InterlockStatus.Status = Source.DeviceManager.DeviceUtility.GetInterlock() == 1 ? EInterlockStatus.Locked : EInterlockStatus.Cleared;//リトライ時に再チェック
                    }
                    else
                    {
                        // A non-Retry choice sets the system state to Unknown and ends the loop;
                        // execution then continues to InitializeDevice.
                        MainViewModel.Current.MeasurementContextViewModel.EquipmentSystemState.Status = SystemState.Unknown;
                    }
                }
                MainViewModel.Current.MainCommands.InitializeDevice.Execute(null);
            }
            catch (RemoteDeviceBaseCommandException bUndefinedEx)
            {
                //エラーが定義されている場合はAlaramに追加情報を追記.
                string[] additional = new string[0];
                // The extra alarm text is added only when the device error code is a defined
                // AlarmDefines value. Otherwise an empty array is passed.
                if (Enum.IsDefined(typeof(AlarmDefines), bUndefinedEx.Result.ErrorCode))
                {
                    var undefinedOperationLog = (AlarmDefines)bUndefinedEx.Result.ErrorCode;
                    var alarmInfo = Provider.Current.GetAlarmInfo(undefinedOperationLog);
                    additional = new string[] { alarmInfo.Message + alarmInfo.Action };
                }
                Provider.Current.RaiseAlarm(FrameWorkService.EAlarmKind.Alarm,
                                                AlarmDefines.DEVICE_INIT_ERROR, true, null, null, null, additional, bUndefinedEx.Result.ReceivedData);
                e.Result = bUndefinedEx;
            }
            catch (Exception ex)
            {
                Provider.Current.RaiseAlarm(AlarmDefines.DEVICE_INIT_ERROR, true);
                Provider.Current.WriteLog(new HandledException() { Information = "Device Initialization Error", InnerException = ex });
                e.Result = ex;
            }
            // Reached after successful initialization and after the caught initialization errors,
            // but not after the early returns above.
            CameraAssignManager.Current.SetEquipmentFirstKeyToChannelCameraKey(null);
            CameraAssignManager.Current.AssignCameraToEachChannel(MainViewModel.Current.ChannelAcquisitionSettingViewModel.AllChannels);
        }
        /// <summary>
        /// True only when a context exists, no resume reconnection is running, and the measurement
        /// is idle, paused, sampling or repairing.
        /// </summary>
        public bool CheckAndTransitCanExecute()
        {
            return MainViewModel.Current.MeasurementContextViewModel != null &&
                    !IsEnteringResumeConnection &&
                    (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status.IsIdleOrPausedOrSampling() ||
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Repairing);
        }

        public bool IsComConnectionOK
        {
            get
            {
                // True only when the port is open and the firmware reports PROTECTED, the same
                // state CheckAndTransit treats as connected.
                return this.Source.IsOpened && this.Source.FirmStatus == EFirmStatus.PROTECTED;
            }
        }


        public bool IsEnteringResumeConnection
        {
            get
            {
                return this.EnteringResumeConnectionCount > 0;
            }
        }

        /// <summary>
        /// Reader通信状態確認
        /// </summary>
        public void CheckAndTransit()
        {
            // Captured before any state changes here, so the NOT_ACCESS and PROTECTED branches
            // compare against the status from before this check.
            var prevEquipmentStatus = MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status;

            //ポート未Openならオープンを試みる
            try { this.Source.PortOpen(); }
            catch
            {
                //例外は無視する
            }

            // CheckFirmStatus returns the state to display, and the switch below uses the
            // FirmStatus value it leaves on Source.
            var systemState = this.Source.CheckFirmStatus();
            MainViewModel.Current.MeasurementContextViewModel.SetEquipmentSystemState(systemState);

            switch (this.Source.FirmStatus)
            {
                case EFirmStatus.NORMAL:
                    // The counter is raised before reconnecting, so the completion handler keeps
                    // the current measurement status instead of forcing Idle. The reader and
                    // cameras are closed before MakeConnection starts again.
                    System.Threading.Interlocked.Increment(ref this.EnteringResumeConnectionCount);
                    this.DisconnectReader();
                    this.DisconnectCamera();
                    this.MakeConnection();
                    this.disconnectedTime = null;
                    break;
                case EFirmStatus.NOT_ACCESS:
                    //一時不通状態でEquipmentStatusを変更しない、InitializeStatus->Unknownへの変更を防ぐ
                    if (prevEquipmentStatus != EEcquipmentStatus.NotConnected)
                    {
                        // The timer starts at the first NOT_ACCESS result and keeps running across
                        // later calls. If the status was already NotConnected, nothing changes and
                        // no timer starts.
                        if (!this.disconnectedTime.HasValue)
                        {
                            this.disconnectedTime = DateTime.Now;
                        }

                        // Example: first NOT_ACCESS at time t with the port still open. A check at
                        // t+30 s changes nothing, while a check at t+61 s marks NotConnected and
                        // Unknown. A closed port marks it at once.
                        if (!this.Source.IsOpened || (DateTime.Now - this.disconnectedTime.Value).TotalSeconds > this.disconnectedWaitTime)
                        {
                            MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.NotConnected;
                            MainViewModel.Current.MeasurementContextViewModel.SetEquipmentSystemState(SystemState.Unknown);
                        }
                    }
                    break;
                case EFirmStatus.PROTECTED:
                    // Status is written only when it differs; any other firmware status leaves
                    // everything unchanged.
                    if (prevEquipmentStatus != EEcquipmentStatus.Connected)
                    {
                        MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.Connected;
                    }
                    this.disconnectedTime = null;
                    break;
            }
        }

        /// <summary>
        /// AF,ステージ接続チェック
        /// メイン画面から操作
        /// </summary>
        public void CheckOtherDevices()
        {
            this.Source.ReconnectOtherDevices(0);
        }
        /// <summary>
        /// ダイアログ表示中、LAMP点灯中に、AF,ステージなど 他の装置の通信を切断する
        /// </summary>
        public void DisconnectOtherDevices()
        {
            this.Source.DisconnectOtherDevices(0);
        }

        public void DisconnectReader()
        {
            try
            {
                // Status is set to NotConnected and the environment watch is stopped before the
                // port closes. Any failure raises NOT_CONNECTTASKERROR instead of propagating.
                MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.NotConnected;
                MainViewModel.Current.EquipmentStatusViewModel.StopWatchEnvironment();
                Source.PortClose();
            }
            catch (Exception ex)
            {
                Provider.Current.RaiseAlarm(AlarmDefines.NOT_CONNECTTASKERROR);
                Provider.Current.WriteLog(new OperationLog() { Information = "Reader Connect Task Error" + ex.Message });
            }
        }

        public async Task DisconnectReaderAsync()
        {
            try
            {
                MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.NotConnected;
                MainViewModel.Current.EquipmentStatusViewModel.StopWatchEnvironment();
                // Polls every 100 ms until the running environment tick ends, so the port is not
                // closed while that work still uses it.
                await Task.Run(() =>
                {//TickEventの中でStopTimerしてもまだ動いているのでEnvironmentの作業が終わるのをまつ。
                    while (MainViewModel.Current.EquipmentStatusViewModel.IsRunningEnvironmentTimer_Tick)
                    {
                        Thread.Sleep(100);
                    }
                });
                Source.PortClose();
            }
            catch (Exception ex)
            {
                Provider.Current.RaiseAlarm(AlarmDefines.NOT_CONNECTTASKERROR);
                Provider.Current.WriteLog(new OperationLog() { Information = "Reader Connect Task Async Error" + ex.Message });
            }
        }
        /// <summary>
        /// Differs from ShutDownCamera only in passing false, rather than true, to
        /// AbortDeviceInterface.
        /// </summary>
        public void DisconnectCamera()
        {
            CameraAssignManager.Current.CloseAllCamera();
            CameraAssignManager.Current.AbortDeviceInterface(false);
        }
        public void ShutDownCamera()
        {
            CameraAssignManager.Current.CloseAllCamera();
            CameraAssignManager.Current.AbortDeviceInterface(true);
        }

        /// <summary>
        /// Stops the beam combiner for each configured light source, switches off the AF laser and
        /// unlocks the door. Each step swallows its own exceptions, so one failure does not skip
        /// the remaining steps.
        /// </summary>
        public void ShutDownReader()
        {
            foreach (var lightSrc in EquipmentProvider.Config.LightSourceList)
            {
                var lId = lightSrc.ToLightSourceParameter().LightSourceIndex;
                try
                {
                    if (MainViewModel.Current.MainCommands.StopBeamCombiner.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.StopBeamCombiner.Execute(lId);
                    }
                }
                catch
                {
                }
            }
            try
            {
                var af = MainViewModel.Current.MainCommands.DeviceManager.DeviceAF;
                if (af != null)
                {
                    af.IsAFLDLaserPowerON = false;
                }
            }
            catch
            {
            }
            try
            {
                var utility = MainViewModel.Current.DeviceManager.DeviceUtility;
                if (utility != null)
                {
                    utility.SetIsDoorLocked(false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the command timeout to Source; DoWork uses it to switch between the probe and
        /// working timeouts.
        /// </summary>
        public void SetTimeout(int timeout_ms)
        {
            this.Source.SetTimeout(timeout_ms);
        }
        private BackgroundWorker connectionWorker;

        public bool IsCheckCameraConnectionAtPowerOff(bool isDoorOperation = false)
        {
            // With isDoorOperation true, only a CQ1 machine can return true.
            if (isDoorOperation)
            {//ドアオープン操作はICM１以外は問い合わせない.
                if (!this.EquipmentProvider.IsCQ1)
                {
                    return false;
                }
            }
            var setting = CameraAssignManager.Current.GetCurrentMeasurementSettingDelig();
            if (setting == null)
            {
                return false;//ICM1でプロトコルがないのはおかしいが...
            }
            // True if any channel in the current setting has a camera flagged to disconnect at
            // power off.
            return setting.ChannelList.Any(ch => ch.CameraSetting.Camera.IsDisconnectAtPowerOff);

        }
        #region AntiThreadAccess（仮）
        protected void OnPropertyChanged(string propertyName)
        {
            // Calls from another thread are sent synchronously through Dispatcher.Invoke, so the
            // notification is raised on the UI thread before this method returns.
            if (Thread.CurrentThread != System.Windows.Application.Current.Dispatcher.Thread)
            {
                Action<string> action = input => base.RaisePropertyChanged(input);
                System.Windows.Application.Current.Dispatcher.Invoke(action, propertyName);
                return;
            }
            base.RaisePropertyChanged(propertyName);
        }
        #endregion
    }
}
