/*
 * Drives the serial connection to the instrument and keeps the shared equipment and measurement
 * statuses in step with it. MakeConnection starts a lazily created BackgroundWorker whose DoWork
 * opens or initializes the port, retries basic device queries, then runs device initialization and
 * camera assignment. Every failure is passed back through e.Result. RunWorkerCompleted turns the
 * outcome into status values and raises Connected. CheckAndTransit probes the firmware state and,
 * when the program is not running, increments a resume counter before reconnecting; that counter
 * blocks further transits and keeps the measurement status until the worker completes.
 * Status-change handlers attached through MeasurementContextViewModel close or reassign cameras
 * around power-off and disconnection.
 */
using GalaSoft.MvvmLight;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Welbetor.LS.ICM.Config;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class ConnectionManagerViewModel : ViewModelBase
    {
        #region Properties

        #region Source
        /// <summary>
        /// Connection model that DoWork, the disconnect methods and CheckAndTransit dereference, so
        /// it must be assigned before any of them run.
        /// </summary>
        public ConnectionManager Source { get; set; }
        #endregion Source

        #region EquipmentStatusViewModel
        private MeasurementContextViewModel measurementContextViewModel;
        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get
            {
                return this.measurementContextViewModel;
            }

            // Detaches the handlers from the old context before attaching them to the new one, so
            // a replaced context stops driving camera changes and reassigning the same context
            // never subscribes twice.
            set
            {
                if (this.measurementContextViewModel != null)
                {
                    this.measurementContextViewModel.MeasurementStatus.SatusChanged -= MeasurementStatus_SatusChanged;
                    this.measurementContextViewModel.EcquipmentStatus.SatusChanged -= EcquipmentStatus_SatusChanged;
                }
                this.measurementContextViewModel = value;
                if (this.measurementContextViewModel != null)
                {
                    this.measurementContextViewModel.MeasurementStatus.SatusChanged += MeasurementStatus_SatusChanged;
                    this.measurementContextViewModel.EcquipmentStatus.SatusChanged += EcquipmentStatus_SatusChanged;
                }
            }
        }
        #endregion EquipmentStatusViewModel

        #region ConnectionWorker
        private BackgroundWorker connectionWorker;
        protected BackgroundWorker ConnectionWorker
        {
            // Created on first access with its three handlers attached once; later reads return
            // the same worker, so IsBusy and CancelAsync act on the run MakeConnection started.
            get
            {
                if (this.connectionWorker == null)
                {
                    this.connectionWorker = new System.ComponentModel.BackgroundWorker()
                    {
                        WorkerSupportsCancellation = true,
                        WorkerReportsProgress      = true
                    };
                    this.connectionWorker.DoWork             += this.connectionWorker_DoWork;
                    this.connectionWorker.RunWorkerCompleted += this.connectionWorker_RunWorkerCompleted;
                    this.connectionWorker.ProgressChanged    += this.connectionWorker_ProgressChanged;
                }
                return this.connectionWorker;
            }
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that called RunWorkerAsync; UserState must be
        /// an EEcquipmentStatus, and DoWork only reports Connecting.
        /// </summary>
        private void connectionWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = (EEcquipmentStatus)e.UserState;
        }

        private void connectionWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Error is set only when DoWork throws past its own catches, for example a non-device
            // exception inside the retry loop or a failure in camera assignment. Reading Result in
            // that case would throw, hence the early return.
            if (e.Error != null)
            {
                MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.NotConnected;
                MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Disable;
                return;
            }

            // Result must not be read on a cancelled run because BackgroundWorker throws there.
            // Otherwise it holds the exception DoWork stored, or null on success. Outcomes:
            // success gives Connected with Unknown, unless resuming; a stored exception gives
            // NotConnected/Unknown; cancellation gives NotConnected/Disable.
            var res = e.Cancelled ? null : (Exception)e.Result;
            if (res == null && !e.Cancelled)
            {
                MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.Connected;
                if (this.IsEnteringResumeConnection)
                {
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status = MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status;
                }
                else
                {
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Unknown;
                }
            }
            else
            {
                MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.NotConnected;
                if (e.Cancelled)
                {
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Disable;
                }
                else
                {
                    MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Unknown;
                }
            }

            if (res == null && !e.Cancelled)
            {
                // Connected is raised only when no exception was stored and the run was not
                // cancelled.
                this.Connected(this, e);
            }

            if (this.IsEnteringResumeConnection)
            {
                // This clears every increment made in CheckAndTransit, so the resume flag clears
                // once the reconnection has finished.
                Interlocked.Exchange(ref this.EnteringResumeConnectionCount, 0);
            }
        }

        #endregion ConnectionWorker

        #endregion Properties

        #region Constructors

        public ConnectionManagerViewModel()
        {
        }

        #endregion Constructors

        #region Methods

        #region MakeConnection
        public void MakeConnection()
        {
            if (this.ConnectionWorker.IsBusy)
            {
                return;
            }
            // Returns early while a run is in progress, so repeated calls start at most one
            // connection attempt; the Connecting status is set on the caller's thread before the
            // worker starts.
            MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.Connecting;
            this.ConnectionWorker.RunWorkerAsync();
        }

        /// <summary>
        /// ConnectReader.
        /// </summary>
        private void ConnectReader()
        {
        }
        #endregion MakeConnection

        #region CancelMakeConnection
        public void CancelMakeConnection()
        {
            // Only requests cancellation; DoWork notices it at the top of each retry iteration,
            // and once a retry succeeds the run goes on to initialization regardless.
            if (this.ConnectionWorker.IsBusy)
            {
                this.ConnectionWorker.CancelAsync();
            }
        }
        #endregion CancelMakeConnection

        /// <summary>
        /// Only used with dummy serial devices: hooks the emulated port's AF peak callbacks to
        /// sample peak data. For machine type D every peak position in the table is lowered by
        /// 40000 before use.
        /// </summary>
        private void CreateDummyAF()
        {

            var emulateParams = (MainViewModel.Current.DeviceManager.RemoteDevice.SerialClient.PortObj as TestSiteEmulatedSerialPort).EmurateParams;

            var afPeakInfoTable = AFWaveSampleData.GenAFWavePeakTable_FromRealData();

            if (MainViewModel.Current.EquipmentProvider.MachineType == EMachineType.D)
            {
                foreach (var pp in afPeakInfoTable)
                {
                    foreach (var pi in pp.PeakInfos)
                    {
                        pi.P -= 40000;
                    }
                }
            }

            ObjectiveLens lens = null;
            SampleContainer sample = null;
            var abnormalCase = EPattern.All;

            // Reads the current objective lens and selected sample container on every call, so
            // emulated peaks follow lens or sample changes made after setup; the first pattern
            // matching EPattern.All is used.
            Func<AFWavePeakPattern> getPeakPattern = () =>
            {
                lens = MainViewModel.Current.DeviceManager.MSRevolverModel.CurrentObjectiveLens;
                sample = MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer;
                return AFWavePeakPattern.GetAFWavePeakPatterns(afPeakInfoTable, lens, sample, abnormalCase).First();
            };

            // A peak number without peak info yields 0 for both position and intensity.
            emulateParams.GetAFPeakPosition = (int peakNum) =>
            {
                var pi = getPeakPattern().GetPeakInfo(peakNum);
                if (pi != null)
                    return pi.P;
                return 0;
            };

            emulateParams.GetAFPeakIntensity = (int peakNum) =>
            {
                var pi = getPeakPattern().GetPeakInfo(peakNum);
                if (pi != null)
                    return pi.I;
                return 0;
            };
        }

        /// <summary>
        /// Starts with an empty handler, so raising it never needs a null check.
        /// </summary>
        public event EventHandler Connected = (sender, arg) => { };


        /// <summary>
        /// Runs on the worker thread in three stages: port setup, up to 60 query retries, then
        /// device initialization followed by camera assignment. Each failure stores its exception
        /// in e.Result for RunWorkerCompleted.
        /// </summary>
        private void connectionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Serial Connection
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "ConnectionWorker";
            try
            {
                var useDummyDevices = AppModel.CurrentInstance.SettingProvider.User.DebugParameter.UseDummySerialDevices;

                var portName = AppModel.CurrentInstance.SettingProvider.System.SerialCommunication.SerialPort;
                var baudRate = AppModel.CurrentInstance.SettingProvider.System.SerialCommunication.BaudRate;

                // Display panel
                // Get Product line icon
                string iconPath = "CQ1AppIcon.ico";
                // Keeps the default icon unless a resource entry matches EquipmentIcon; with
                // several matches the last one wins.
                foreach (var resource in AppModel.CurrentInstance.SettingProvider.System.DeploySetting.ResourceSet)
                {
                    if (resource.Name == EResourceFeature.EquipmentIcon.ToString())
                    {
                        iconPath = resource.FileName;
                    }
                }
                Source.IconSource = iconPath;


                // The serial device is initialized only on the first successful run; later runs,
                // such as resume reconnections, just reopen the existing port.
                if (!Source.IsIntialized)
                {
                    Source.InitSerialDevice(useDummyDevices, portName, baudRate,
                        AppModel.CurrentInstance.EquipmentProvider);
                    if (useDummyDevices)
                        this.CreateDummyAF();
                }
                else
                {
                    Source.PortOpen();
                }
            }
            catch (Exception ex)
            {
                // A setup failure is logged, shown to the user from the worker thread and returned
                // without entering the retry loop.
                Provider.Current.WriteLog(new HandledException()
                {
                    Information = ex.Message,
                    InnerException = ex.InnerException
                });

                MessageBox.Show(ex.Message + " Please check the Port setting on the System setting.", "Serial Communication Initializing Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                e.Result = ex;
                return;
            }


            // Device check 
            bool result = false;
            Exception exception = null;
            int retryCount;
            // Each failed attempt with a device or timeout exception sleeps 1000 ms and tries
            // again; after 60 failures result stays false and exception holds the last error. A
            // successful pass sets result and reaches the break.
            for (retryCount = 0; retryCount < 60; retryCount++)
            {
                if (this.ConnectionWorker.CancellationPending == true)
                {
                    e.Cancel = true;
                    return;
                }

                try
                {
                    // Basic queries use a short 5000 ms timeout so a device that is not ready
                    // fails fast and is retried.
                    int timeout = 5000;
                    this.SetTimeout(timeout);
                    
                    // 通常のコメンド実行
                    var firmWareVersion = MainViewModel.Current.DeviceManager.DeviceUtility.GetSystemVersion();
                    int afRev           = MainViewModel.Current.DeviceManager.DeviceAF.REVISION;
                    var sn              = MainViewModel.Current.DeviceManager.DeviceUtility.GetSn();
                    var prod            = MainViewModel.Current.DeviceManager.DeviceUtility.GetProductID();
                    string dm = MainViewModel.Current.DeviceManager.DeviceUtility.GetDmName(1);
                    // Device identity values are stored on the shared measurement context from the
                    // worker thread.
                    MainViewModel.Current.MeasurementContextViewModel.ProductID        = prod;
                    MainViewModel.Current.MeasurementContextViewModel.SerialNumber     = sn;
                    MainViewModel.Current.MeasurementContextViewModel.FirmwareVersion  = firmWareVersion;
                    MainViewModel.Current.MeasurementContextViewModel.AutoFocusRevision = afRev;
                    MainViewModel.Current.MeasurementContextViewModel.Dichroic         = dm;

                    var modelName = MainViewModel.Current.AppModel.EquipmentProvider.Config.ProductInformation.Model;
                    Provider.Current.WriteLog(new OperationLog
                    {
                        Information = $"{modelName} connection has established., FirmVer: {firmWareVersion}, Serial#: {sn}, ProductID: {prod}, AFRev.: {afRev}"
                    });

                    result = true;

                    MainViewModel.Current.DeviceManager.DeviceUtility.SetINT(1);

                    ConnectionWorker.ReportProgress(50, (EEcquipmentStatus)EEcquipmentStatus.Connecting);


                    // 通信タイムアウトを延長
                    timeout = 120 * 1000;
                    // After the basic queries the timeout is raised to 120 s for the commands that
                    // follow, including device initialization.
                    this.SetTimeout(timeout);

                    ///ここまで基本コマンド実行
                    exception = null;
                }
                catch (RemoteDeviceException ex)
                {
                    Provider.Current.WriteLog(new HandledException()
                    {
                        Information    = "Retry=" + retryCount.ToString(),
                        InnerException = ex
                    });
                    // A device exception reopens the port before the next attempt; a timeout only
                    // waits, since the port stays open.
                    Source.PortOpen();
                    exception = ex;
                    Thread.Sleep(1000);
                    continue;
                }
                catch (DeviceControlTimeoutException ex)
                {
                    Provider.Current.WriteLog(new OperationLog()
                    {
                        Information = "Retry=" + retryCount.ToString(),
                    });

                    // port open直後はタイムアウトすることがあるので
                    exception = ex;
                    Thread.Sleep(1000);
                    continue;
                }

                break;
            }

            // When all retries fail the port is closed and the connect alarm raised, and device
            // initialization is skipped.
            if (result == false)
            {
                Source.PortClose();
                Provider.Current.RaiseAlarm(AlarmDefines.Connect);
                e.Result = exception;
                return;
            }


            try
            {
                MainViewModel.Current.MainCommands.InitializeDevice.Execute(null);
            }
            catch (RemoteDeviceBaseCommandException errorCommandResult)
            {
                string[] optionInfo = new string[] { };
                // Tip text is only built when the error code is a defined AlarmDefines value;
                // otherwise the retry dialog gets an empty tip list.
                if (Enum.IsDefined(typeof(AlarmDefines), errorCommandResult.Result.ErrorCode))
                {
                    //Retry　or CancelDialogを出す
                    AlarmDefines alarm = (AlarmDefines)errorCommandResult.Result.ErrorCode;
                    var info = Provider.Current.GetAlarmInfo(alarm);
                    optionInfo = new string[] { info.Message + info.Action };
                }


                Provider.Current.RaiseAlarm(EAlarmKind.ActionRetryDialog, AlarmDefines.InitializingFailed,
                            actionResultView: true, button: null, taskToInvokeOnButtonClicked: null,
                            optionInfo: null, tips: optionInfo, resultObject: errorCommandResult.Result.ReceivedData);

                // Storing the error makes completion report NotConnected, although camera
                // assignment below still runs.
                e.Result = errorCommandResult;
            }
            catch (Exception ex)
            {
                Provider.Current.RaiseAlarm(AlarmDefines.InitializingFailed,
                            actionResultView: true);
                Provider.Current.WriteLog(new HandledException()
                {
                    Information = "Device Initialization Error",
                    InnerException = ex
                });

                e.Result = ex;
            }

            // Setting initialized channel camera which aggregate of CameraKey 
            CameraAssignManager.Current.SetEquipmentFirstKeyToChannelCameraKey();
            CameraAssignManager.Current.AssignCameraToEachChannel();

        }

        #region Transit

        /// <summary>
        /// Transit is allowed only with a measurement context, no resume reconnection pending, and
        /// a measurement status of Unknown, AcquiredResult or PowerOff.
        /// </summary>
        public bool CheckAndTransitCanExecute()
        {
            return (MainViewModel.Current.MeasurementContextViewModel != null) &&
                // 画面連続押しによる処理積みを防ぐガード
                (!IsEnteringResumeConnection) &&
                (MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Unknown ||
                 MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.AcquiredResult ||
                 MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.PowerOff
                );
        }

        /// <summary>
        /// True only when the port is open and the firmware reports ProgramRunning.
        /// </summary>
        public bool IsComConnectionOK
        {
            get
            {
                return Source.IsOpened == true && Source.FirmStatus == EFirmStatus.ProgramRunning;
            }

        }

        /// <summary>
        /// Resume接続に入ろうとしているかどうか
        /// </summary>
        public bool IsEnteringResumeConnection
        {
            get
            {
                // Positive from the increment in CheckAndTransit until RunWorkerCompleted resets
                // the counter to zero.
                return this.EnteringResumeConnectionCount > 0;
            }
        }
        /// <summary>
        /// Changed only through Interlocked so increments from CheckAndTransit and the reset in
        /// completion do not race.
        /// </summary>
        private int EnteringResumeConnectionCount;

        /// <summary>
        /// The equipment status is read before probing so the ProgramExecuting and ProgramRunning
        /// cases set the status only when it actually changes.
        /// </summary>
        public void CheckAndTransit()
        {
            //ここではイベントを発行しない。あくまで状態確認と遷移条件に合うものへの遷移だけ。
            //すでに確認すべき状態でない場合は何もしない。

            var equipmentStatus = MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status;


            // まず、ポートを空けてステータス確認
            Source.PortOpen();
            Source.CheckFirmStatus();
            switch (Source.FirmStatus)
            {
                case EFirmStatus.ProgramNotRunning:
                    // Incremented before MakeConnection so the completed run keeps the current
                    // measurement status and the can-execute guard blocks another transit
                    // meanwhile; if a run is already busy, that run's completion clears the
                    // counter.
                    Interlocked.Increment(ref this.EnteringResumeConnectionCount);
                    this.DisconnectReader();
                    this.DisconnectCamera();
                    this.MakeConnection();
                    break;

                case EFirmStatus.ProgramExecuting:
                    if (equipmentStatus != EEcquipmentStatus.NotConnected)
                    {
                        MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.NotConnected;
                    }
                    break;
                case EFirmStatus.ProgramRunning:
                    if (equipmentStatus != EEcquipmentStatus.Connected)
                    {
                        MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.Connected;
                    }
                    break;

                default:
                    break;
            }

        }

        #endregion Transit

        #region DisconnectReader

        /// <summary>
        /// Sets NotConnected and stops the environment timer before closing the port; any failure
        /// raises the disconnect alarm instead of propagating.
        /// </summary>
        public void DisconnectReader()
        {
            try
            {
                // 状態通知はして、機器アクセスするタイマは止めて、Portを閉じる
                MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.NotConnected;
                MainViewModel.Current.EquipmentStatusViewModel.StopWatchEnvironment();
                Source.PortClose();
            }
            catch (Exception ex)
            {
                Provider.Current.RaiseAlarm(AlarmDefines.DisconnectingFailed);
                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Reader Connect Task Error" + ex.Message
                });
            }
        }

        /// <summary>
        /// Unlike DisconnectReader, polls every 100 ms on a pool thread until the environment
        /// timer's tick flag clears, then closes the port after the await.
        /// </summary>
        public async Task DisconnectReaderAsync()
        {
            try
            {
                // 状態通知はして、機器アクセスするタイマは止めて、Portを閉じる
                MainViewModel.Current.MeasurementContextViewModel.EcquipmentStatus.Status = EEcquipmentStatus.NotConnected;

                MainViewModel.Current.EquipmentStatusViewModel.StopWatchEnvironment();

                await Task.Run(() =>
                {
                    while (MainViewModel.Current.EquipmentStatusViewModel.IsRunningEnvironmentTimer_Tick == true)
                    {
                        Thread.Sleep(100);
                    }
                });

                Source.PortClose();
            }
            catch (Exception ex)
            {
                Provider.Current.RaiseAlarm(AlarmDefines.DisconnectingFailed);
                Provider.Current.WriteLog(new OperationLog()
                {
                    Information = "Reader Connect Task Async Error" + ex.Message
                });
            }
        }

        /// <summary>
        /// Passes false to the abort call and clears IsAborted, so cameras can be assigned again on
        /// reconnect; ShutDownCamera passes true and leaves IsAborted as it is.
        /// </summary>
        public void DisconnectCamera()
        {
            CameraAssignManager.Current.CloseCameraInEachChannel();
            CameraAssignManager.Current.AbortDeviceInterface(false);
            CameraAssignManager.Current.IsAborted = false;
        }

        public void ShutDownCamera()
        {
            CameraAssignManager.Current.CloseCameraInEachChannel();
            CameraAssignManager.Current.AbortDeviceInterface(true);
        }

        /// <summary>
        /// Every step has its own empty catch, so a failure in one light source, the AF laser or
        /// the door unlock does not stop the remaining steps.
        /// </summary>
        public void ShutDownReader()
        {
            // 途中で止まったら困るので、WriteLogは無し、

            foreach (var lightSource in MainViewModel.Current.EquipmentProvider.Config.LightSourceList)
            {
                int lightNum = lightSource.ToLightSourceParameter().LightSourceIndex;
                try
                {
                    // The beam combiner is stopped per light source index, and only where the
                    // command reports it can execute.
                    if (MainViewModel.Current.MainCommands.StopBeamCombiner.CanExecute(null))
                    {
                        MainViewModel.Current.MainCommands.StopBeamCombiner.Execute(lightNum);
                    }
                }
                catch { }
            }

            try
            {
                // CloseWindow中は行ってる最中にアラート出る可能性が高いので、ShutdownReaderの中では WriteLogはしないこと
                var afDevice = MainViewModel.Current.MainCommands.DeviceManager.DeviceAF;
                if (afDevice != null)
                {
                    afDevice.IsAFLDLaserPowerON = false;
                }
            }
            catch { }

            try
            {
                var util = MainViewModel.Current.DeviceManager.DeviceUtility;
                if (util != null)
                {
                    util.SetIsDoorLocked(false);
                }
            }
            catch { }
        }

        public void SetTimeout(int timeout_ms)
        {
            Source.SetTimeout(timeout_ms);
        }

        /// <summary>
        /// Raises directly on the dispatcher thread; from any other thread it marshals
        /// synchronously with Dispatcher.Invoke, blocking until the UI thread has run it.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            //invokeが必要ない
            if (Thread.CurrentThread == Application.Current.Dispatcher.Thread)
            {
                RaisePropertyChanged(propertyName);
            }
            else
            {
                Action<string> action = RaisePropertyChanged;
                Application.Current.Dispatcher.Invoke(action, propertyName);
            }
        }

        private void MeasurementStatus_SatusChanged(object sender, SatusChangedEventArg<EMeasurementStatus> e)
        {
            // Entering PowerOff closes cameras and leaving PowerOff reassigns them, both only when
            // some channel camera is flagged to disconnect at power-off.
            if (this.measurementContextViewModel == null) return;

            if (measurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.PowerOff)
            {
                if (IsCheckCameraConnectionAtPowerOff())
                {
                    this.DisconnectCamera();
                }
            }
            else if(e.PreviousValue == EMeasurementStatus.PowerOff)
            {
                if (IsCheckCameraConnectionAtPowerOff())
                {
                    CameraAssignManager.Current.AssignCameraToEachChannel();
                }
            }
        }

        private void EcquipmentStatus_SatusChanged(object sender, SatusChangedEventArg<EEcquipmentStatus> e)
        {
            if (this.measurementContextViewModel == null) return;

            // Any transition to NotConnected closes cameras under the same power-off flag check.
            if (e.NewValue == EEcquipmentStatus.NotConnected)
            {
                if (IsCheckCameraConnectionAtPowerOff())
                {
                    this.DisconnectCamera();
                }
            }
        }

        public bool IsCheckCameraConnectionAtPowerOff()
        {
            // Returns false when there is no current measurement setting, otherwise true if any
            // channel's camera has the disconnect-at-power-off flag set.
            var imProto = CameraAssignManager.Current.GetCurrentMeasurementSettingDelig();
            if (imProto == null) return false;

            return imProto.ChannelList.Any(ch => ch.CameraSetting.Camera.IsDisconnectAtPowerOff);

        }



        #endregion DisconnectReader

        #endregion Methods
    }
}
