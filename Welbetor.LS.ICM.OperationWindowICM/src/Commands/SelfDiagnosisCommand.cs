/*
 * Runs the instrument self-diagnosis as a WPF command. Execute first checks the hardware, the
 * attachment and the channel list, then shows a cancellable progress dialog while ExecuteTask runs
 * ExecuteBase on a worker thread. ExecuteBase builds an ordered list of diagnosis elements (laser
 * power, pinhole disk, cameras, map image, dust images, temperatures, optional camera shift,
 * autofocus), runs each into a SelfDiagnosisResult and saves it as XML in a time-stamped folder.
 * Cancellation travels through the shared isCanceled flag and a token source. Z search, laser
 * enhancement, door lock and attachment settings are saved first and restored afterwards, and
 * static helpers stitch tiles and write grayscale images.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceInterface.CQV;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;
namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// Holds the state of one run: the flags, the dialog and the saved settings in its fields are
    /// reset or overwritten on each Execute, and both the worker thread and the UI thread read
    /// them. DeviceManager, ExtendedDeviceManager, EquipmentConfiguration and ProtocolProvider are
    /// set from outside and must be assigned before Execute is called.
    /// </summary>
    public class SelfDiagnosisCommand : ICommand, ICanExecutUpdate
    {
        /// <summary>
        /// Initialised with an empty handler so RaiseCanExecuteChanged can invoke it without a null
        /// check.
        /// </summary>
        public event EventHandler CanExecuteChanged = (sender, arg) => { };

        public List<ICameraAccessor> CameraList = new List<ICameraAccessor>();
        /// <summary>
        /// Filled by SetCameraAccessorAndCameraParameter with one entry per camera Number. The
        /// acquisition methods find a camera by matching this Number to a filter wheel index, so
        /// both numberings must agree.
        /// </summary>
        public List<CameraSetting> CameraSettingList = new List<CameraSetting>();
        /// <summary>
        /// Distinct camera parameters taken from the equipment's camera ports; each is added only
        /// when the list does not already contain it.
        /// </summary>
        public List<CameraParameter> CameraParameterList = new List<CameraParameter>();

        /// <summary>
        /// Display names of the diagnosis steps; ExecuteBase shows each element's description as
        /// progress text while that element runs.
        /// </summary>
        private static readonly string _laserDiagnosisName = "Laser Diagnosis";
        private static readonly string _csuDiagnosisName = "CSU Diagnosis";
        private static readonly string _cameraDiagnosisName = "Camera Diagnosis";
        private static readonly string _thermoDiagnosisName = "Thermo Diagnosis";
        private static readonly string _mapImageDiagnosisName = "Map Image Diagnosis";
        private static readonly string _dustImageDiagnosisName = "Dust Image Diagnosis";
        private static readonly string _autoFocusDiagnosisName = "AutoFocus Diagnosis";
        private static readonly string _cameraShiftDiagnosisName = "Camera Shift Diagnosis";

        /// <summary>
        /// Filter wheel position used by the OnBrightField overload that takes a camera position,
        /// instead of looking up the through filter.
        /// </summary>
        private static readonly int _filterThroughPosition = 10;

        /// <summary>
        /// Prefix stored in an element's result message when that element throws a non-cancellation
        /// exception; the exception text follows it.
        /// </summary>
        private static readonly string _errorOccured = "Error! " + "Following message is an exception related information" + "\n";

        /// <summary>
        /// Maps excitation wavelength to emission filter name, and 0 to the through filter used for
        /// bright field. OnLaser, GetMapImageCore and GetDustImage index this by laser wavelength,
        /// so a laser whose wavelength is not a key makes those lookups throw KeyNotFoundException.
        /// </summary>
        private Dictionary<int, string> filterDic = new Dictionary<int, string> { { 405, "BP447/60" }, { 488, "BP525/50" }, { 561, "BP599/44" }, { 640, "BP710/98" }, { 0, "Through" } };
        /// <summary>
        /// Laser enhancement state applied to the protocol during diagnosis; ExecuteTask applies it
        /// before running and puts back the user's previous setting in its finally block.
        /// </summary>
        private const bool diagnosis_laser_enhancement = false;

        /// <summary>
        /// AF settings captured by ExecuteBase and put back by SetAFAndChangeSelfDishZigAttachment
        /// after steps that switch AF off.
        /// </summary>
        bool previousUseAF = true;
        bool previousAFUnitMount = true;

        /// <summary>
        /// Dish info and objective lens saved at the start of ExecuteBase so
        /// SetAFAndChangeSelfDishZigAttachment can reselect them after jig changes.
        /// </summary>
        private ViewModels.DishInfoViewModel previousDishInfoViewModel;

        private ObjectiveLensViewModel previousObjectiveLensViewModel;

        /// <summary>
        /// Measurement states in which the command may start; any status not listed here disables
        /// it.
        /// </summary>
        private List<EMeasurementStatus> ables = new List<EMeasurementStatus> { EMeasurementStatus.Idle, EMeasurementStatus.StandBy, EMeasurementStatus.LockOut, EMeasurementStatus.PreCapture, EMeasurementStatus.Exposure };

        /// <summary>
        /// Compares the live measurement status against the allowed states each time WPF queries
        /// it; RaiseCanExecuteChanged prompts that requery.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return ables.Any(stat => stat == ViewModels.MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status);
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged(this, EventArgs.Empty);
        }

        public IDeviceManageable DeviceManager { get; set; }

        public IExtendedDeviceManageable ExtendedDeviceManager { get; set; }

        public ICameraAccessor Camera { get; set; }
        public CameraParameter CameraParameter { get; set; }

        public EquipmentConfiguration EquipmentConfiguration { get; set; }
        public ProtocolProvider ProtocolProvider { get; set; }

        /// <summary>
        /// Read through ProtocolProvider on every access, so it reflects the currently loaded
        /// protocol; it throws NullReferenceException if ProtocolProvider is not set.
        /// </summary>
        public MeasurementProtocol MeasurementProtocol
        {
            get
            {
                return ProtocolProvider.MeasurementProtocol;
            }
        }
        /// <summary>
        /// When true, the laser step skips hardware calibration and waits 1 ms instead of 5 s
        /// before reading power, and dust exposures drop from 10000 ms to 50 ms.
        /// </summary>
        public bool UseDummySerialDevice => AppModel.CurrentInstance.MeasurementContextViewModel.EquipmentStatusMonitor.UseDummySerialDevice;

        /// <summary>
        /// Static so other parts of the application can see that a self-diagnosis is running; set
        /// in Execute and cleared in ExecuteTask's finally block.
        /// </summary>
        public static bool IsWokerBusy { get; private set; }

        /// <summary>
        /// One analyzer instance reused by CreatePeakList for every lens to locate autofocus signal
        /// peaks.
        /// </summary>
        private AFAnalyzer afAnalyzer = new AFAnalyzer();

        #region Diagnosis Method

        /// <summary>
        /// Pairs the pass/fail outcome of one laser's power calibration with its linearity curve
        /// data for the report.
        /// </summary>
        private class LaserCalibrationResult
        {
            public bool Result { get; set; }
            public LaserLinearPowerData LaserLinearPowerData { get; set; }
        }

        #endregion

        #region Command Core

        /// <summary>
        /// Marshals the progress text onto the UI thread, because the diagnosis steps call this
        /// from the worker thread started in ExecuteTask.
        /// </summary>
        private void UpdateMessage(string message)
        {
            Application.Current.Dispatcher.Invoke(() => { msgdlg.Action = message; });
        }

        /// <summary>
        /// Turns the cancel flag set by the dialog's close callback into an
        /// OperationCanceledException; the elements pass this as their cancellation check and the
        /// AF buffer loop calls it once per sample.
        /// </summary>
        private void CancelProcess()
        {
            if (isCanceled)
            {
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Checks preconditions in order and returns with a message box at the first one that
        /// fails: a 488 nm laser and a 10x dry, non-long fluorescence lens exist, the current lens
        /// is dry, a maintenance dish jig is attached, a sample vessel is selected, and the channel
        /// list holds the needed channels. Only after all of them pass does it touch hardware and
        /// start the run.
        /// </summary>
        public void Execute(object parameter)
        {
            bool hasLaserNecessaryForSelfDiagnosis = EquipmentConfiguration.LightSourceList.Any(l => (l is Laser) && (l as Laser).WaveLength == 488);
            bool hasLensNecessaryForSelfDiagnosis_10x = ViewModels.MainViewModel.Current.MeasurementViewModel.ObjectiveLenses.Any(lens => (int)lens.Magnification == 10 && lens.Immersion == ImmersionType.Dry && lens.Source.IsLongLens == false && lens.Purpose == PurposeType.Fluor);

            if (!(hasLaserNecessaryForSelfDiagnosis && hasLensNecessaryForSelfDiagnosis_10x))
            {
                MessageBox.Show(Application.Current.MainWindow, "This system doesn't have 488 Laser and 10x dry objective lens, So self-diagnosis can not be executed.", "Self-Diagnosis", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Immersion != ImmersionType.Dry)
            {
                MessageBox.Show(Application.Current.MainWindow, "Please select dry objective lens.", "Self-Diagnosis", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Accepts either jig variant: if the attached ID is the standard left dish jig, that
            // ID is expected; otherwise the CQV variant is expected. The check below therefore
            // passes for exactly these two IDs and fails when there is no attachment or any other
            // one.
            string checkMaintenanceDishID = ViewModels.MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment?.ID == AdditionalAttachment.ID_Left_Dish_Jig ? AdditionalAttachment.ID_Left_Dish_Jig : AdditionalAttachment.ID_Left_Dish_Jig_CQV;
            if (ViewModels.MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment?.ID != checkMaintenanceDishID)
            {
                MessageBox.Show(Application.Current.MainWindow,
                    "Please set the Maintenance sample holder to the main Unit." + Environment.NewLine
                    + " - Pour an appropriate amount of water into the dish and" + Environment.NewLine
                    + "   set it on the Maintenance sample holder." + Environment.NewLine
                    + " - Insert the Maintenance sample holder into the Main Unit."  + Environment.NewLine
                    + " - If a slide glass is installed to the right, remove it.", 
                    "Self-Diagnosis",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // A vessel must be selected because CreateAutoFocusDiagnosis passes it to the AF
            // analysis and writes it into the parameter list.
            if (ViewModels.MainViewModel.Current.MeasurementContextViewModel == null || ViewModels.MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer == null)
            {
                MessageBox.Show(Application.Current.MainWindow, "Please select sample vessel.", "Self-Diagnosis", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Both channels are required: ExecuteBase selects the 488 nm confocal BP525/50
            // channel, and SampleSearchForMapImage runs its Z search with the bright-field
            // confocal channel. The message lists only the channels that are missing.
            bool isContainChannel_488Confocal_525_50 = IsContainChannel(Models.ModelData.Schema.MethodType.ConfocalFluorescence, true, 488, "BP525/50");
            bool isContainChannel_BrightFieldConfocal = IsContainChannel(Models.ModelData.Schema.MethodType.BrightField, true);
            if (!isContainChannel_488Confocal_525_50 || !isContainChannel_BrightFieldConfocal)
            {
                string message = "Please contain the following channel(s) in Channel Setting List." + Environment.NewLine
                    + Environment.NewLine
                    + (isContainChannel_488Confocal_525_50 == false ? " - ConfocalFluorescence, 488nm, BP525/50" + Environment.NewLine : string.Empty)
                    + (isContainChannel_BrightFieldConfocal == false ? " - BrightField(Confocal Path)" + Environment.NewLine : string.Empty);
                
                MessageBox.Show(Application.Current.MainWindow, message, "Self-Diagnosis", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            ViewModels.MainViewModel.Current.ExtendedDeviceManager.DeviceDiskRefuge.SetPosition(CSUDiskRefugePosition.Configuration);

            // Builds CameraSettingList and CameraParameterList, which the imaging steps need to
            // find a camera by number.
            SetCameraAccessorAndCameraParameter();
            #region Command Acquire Processing

            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = GetType().ToString(),
                MethodName = "Execute()",
                Information = (parameter ?? "").ToString()
            });

            IsWokerBusy = true;

            // Slow amber blinking marks the run; ExecuteTask's finally block switches the
            // indicator to steady amber.
            ViewModels.MainViewModel.Current.IndicatorController.SetIndicator(IndicatorColor.Amber, IndicatorPattern.Slow);

            // The dialog offers only Cancel; its ClosedCallbackDelegate, set in ExecuteTask, turns
            // a Cancel or Close into a cancellation request.
            msgdlg = new CVMessageDialog
            {
                Owner = Application.Current.MainWindow,
                Title = "SelfDiagnosis",
                Message = "Please wait without any operation during processing.",
                Buttons = new EDialogButton[] { EDialogButton.Cancel },
                Topmost =false,
                IsShowInTaskbar =false
            };

            // ExecuteTask must be called before ShowDialog: it runs synchronously up to its first
            // await, which wires the dialog callback and saves the settings, and the modal
            // ShowDialog then keeps the UI responsive while the worker runs. When the user
            // cancels, ShowDialog returns early with isCanceled set, and ShowCancelWaitWindow
            // blocks in a wait dialog until the worker clears the flag.
            ExecuteTask(msgdlg);
            msgdlg.ShowDialog();
            if (isCanceled)
            {
                ShowCancelWaitWindow();
            }
            #endregion
        }

        /// <summary>
        /// True when at least one channel uses the given method and CSU setting and, where
        /// supplied, the wavelength and emission filter name also match. Null optional arguments
        /// are not checked, so IsContainChannel(BrightField, true) matches any bright-field
        /// confocal channel.
        /// </summary>
        private bool IsContainChannel(MethodType methodType, bool useCSU, int? waveLength = null, string emission = null)
        {
            return ViewModels.MainViewModel.Current.MeasurementSetting.Source.ImagingProtocol.ChannelList.Any(ch =>
            {
                if (ch.Method == methodType && ch.UseCSU == useCSU)
                {
                    if (waveLength != null && ch.LightSource.WaveLength != waveLength)
                    {
                        return false;
                    }
                    if (emission != null && ch.Emission.Name != emission)
                    {
                        return false;
                    }
                    return true;
                }
                return false;
            });
        }

        bool isCanceled = false;
        bool isCompleted = false;
        Exception exception = null;

        CVMessageDialog msgdlg = null;

        /// <summary>
        /// Declared async void, so it handles its own exceptions: cancellation becomes "Canceled",
        /// any other exception becomes its message, and a finished run becomes "Completed". The
        /// finally block then restores everything that was changed before the await and shows the
        /// result box.
        /// </summary>
        public async void ExecuteTask(CVMessageDialog msgdlg)
        {
            // Reset on every run because these fields are shared with the dialog callback and with
            // ExecuteBase.
            isCanceled = false;
            isCompleted = false;
            exception = null;
            StringBuilder message = new StringBuilder();
            MessageBoxImage msgImg = MessageBoxImage.Asterisk;

            using (AutoResetEvent SyncEvent = new AutoResetEvent(false))
            using (CancellationTokenSource tsrc = new CancellationTokenSource())
            {
                CancellationToken ct = tsrc.Token;
                // Called when the dialog closes. It does nothing after completion or once an
                // exception is recorded; otherwise a Cancel or Close sets the flag that
                // CancelProcess checks and cancels the token source that the laser and AF steps
                // test.
                msgdlg.ClosedCallbackDelegate = (CVMessageDialog sender, EDialogButton selectedBtn) =>
                    {
                        if(isCompleted){
                            return;
                        }
                        if (!isCompleted && exception == null)
                        {
                            if (selectedBtn == EDialogButton.Cancel || selectedBtn == EDialogButton.Close)
                            {
                                isCanceled = true;
                                tsrc.Cancel();
                            }
                        }
                    };

                // Locks the door for the run and keeps the previous state. Null means reading or
                // setting the lock failed, and the finally block then leaves the lock alone.
                bool? beforeLockState = SetDoorLock(DeviceManager, true);

                decimal range;
                int slices;
                decimal center;
                ZSearchParameter clonedTargetParameter;
                // Saves the user's Z search range, slices and center plus a clone of the target
                // parameter, then applies the diagnosis defaults; the finally block writes the
                // saved values back.
                SetZSearchSetting(out range, out slices, out center, out clonedTargetParameter);

                // Remembered so the finally block can restore the user's laser enhancement choice
                // after the run forces it to diagnosis_laser_enhancement.
                bool tempLaserEnhancement = ViewModels.MainViewModel.Current.ChannelAcquisitionSettingViewModel.DoLaserEnhancement;
                SetLaserEnhanceToProtocol(diagnosis_laser_enhancement);

                try
                {
                    // Paired with IncrementAlarmOccuredEvent in the finally block, so the two
                    // calls stay balanced whether the run completes, fails or is cancelled.
                    ViewModels.MainViewModel.Current.ReduceAlarmOccuredEvent();
                    // The worker runs the whole sequence. If the token is already cancelled before
                    // the task starts, Task.Run itself throws OperationCanceledException here.
                    await Task.Run(() => ExecuteBase(tsrc, "CQ3000"), ct);
                }
                catch (OperationCanceledException)
                {
                    // Clearing the flag releases the polling loop in ShowCancelWaitWindow so the
                    // Cancelling dialog can close.
                    isCanceled = false;
                    message.Append("Canceled");
                    msgImg = MessageBoxImage.Asterisk;
                    Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = "Canceled" });
                }
                catch (Exception ex1)
                {
                    // Per-element failures are caught inside ExecuteBase and recorded in the
                    // report, so only errors raised outside its element loop arrive here.
                    Provider.Current.WriteLog(new HandledException { Information = this.GetType().Name, InnerException = ex1 });
                    exception = ex1;
                    message.Append(exception.Message);
                    msgImg = MessageBoxImage.Hand;
                }
                finally
                {
                    ViewModels.MainViewModel.Current.IncrementAlarmOccuredEvent();
                    SetLaserEnhanceToProtocol(tempLaserEnhancement);
                    // Closes the progress dialog; the close callback ignores this close once
                    // isCompleted or exception is set.
                    msgdlg.Close();

                    // isCompleted is set only after ExecuteBase finishes its element loop, so
                    // "Completed" is appended only for a run that was neither cancelled nor ended
                    // by an exception thrown out of ExecuteBase.
                    if (isCompleted)
                    {
                        message.Append("Completed");
                        msgImg = MessageBoxImage.Asterisk;
                    }

                    // Restores the Z search values that SetZSearchSetting captured before the run.
                    ViewModels.MainViewModel.Current.ZRangeViewModel.ZProfileViewModel.ZSearchSettingViewModel.Range = range;
                    ViewModels.MainViewModel.Current.ZRangeViewModel.ZProfileViewModel.ZSearchSettingViewModel.Slices = slices;
                    ViewModels.MainViewModel.Current.ZRangeViewModel.ZProfileViewModel.ZSearchSettingViewModel.TargetFocusSetting.ZSearchParameter = clonedTargetParameter;
                    ViewModels.MainViewModel.Current.ZRangeViewModel.SetCenterAbs_um(center);

                    if (beforeLockState != null)
                    {
                        SetDoorLock(DeviceManager, beforeLockState.Value);
                    }

                    // Steady amber replaces the slow blink set in Execute. The busy flag is
                    // cleared before the result box, so the box's modal wait does not keep it set.
                    ViewModels.MainViewModel.Current.IndicatorController.SetIndicator(IndicatorColor.Amber, IndicatorPattern.On);
                    IsWokerBusy = false;
                    MessageBox.Show(Application.Current.MainWindow, message.ToString(), "Self-Diagnosis Result", MessageBoxButton.OK, msgImg);
                }
            }
        }

        /// <summary>
        /// The defaults give a 300 µm range in 300 / 4 + 1 = 76 slices, and the Z center is set to
        /// 0 after SetDefaultSetting resets the other search options. The out values hold the
        /// user's settings from before the change, for ExecuteTask to restore.
        /// </summary>
        private void SetZSearchSetting(out decimal range, out int slices, out decimal center, out ZSearchParameter targetParameter, decimal testRange = 300M, int testSlice = (300 / 4 + 1))
        {
            range = ViewModels.MainViewModel.Current.ZRangeViewModel.ZProfileViewModel.ZSearchSettingViewModel.Range;
            slices = ViewModels.MainViewModel.Current.ZRangeViewModel.ZProfileViewModel.ZSearchSettingViewModel.Slices;
            center = ViewModels.MainViewModel.Current.ZRangeViewModel.CenterAbs_um;
            targetParameter = ViewModels.MainViewModel.Current.ZRangeViewModel.ZProfileViewModel.ZSearchSettingViewModel.TargetParameter.Clone() as ZSearchParameter;

            ViewModels.MainViewModel.Current.ZRangeViewModel.ZProfileViewModel.ZSearchSettingViewModel.SetDefaultSetting();
            ViewModels.MainViewModel.Current.ZRangeViewModel.ZProfileViewModel.ZSearchSettingViewModel.Range = testRange;
            ViewModels.MainViewModel.Current.ZRangeViewModel.ZProfileViewModel.ZSearchSettingViewModel.Slices = testSlice;
            ViewModels.MainViewModel.Current.ZRangeViewModel.SetCenterAbs_um(0);
        }

        /// <summary>
        /// Polls isCanceled once a second inside a Cancelling dialog. The worker clears the flag in
        /// ExecuteBase's cancellation handler or in ExecuteTask's catch block, and that ends the
        /// loop.
        /// </summary>
        private void ShowCancelWaitWindow()
        {
            Action action = () =>
            {
                while (isCanceled)
                {
                    Thread.Sleep(1000);
                }
            };

            ViewModels.MainViewModel.Current.RunActionWithDialogMessage(action, "Cancelling...", true);
        }

        /// <summary>
        /// Runs the diagnosis elements in order on the worker thread and writes
        /// SelfDiagnosisResult.xml into a new folder named with the start time in yyyyMMddTHHmmss
        /// form. A cancellation restores lens, AF, jig and channel and then rethrows. Any other
        /// exception is stored in that element's message, and the loop moves on to the next
        /// element.
        /// </summary>
        public void ExecuteBase(CancellationTokenSource ct, string machineType = "CQ3000")
        {
            ObjectiveLens previousObjectiveLens = ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Source;

            // Single matches the current lens by product name among the lens view models; it
            // throws if no lens, or more than one lens, has that name.
            previousObjectiveLensViewModel = ViewModels.MainViewModel.Current.MeasurementViewModel.ObjectiveLenses.Single(lens => lens.Source.ProductInformation.Name == previousObjectiveLens.ProductInformation.Name);
            previousDishInfoViewModel = ViewModels.MainViewModel.Current.SampleContainerImfomationViewModel.DishInfoViewModel;

            // Captured before any step turns AF off, for SetAFAndChangeSelfDishZigAttachment to
            // restore.
            previousUseAF = ViewModels.MainViewModel.Current.AutofocusConditionViewModel.UseAF;
            previousAFUnitMount = EquipmentConfiguration.OptionUnitsICM.IsAutoFocusUnit;

            var originalSelectedChannel = ViewModels.MainViewModel.Current.MeasurementSetting.SelectedChannel;
            // Selects the 488 nm confocal BP525/50 channel if there is one; the original channel
            // is put back after the loop or on cancellation.
            SetSelectedChannelToSelfDiagnosisTargetChannell();

            var folder = Path.Combine(FolderUtil.GetSelfDiagnosisFolder(true), DateTime.Now.ToString("yyyyMMddTHHmmss"));

            Directory.CreateDirectory(folder);

            var answer = new SelfDiagnosisResult();
            answer.CreateTime = DateTime.Now;
            answer.MachineType = machineType;
            answer.SerialNumber = AppModel.CurrentInstance.MeasurementContextViewModel.SerialNumber;
            answer.SoftwareVersion = VersionInfoCollecter.AssemblyVersion;
            answer.FirmwareVersion = AppModel.CurrentInstance.MeasurementContextViewModel.FirmwareVersion;
            answer.WindowsVersion = RuntimeInformation.OSDescription;

            var results = SetSelfDiagnosis(answer);
            foreach (var element in results)
            {
                UpdateMessage(element.Description);
                // Recorded for each element so EscapeObjectiveLens can return to this revolver
                // position if the element fails part-way through.
                int previousObjectiveLensPosition = ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.RevolverPositionNumber;
                try
                {
                    element.SetDiagnosisResult(ct, folder);
                    // CancelCheck runs after the element's work. SetSelfDiagnosis gives the
                    // elements either CancelProcess or an empty action as this check, so with
                    // CancelProcess a cancel pressed during the step stops the sequence before the
                    // next element.
                    element.CancelCheck();
                }
                catch (OperationCanceledException ex1)
                {
                    // Restoring is best effort: if it throws, the original cancellation is
                    // rethrown instead. The finally block clears isCanceled so
                    // ShowCancelWaitWindow can finish.
                    try
                    {
                        EscapeObjectiveLens(previousObjectiveLensPosition);
                        SetAFAndChangeSelfDishZigAttachment();
                        ViewModels.MainViewModel.Current.MeasurementSetting.SelectedChannel = originalSelectedChannel;
                    }
                    catch (Exception)
                    {
                        throw ex1;
                    }
                    finally
                    {
                        isCanceled = false;
                    }
                    throw ex1;
                }
                catch (Exception ex)
                {
                    // A failed element does not stop the run. Its message records the exception
                    // text after _errorOccured, the lens, AF and jig are put back, and laser
                    // enhancement is switched off on the device. Errors thrown while restoring are
                    // swallowed.
                    try
                    {
                        string message = string.Format("{0}{1}", _errorOccured, ex);
                        element.ResultList.Message = message;
                        EscapeObjectiveLens(previousObjectiveLensPosition);
                        SetAFAndChangeSelfDishZigAttachment();
                        SetLaserEnhanceToDevice(DeviceManager, false);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Set before the final restore, so the dialog callback treats any later close as the
            // end of a completed run.
            isCompleted = true;

            // Final restore of jig, AF settings, lens and selected channel; failures here are
            // ignored so the report is still saved.
            try
            {
                SetAFAndChangeSelfDishZigAttachment();
                ViewModels.MainViewModel.Current.MeasurementSetting.SelectedChannel = originalSelectedChannel;
            }
            catch (Exception) { }

            answer.EndTime = DateTime.Now;
            string fileName = Path.Combine(folder, "SelfDiagnosisResult.xml");
            answer.Save(fileName);
        }

        /// <summary>
        /// Treats revolver position 0 or 7 and above as out positions; SetLaserDiagnosisList parks
        /// the revolver at 7. If the revolver is at such a position, it returns to the saved
        /// position when that one is usable; otherwise the method returns without moving Z. In
        /// every other case Z ends at WATER_IN. Example: now at 7 with saved position 3, the
        /// revolver turns to 3, Z goes to FIRST_POS and then to WATER_IN.
        /// </summary>
        private void EscapeObjectiveLens(int previousObjectiveLensPosition)
        {
            Func<int, bool> isOutPos = p => p == 0 || p >= 7;

            int nowObjectivePos = DeviceManager.DeviceMSRevolver.GetPos();
            if (isOutPos(nowObjectivePos))
            {
                if (isOutPos(previousObjectiveLensPosition))
                {
                    return;
                }
                ChangeRevolverPos(previousObjectiveLensPosition, true);
            }
            DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.WATER_IN);
        }

        /// <summary>
        /// Builds the run order: laser, CSU disk, camera, map image, dust image and temperature
        /// always; a second temperature element when temperature control is on; camera shift when
        /// there are at least two camera ports; and autofocus last. Each element gets a name, the
        /// answer's current list, a work delegate taking the token source and the save folder, and
        /// a cancellation check. Laser and autofocus get an empty check because their work tests
        /// the token itself.
        /// </summary>
        private List<SelfDiagnosisElement> SetSelfDiagnosis(SelfDiagnosisResult answer)
        {
            List<SelfDiagnosisElement> results = new List<SelfDiagnosisElement>
            {
                new SelfDiagnosisElement(
                        _laserDiagnosisName, 
                        answer.LaserDiagnosisList, 
                        (cancelToken, _discard) =>
                        {
                            // Works on the answer's existing list when there is one, otherwise on
                            // a new list.
                            LaserDiagnosisList resultList = answer.LaserDiagnosisList != null ? answer.LaserDiagnosisList : new LaserDiagnosisList();
                            SetBaseLaserDiagnosisList(ref resultList, answer.MachineType);
                            SetLaserDiagnosisList(ref resultList, cancelToken);
                        },
                        () => {}
                        ),

                new SelfDiagnosisElement(
                    _csuDiagnosisName, 
                    answer.CSUDiskDiagnosisList,
                    (_discard1, _discard2) => 
                    { answer.CSUDiskDiagnosisList = GetCSUDiskDiagnosisList(); }, 
                    CancelProcess),

                new SelfDiagnosisElement(
                    _cameraDiagnosisName, 
                    answer.CameraDiagnosisList, 
                    (_discard1, _discard2) => 
                    { answer.CameraDiagnosisList = GetCameraDiagnosisList(); }, 
                    CancelProcess),

                new SelfDiagnosisElement(
                    _mapImageDiagnosisName,
                    answer.MapImageDiagnosisList,
                    (_discard, saveFolder) =>
                    { answer.MapImageDiagnosisList = GetMapImage(saveFolder); }, 
                    CancelProcess),

                new SelfDiagnosisElement(
                    _dustImageDiagnosisName,
                    answer.DustImageDiagnosisList,
                    (_discard, saveFolder) => 
                    { answer.DustImageDiagnosisList = GetDustImage(saveFolder); }, 
                    CancelProcess),

                new SelfDiagnosisElement(
                    _thermoDiagnosisName, 
                    answer.TemperatureDiagnosisList,
                    (_discard1, _discard2) =>
                    {
                        string message;
                        // Runs only when the protocol's temperature control flag is set; otherwise
                        // the message records the reason for the skip, e.g. "Skip Temperature
                        // Diagnosis (Control:False)".
                        if (CanExcuteTemperatureDiagnosis(out message))
                        {
                            answer.TemperatureDiagnosisList = GetTemperatureDiagnosisList();
                        }
                        else
                        {
                            answer.TemperatureDiagnosisList.Message = "Skip Temperature Diagnosis (" + message + ")";
                        }
                    }, 
                    CancelProcess),
            };
            if (MeasurementProtocol.MeasurementTarget.EnvironmentSetting.TemperatureControlParameter.DoControl)
            {
                results.Add(
                    new SelfDiagnosisElement(
                        _thermoDiagnosisName,
                        answer.TemperatureDiagnosisList,
                        (_discard1, _discard2) =>
                            { answer.TemperatureDiagnosisList = GetTemperatureDiagnosisList(); },
                        CancelProcess));
            }
            // Camera shift compares images from two cameras, so it is added only with two or more
            // camera ports.
            if (EquipmentConfiguration.CameraPortInfos.Count >= 2)
            {
                results.Add(
                    new SelfDiagnosisElement(
                        _cameraShiftDiagnosisName,
                        answer.CameraShiftDiagnosisList,
                        (_discard, saveFolder) =>
                        { answer.CameraShiftDiagnosisList = GetCameraShiftDiagnosisList(saveFolder); },
                        CancelProcess));
            }
            results.Add(
                new SelfDiagnosisElement(
                    _autoFocusDiagnosisName,
                    answer.AutoFocusWaveDiagnosisList,
                    (cancelToken, _discard) => { answer.AutoFocusWaveDiagnosisList = GetAutoFocusWaveDiagnosisList(cancelToken); },
                    () => {}
                )
                );
            return results;
        }

        /// <summary>
        /// Static so it can be called outside a run. It sets the protocol flag and executes the
        /// SetLaserEnhancement command, logging failures instead of throwing so ExecuteTask's
        /// finally block can carry on.
        /// </summary>
        internal static void SetLaserEnhanceToProtocol(bool isOn)
        {
            try
            {
                ViewModels.MainViewModel.Current.ChannelAcquisitionSettingViewModel.DoLaserEnhancement = isOn;
                ViewModels.MainViewModel.Current.MainCommands.SetLaserEnhancement.Execute(null);
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException { Information = typeof(SelfDiagnosisCommand).Name, InnerException = ex });
            }
        }

        /// <summary>
        /// Sends 1 for on and 0 for off straight to the beam device; the protocol setting is not
        /// changed.
        /// </summary>
        internal static void SetLaserEnhanceToDevice(IDeviceManageable deviceManager, bool isOn)
        {
            int laserEnhancement = isOn ? 1 : 0;
            deviceManager.DeviceBeam.SetLaserEnhancement(laserEnhancement);
        }

        /// <summary>
        /// Returns the state from before the change, or null when reading it fails. If the read
        /// succeeds and setting the lock fails, the state that was read is still returned.
        /// </summary>
        internal static bool? SetDoorLock(IDeviceManageable deviceManager, bool lockState)
        {
            bool? beforeState = null;

            try
            {
                beforeState = deviceManager.DeviceUtility.GetIsDoorLocked();
                deviceManager.DeviceUtility.SetIsDoorLocked(lockState);
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException { Information = typeof(SelfDiagnosisCommand).Name, InnerException = ex });
            }

            return beforeState;
        }

        /// <summary>
        /// Moves Z to IN before turning the revolver, so the objective changes with Z retracted;
        /// FIRST_POS is applied afterwards only when requested.
        /// </summary>
        private void ChangeRevolverPos(int param, bool isAllowMovingZFirstPos)
        {
            ViewModels.MainViewModel.Current.DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.IN);
            ViewModels.MainViewModel.Current.DeviceManager.DeviceMSRevolver.SetPos(param);
            if (isAllowMovingZFirstPos)
            {
                ViewModels.MainViewModel.Current.DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.FIRST_POS);
            }
        }

        /// <summary>
        /// Identifies the hardware combination for the report by joining the first camera's name,
        /// the first pinhole disk's name and the machine type with underscores; camera "A", disk
        /// "B" and CQ3000 give "A_B_CQ3000". It throws if there is no camera port or no pinhole
        /// disk.
        /// </summary>
        private void SetBaseLaserDiagnosisList(ref LaserDiagnosisList resultList, string machineType)
        {
            string firstCameraName = EquipmentConfiguration.CameraPortInfos[0].CameraParameter.Camera.Name.ToString();
            string firstPinholeDiskName = EquipmentConfiguration.PinholeDisks[0].Name;

            resultList.ApertureType = firstCameraName + "_" + firstPinholeDiskName + "_" + machineType;
        }

        /// <summary>
        /// Order matters: power with enhancement, power without enhancement and the thresholds are
        /// read before calibration, then power without enhancement and the thresholds are read
        /// again after it, so one row shows both states. The revolver sits at position 7 during the
        /// measurements and returns to the original lens afterwards.
        /// </summary>
        private void SetLaserDiagnosisList(ref LaserDiagnosisList resultList, CancellationTokenSource ct)
        {
            int currentObjectiveLensPositionNumber = ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.RevolverPositionNumber;

            ChangeRevolverPos(7, false);

            var lasers = EquipmentConfiguration.LightSourceList
                .Where(l => l.ToLightSourceParameter().Type == LightSourceType.Laser);

            var beforeEnhancementLasetPowers = GetCurretLaserPower(lasers, true);
            var noEnhancementLasetPowers = GetCurretLaserPower(lasers, false);
            var beforeThresholdPowers = GetCurretThresholdPower(lasers);

            Dictionary<string, LaserCalibrationResult> laserCalibrationResults = null;

            // Calibration runs only on real hardware. With the dummy device the rows below get a
            // default result whose Result is true.
            if (!UseDummySerialDevice)
            {
                string message;
                laserCalibrationResults = ExecuteLaserCalibration(lasers, ct, out message);
                resultList.Message += message;
            }

            var afterNoEnhancementLasetPowers = GetCurretLaserPower(lasers, false);
            var afterThresholdPowers = GetCurretThresholdPower(lasers);

            ChangeRevolverPos(currentObjectiveLensPositionNumber, true);

            foreach (var l in lasers)
            {
                LaserCalibrationResult laserCalibrationResult;
                // A laser missing from the calibration results gets Result equal to
                // UseDummySerialDevice: true in dummy mode, false on real hardware, where its
                // calibrated thresholds are then reported as -1.
                if (laserCalibrationResults != null && laserCalibrationResults.ContainsKey(l.Name))
                {
                    laserCalibrationResult = laserCalibrationResults[l.Name];
                }
                else
                {
                    laserCalibrationResult = new LaserCalibrationResult { Result = UseDummySerialDevice, LaserLinearPowerData = LaserLinearPowerData.GenDefault() };
                }

                LaserDiagnosis laserDiagnosis = new LaserDiagnosis();
                laserDiagnosis.Number = l.LightSourceIndex;
                laserDiagnosis.Name = l.Name;
                laserDiagnosis.Caption = l.Name;
                laserDiagnosis.EnhancedPower = beforeEnhancementLasetPowers[l.Name];
                laserDiagnosis.Power = noEnhancementLasetPowers[l.Name];
                laserDiagnosis.ThresholdLow = beforeThresholdPowers.Item1[l.Name];
                laserDiagnosis.ThresholdHigh = beforeThresholdPowers.Item2[l.Name];
                laserDiagnosis.CalibratedPower = afterNoEnhancementLasetPowers[l.Name];
                laserDiagnosis.CalibratedThresholdLow = laserCalibrationResult.Result ? afterThresholdPowers.Item1[l.Name] : -1;
                laserDiagnosis.CalibratedThresholdHigh = laserCalibrationResult.Result ? afterThresholdPowers.Item2[l.Name] : -1;
                laserDiagnosis.LaserLinearPowerData = laserCalibrationResult.LaserLinearPowerData;
                resultList.Add(laserDiagnosis);
            }

            // Total emission time adds the first matching log entry's time to the running total
            // kept by Provider; with no log entry, only the running total is used. Both paths
            // index LaserTotalEmissionTimeDic by light source index and throw if it has no entry
            // for that index.
            LaserLogList laserLogList = LaserLogList.Load(LaserLogList.FilePath);
            foreach (var laserDiagnosis in resultList)
            {
                var hits = laserLogList.Where(x => x.LightSourceIndex == laserDiagnosis.Number);
                if (hits.Count() == 0)
                {
                    laserDiagnosis.TotalEmissionTime = Provider.Current.LaserTotalEmissionTimeDic[laserDiagnosis.Number];
                }
                else
                {
                    var nextLog = hits.FirstOrDefault();
                    laserDiagnosis.TotalEmissionTime = nextLog.TotalEmissionTime + Provider.Current.LaserTotalEmissionTimeDic[nextLog.LightSourceIndex];
                }
            }
        }

        /// <summary>
        /// For each laser, sets the enhancement mode, remembers the intensity, drives 100 % with
        /// the shutter open, waits 5 s (1 ms with the dummy device), reads the power monitor,
        /// closes the shutter and restores the intensity. Values are rounded to 2 places away from
        /// zero, e.g. 3.125 mW becomes 3.13. With three lasers one call takes about 15 s on
        /// hardware.
        /// </summary>
        private Dictionary<string, double> GetCurretLaserPower(IEnumerable<ILightSource> lasers, bool isEnhanced = false)
        {
            Dictionary<string, double> powers = new Dictionary<string, double>();

            foreach (var l in lasers)
            {
                int lightSourceIndex = l.LightSourceIndex;
                SetLaserEnhanceToDevice(DeviceManager, isEnhanced);

                float beforeIntensity = DeviceManager.DeviceBeam.GetIntensity(lightSourceIndex);
                DeviceManager.DeviceBeam.SetIntensity(lightSourceIndex, 100);
                DeviceManager.DeviceBeam.SetSH(lightSourceIndex, 1);
                if (UseDummySerialDevice)
                {
                    Thread.Sleep(1);
                }
                else
                {
                    Thread.Sleep(5000);
                }
                float power = DeviceManager.DeviceLaserPowerMonitor.GetPower(lightSourceIndex);
                DeviceManager.DeviceBeam.SetSH(lightSourceIndex, 0);
                DeviceManager.DeviceBeam.SetIntensity(lightSourceIndex, beforeIntensity);

                // Keyed by laser name, so two lasers with the same name make Add throw.
                powers.Add(l.Name, Math.Round(power, 2, MidpointRounding.AwayFromZero));
            }

            return powers;
        }

        /// <summary>
        /// Reads the low and high threshold registers for each laser and returns them as two
        /// dictionaries keyed by name, low first.
        /// </summary>
        private Tuple<Dictionary<string, int>, Dictionary<string, int>> GetCurretThresholdPower(IEnumerable<ILightSource> lasers)
        {
            Dictionary<string, int> thresholdL = new Dictionary<string, int>();
            Dictionary<string, int> thresholdH = new Dictionary<string, int>();

            foreach (var l in lasers)
            {
                int lightSourceIndex = l.LightSourceIndex;
                int powerLow = DeviceManager.DeviceUtility.GetLaserThreshL(lightSourceIndex);
                int powerHigh = DeviceManager.DeviceUtility.GetLaserThreshH(lightSourceIndex);
                thresholdL.Add(l.Name, powerLow);
                thresholdH.Add(l.Name, powerHigh);
            }

            return new Tuple<Dictionary<string, int>, Dictionary<string, int>>(thresholdL, thresholdH);
        }

        /// <summary>
        /// Calibrates the lasers one at a time and collects each result by name. A failure does not
        /// stop the loop; the failure texts are joined with ", ", e.g. "Failed Calibration L1 x,
        /// Failed Calibration L2 y". This method checks the token after each laser.
        /// </summary>
        private Dictionary<string, LaserCalibrationResult> ExecuteLaserCalibration(IEnumerable<ILightSource> lasers, CancellationTokenSource ct, out string message)
        {
            Dictionary<string, LaserCalibrationResult> results = new Dictionary<string, LaserCalibrationResult>();
            message = "";

            foreach (var l in lasers)
            {
                UpdateMessage("Laser Calibration " + l.Name);

                Laser laser = l as Laser;

                // The calibrator gets the beam, power monitor and utility devices directly, plus a
                // delegate that saves device memory. SendCommandOfGettingThresh is called before
                // the token is assigned and before CalibrateLaserPowerAutomatically runs.
                LaserPowerCalibrator adjuster = new LaserPowerCalibrator
                {
                    WorkingDirectory = FolderUtil.GetCalibrationLogFolder(),
                    MaxPower_mw = Convert.ToDouble(laser.PowerCalibrationSetting.Max),
                    MinPower_mw = Convert.ToDouble(laser.PowerCalibrationSetting.Min),
                    MaxTargetPower_mw = Convert.ToDouble(laser.PowerCalibrationSetting.TargetValue),
                    LightSourceName = laser.Name,
                    LightSourceIndex = laser.LightSourceIndex,
                    AverageCount = laser.PowerCalibrationSetting.MonitorAverageCount,
                    PowerStep_percent = laser.PowerCalibrationSetting.MonitorPowerStep,
                    DeviceBeam = DeviceManager.DeviceBeam,
                    DeviceLaserPowerMonitor = DeviceManager.DeviceLaserPowerMonitor,
                    DeviceUtility = DeviceManager.DeviceUtility,
                    SaveMemoryDelig = () => DeviceManager.DeviceUtility.SaveMemory()
                };
                adjuster.SendCommandOfGettingThresh();

                adjuster.CancelToken = ct.Token;

                string failedMessage = string.Empty;

                bool isOk = adjuster.CalibrateLaserPowerAutomatically(out failedMessage);
                if (!isOk)
                {
                    if (message.Length > 0)
                    {
                        message += ", ";
                    }
                    message += "Failed Calibration " + laser.Name + " " + failedMessage;
                }

                var eachResult = GetLaserCalibrationResult(adjuster, isOk);
                results.Add(l.Name, eachResult);

                if (ct.Token.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }
            }

            return results;
        }

        /// <summary>
        /// Turns the calibrator's linearity points into comma-joined strings for the report,
        /// rounding each value to 4 places and the linearity to 2; points at 10 % and 20 % give
        /// XList "10,20". If there are no points, or converting throws,
        /// LaserLinearPowerData.GenDefault() is used instead. Result always carries isOk.
        /// </summary>
        private LaserCalibrationResult GetLaserCalibrationResult(LaserPowerCalibrator adjuster, bool isOk)
        {
            LaserCalibrationResult answer = new LaserCalibrationResult
            {
                Result = isOk
            };

            try
            {
                LaserLinearPowerData data;

                if (adjuster.LinearityResults != null && adjuster.LinearityResults.Count > 0)
                {
                    string XList = "";
                    string YList = "";
                    string YIdealList = "";

                    foreach (var d in adjuster.LinearityResults)
                    {
                        XList += d.Intensity_percent.ToString() + ",";
                        YList += Math.Round(d.LinearOutputValue_mw, 4, MidpointRounding.AwayFromZero).ToString() + ",";
                        YIdealList += Math.Round(d.IdealStraightLine_mw, 4, MidpointRounding.AwayFromZero).ToString() + ",";
                    }

                    data = new LaserLinearPowerData
                    {
                        XList = XList.Substring(0, XList.Length - 1),
                        YList = YList.Substring(0, YList.Length - 1),
                        YIdealList = YIdealList.Substring(0, YIdealList.Length - 1),
                        Linearity = Math.Round(adjuster.MaxLinearity_percent, 2, MidpointRounding.AwayFromZero)
                    };
                }
                else
                {
                    data = LaserLinearPowerData.GenDefault();
                }

                answer.LaserLinearPowerData = data;
            }
            catch (Exception ex)
            {
                answer.LaserLinearPowerData = LaserLinearPowerData.GenDefault();
                Provider.Current.WriteLog(new HandledException { Information = GetType().Name, InnerException = ex });
            }

            return answer;
        }

        /// <summary>
        /// Requires exactly one pinhole disk and throws otherwise; ExecuteBase then records the
        /// error in this element's message. It samples the disk speed ten times, 500 ms apart
        /// (about 5 s), and stores the truncated mean next to the protocol's set speed, e.g. a mean
        /// of 4998.6 gives 4998.
        /// </summary>
        private CSUDiskDiagnosisList GetCSUDiskDiagnosisList()
        {
            var list = new CSUDiskDiagnosisList();

            if (EquipmentConfiguration.PinholeDisks.Count != 1)
            {
                throw new Exception("Self-Diagnosis Error in CSUDisk Diagnosis, EquipmentConfiguration.PinholeDisksNumber");
            }
            CSUDiskDiagnosis cSUDiskDiagnosis = new CSUDiskDiagnosis();

            List<int> rotations = new List<int>();
            for (int i = 0; i < 10; i++)
            {
                int rotation = DeviceManager.DeviceCSU.GetMS();
                rotations.Add(rotation);
                Thread.Sleep(500);
            }

            string firstPinholeDiskName = EquipmentConfiguration.PinholeDisks[0].Name.ToString();

            cSUDiskDiagnosis.Number = 1;
            cSUDiskDiagnosis.Name = firstPinholeDiskName;
            cSUDiskDiagnosis.Caption = "CSUDisk" + "1";
            cSUDiskDiagnosis.ActualDiskRotationNumber = (int)rotations.Average();
            cSUDiskDiagnosis.SetDiskRotationNumber = ViewModels.MainViewModel.Current.MeasurementSetting.Protocol.PinholeDiskSetting.Speed;
            list.Add(cSUDiskDiagnosis);

            return list;
        }

        /// <summary>
        /// Creates one entry per camera port and throws when there are none. The cooling
        /// temperature is read from CurrentCameraTemperature_degree at Number - 1, so port numbers
        /// are treated as 1-based: port 2 reads index 1. A missing serial number is recorded as
        /// "Undefined".
        /// </summary>
        private CameraDiagnosisList GetCameraDiagnosisList()
        {
            var list = new CameraDiagnosisList();

            if (EquipmentConfiguration.CameraPortInfos.Count == 0)
            {
                throw new Exception("Self-Diagnosis Error in CSUDisk Diagnosis, EquipmentConfiguration.CameraPortInfos Count");
            }
            foreach (var port in EquipmentConfiguration.CameraPortInfos)
            {
                var answer = new CameraDiagnosis();
                answer.Name = port.CameraParameter.Camera.Name.ToString();
                answer.SerialNumber = port.CameraConnectionInfo.SerialNo;
                if (answer.SerialNumber == null)
                {
                    answer.SerialNumber = "Undefined";
                }

                answer.Number = port.Number;
                answer.Caption = "Camera" + answer.Number.ToString();
                answer.CoolingTemperature = (double)ViewModels.MainViewModel.Current.EquipmentStatusViewModel.CurrentCameraTemperature_degree[answer.Number - 1];

                list.Add(answer);
            }

            return list;
        }

        /// <summary>
        /// Reads the protocol's temperature control flag through null-conditional access. A null
        /// anywhere along the chain counts as off, and the message records the value, e.g.
        /// "Control:True", or "Control:" for null.
        /// </summary>
        private bool CanExcuteTemperatureDiagnosis(out string message)
        {
            var doControl = MeasurementProtocol?.MeasurementTarget?.EnvironmentSetting?.TemperatureControlParameter?.DoControl;
            message = $"Control:{doControl}";
            return doControl != null && doControl.Value;
        }

        /// <summary>
        /// Reads each sensor that should be reported and numbers the output rows from 1 with no
        /// gaps. The first six sensors are reported only when HasObjectiveLens finds a lens at the
        /// revolver position equal to the sensor's numeric value; the rest use the default IsOutput
        /// and are always read. The system set and actual temperatures are filled only when the
        /// equipment status has temperature control on.
        /// </summary>
        private TemperatureDiagnosisList GetTemperatureDiagnosisList()
        {
            var list = new TemperatureDiagnosisList();

            var pairs = new Dictionary<ThermoSensorID, TemperatureTargetInformation>
            {
                { ThermoSensorID.Objective, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.Objective, IsOutput = HasObjectiveLens } },
                { ThermoSensorID.PM, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.PM, IsOutput = HasObjectiveLens } },
                { ThermoSensorID.CSU, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.CSU, IsOutput = HasObjectiveLens } },
                { ThermoSensorID.CNT, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.CNT, IsOutput = HasObjectiveLens } },
                { ThermoSensorID.Stage, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.Stage, IsOutput = HasObjectiveLens } },
                { ThermoSensorID.Incubator, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.Incubator, IsOutput = HasObjectiveLens } },
                { ThermoSensorID.Camera, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.Camera } },
                { ThermoSensorID.Laser, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.Laser } },
                { ThermoSensorID.CO2Provider, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.CO2Provider } },
                { ThermoSensorID.IncubatorLid, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.IncubatorLid } },
                { ThermoSensorID.AirHumidification, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.Objective } },
                { ThermoSensorID.Humidifier, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.Humidifier } },
                { ThermoSensorID.Ambient, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.Ambient } },
                { ThermoSensorID.AirPassage, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.Objective } },
                { ThermoSensorID.AirSource, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.AirSource } },
                { ThermoSensorID.AirExhaust, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.AirExhaust } },
                { ThermoSensorID.AirSourceDuct, new TemperatureTargetInformation { HeaterID = AnalogHeaterID.AirSourceDuct } },
            };

            if (ViewModels.MainViewModel.Current.EquipmentStatusViewModel.EnvironmentSetting.TemperatureControlParameter.DoControl)
            {
                list.SetSystemTemperature = (double)ViewModels.MainViewModel.Current.EquipmentStatusViewModel.EnvironmentSetting.TemperatureControlParameter.TargetValue;
                list.ActualSystemTemperature = (double)ViewModels.MainViewModel.Current.EquipmentStatusViewModel.CurrentChamberTemperature_degree.Value;
            }

            int num = 1;
            foreach (var kv in pairs)
            {
                if (kv.Value.IsOutput(kv.Key))
                {
                    EThermoSensorStatus status = (EThermoSensorStatus)9999;
                    double actual = 0;
                    double? target = null;

                    // A heater target is read only when the heater ID and the sensor ID have the
                    // same numeric value; otherwise SetTemperature stays null and HeaterNumber is
                    // empty.
                    bool useHeaterTarget = (int)kv.Key == (int)kv.Value.HeaterID;
                    // The current reading is rounded to 1 place away from zero, e.g. 37.25 becomes
                    // 37.3.
                    actual = Math.Round(ExtendedDeviceManager.DeviceTemperatureContorolSensor.GetCurrentTemp(kv.Key, out status), 1, MidpointRounding.AwayFromZero);

                    if (useHeaterTarget)
                    {
                        target = Math.Round(ExtendedDeviceManager.DeviceTemperatureControlHeater.GetActualTargetTemp(kv.Value.HeaterID), 1, MidpointRounding.AwayFromZero);
                    }

                    var eachData = new TemperatureDiagnosis();
                    eachData.Number = num;
                    eachData.Name = kv.Key.ToString();
                    eachData.Caption = kv.Key.ToString();
                    eachData.ActualTemperature = actual;
                    eachData.SetTemperature = target;
                    eachData.SensorNumber = ((int)kv.Key).ToString();
                    eachData.HeaterNumber = useHeaterTarget ? ((int)kv.Value.HeaterID).ToString() : string.Empty;
                    list.Add(eachData);
                    num++;
                }
            }

            return list;
        }

        /// <summary>
        /// Per-sensor settings for GetTemperatureDiagnosisList; IsOutput defaults to a delegate
        /// that always returns true.
        /// </summary>
        private class TemperatureTargetInformation
        {
            public AnalogHeaterID HeaterID { get; set; }
            public Func<ThermoSensorID, bool> IsOutput { get; set; } = sensorID => true;
        }

        /// <summary>
        /// Compares the sensor enum's numeric value with each configured lens's revolver position;
        /// lenses without a position never match.
        /// </summary>
        private bool HasObjectiveLens(ThermoSensorID sensorID)
        {
            return EquipmentConfiguration.ObjectiveLenses.Any(lens => lens.RevolverPosition != null && lens.RevolverPosition.Value == (int)sensorID);
        }

        /// <summary>
        /// Moves Z to WATER_IN and the stage to a fixed position, then runs autofocus with each
        /// objective lens in the view model list in turn. The token is checked after each lens, so
        /// a cancel ends the step only once the current lens has finished.
        /// </summary>
        private AutoFocusWaveDiagnosisList GetAutoFocusWaveDiagnosisList(CancellationTokenSource ct)
        {
            var list = new AutoFocusWaveDiagnosisList();

            int oldPos = ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.RevolverPositionNumber;

            list.BoardRevision = DeviceManager.DeviceAF.REVISION.ToString();
            list.SerialNumber = AppModel.CurrentInstance.MeasurementContextViewModel.SerialNumber;

            DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.WATER_IN);
            DeviceManager.DeviceStage.SetMove(0, 489733, 262421);

            foreach (var l in ViewModels.MainViewModel.Current.MeasurementViewModel.ObjectiveLenses)
            {
                UpdateMessage("AutoFocusCheck " + l.Source.ProductInformation.Name + " Position:" + l.Source.RevolverPosition.ToString());
                var eachData = ExecuteAFCreateDiagnosis(l.Source);
                list.Add(eachData);

                if (ct.Token.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }
            }

            return list;
        }

        /// <summary>
        /// Throws for a lens without a revolver position before anything moves. The lens is
        /// selected on the UI thread; autofocus is then executed from the worker thread, and
        /// CreateAutoFocusDiagnosis reads its signal.
        /// </summary>
        private AutoFocusWaveDiagnosis ExecuteAFCreateDiagnosis(ObjectiveLens lens)
        {
            if (!lens.RevolverPosition.HasValue) throw new Exception("Self-Diagnosis Error in AutoFocus Diagnosis, EquipmentConfiguration.ObjectiveLenses lens.RevolverPosition");

            bool lensChangeSuccess = false;
            Application.Current.Dispatcher.Invoke(new Action(()=>{
                lensChangeSuccess = ViewModels.MainViewModel.Current.MeasurementViewModel.SelectObjectiveLens(lens, true);
            }));
            ViewModels.MainViewModel.Current.MainCommands.AutoFocusExec.Execute(AFExecMode.CurrentField);

            return CreateAutoFocusDiagnosis(lens);
        }


        /// <summary>
        /// Builds one AF wave record. GetAFResult supplies the peak result; when its flag is true,
        /// the AF value is the peak minus OBSOFFSET, e.g. 5200 − 200 = 5000. The raw buffer is read
        /// sample by sample, with Z positions start + i × (RECINTERVAL + 1). Any exception inside
        /// the try is swallowed, so the record still comes back with whatever values had been
        /// gathered by then.
        /// </summary>
        private AutoFocusWaveDiagnosis CreateAutoFocusDiagnosis(ObjectiveLens lens)
        {
            var sampleContainer = ViewModels.MainViewModel.Current.MeasurementContextViewModel != null && ViewModels.MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer != null ? ViewModels.MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer : null;

            // Connection tracing is switched off while the buffer is read and set back to the
            // saved value after the loop.
            var connectionTraceable = ViewModels.MainViewModel.Current.ConnectionManagerViewModel.Source.IsTraceable;
            ViewModels.MainViewModel.Current.ConnectionManagerViewModel.Source.IsTraceable = false;

            Tuple<string, AFPeaks, bool> result;

            Dictionary<string, string> paramDic = new Dictionary<string, string>();
            int zstartpulse = DeviceManager.DeviceAF.GETBUFSTART;
            int length = DeviceManager.DeviceAF.GETBUFLEN;

            int[] afBuf = new int[length];
            int[] zPosBuf = new int[length];

            List<int> zPos = new List<int>();
            List<int> afSignal = new List<int>();

            Tuple<string, string> yxList = new Tuple<string, string>("0", "0");
            string result_txt = "Error";
            int? afValue = null;

            try
            {
                result = MeasureAFWaveShapeViewModel.GetAFResult(DeviceManager.DeviceAF, null, lens, sampleContainer);
                int afresult = result.Item2.MainResult.P;

                if (result.Item3)
                {
                    result_txt = afresult.ToString();
                    int obsOffset = DeviceManager.DeviceAF.OBSOFFSET;
                    afValue = afresult - obsOffset;
                }

                paramDic.Add("AFRESULT", result_txt.ToString());
                paramDic.Add("OBSOFFSET", DeviceManager.DeviceAF.OBSOFFSET.ToString());
                paramDic.Add("GAIN", DeviceManager.DeviceAF.AFGain.ToString());
                paramDic.Add("RECTHRESH", DeviceManager.DeviceAF.RECTHRESH.ToString());
                paramDic.Add("AVRGNUM1", DeviceManager.DeviceAF.AVRGNUM1.ToString());
                paramDic.Add("AVRGNUM2", DeviceManager.DeviceAF.AVRGNUM2.ToString());
                paramDic.Add("CGRANGE", DeviceManager.DeviceAF.CGRANGE.ToString());
                paramDic.Add("PEAKNUM", DeviceManager.DeviceAF.PEAKNUM.ToString());
                paramDic.Add("CGTHICK", DeviceManager.DeviceAF.CGTHICK.ToString());

                // Machines outside the CQ series use an interval of 1, so samples are 2 pulses
                // apart: a start of 1000 gives 1000, 1002, 1004.
                int recInterval = EnumExtendMethod.IsCQSeries(ViewModels.MainViewModel.Current.EquipmentProvider.MachineType) ? DeviceManager.DeviceAF.RECINTERVAL : 1;
                paramDic.Add("RECINTERVAL", recInterval.ToString());

                paramDic.Add("RECLEN", DeviceManager.DeviceAF.RECLEN.ToString());
                paramDic.Add("REVISION", DeviceManager.DeviceAF.REVISION.ToString());
                paramDic.Add("Lens", lens.ProductInformation.Name);
                paramDic.Add("SampleContainer", sampleContainer.ToString());

                // When the result flag was false, result_txt is still "Error" and int.Parse throws
                // here; that skips the buffer read and the peak list, and the catch below absorbs
                // the exception.
                int afresult_int = int.Parse(result_txt);
                int offset_int = DeviceManager.DeviceAF.OBSOFFSET;

                for (int i = 0; i < length; i++)
                {
                    int eachzposvalue = zstartpulse + i * (recInterval + 1);

                    int eachBufvalue = DeviceManager.DeviceAF.GETBUF(i);

                    zPos.Add(eachzposvalue);
                    afSignal.Add(eachBufvalue);

                    zPosBuf[i] = eachzposvalue;
                    afBuf[i] = eachBufvalue;

                    CancelProcess();
                }

                ViewModels.MainViewModel.Current.ConnectionManagerViewModel.Source.IsTraceable = connectionTraceable;
                yxList = CreatePeakList(zstartpulse, paramDic, afBuf, zPosBuf);
            }
            catch
            {
            }

            AutoFocusWaveDiagnosis eachdata = new AutoFocusWaveDiagnosis();

            eachdata.Number = lens.RevolverPosition.Value;
            eachdata.Name = lens.ProductInformation.Name;
            eachdata.Caption = lens.ProductInformation.Name;
            eachdata.Description = CaptionDicToString(paramDic);
            eachdata.XPeakList = yxList.Item1;
            eachdata.YPeakList = yxList.Item2;
            eachdata.XList = ListToString(zPos);
            eachdata.YList = ListToString(afSignal);

            eachdata.AFResultValue = afValue;


            return eachdata;
        }

        /// <summary>
        /// Reads the analysis parameters back from the strings in paramDic, so the keys RECLEN,
        /// OBSOFFSET, RECINTERVAL, AVRGNUM1, AVRGNUM2 and PEAKNUM must be present. Returns the peak
        /// record numbers and peak values as comma-joined strings; with no peaks the Substring call
        /// throws, and CreateAutoFocusDiagnosis catches that.
        /// </summary>
        private Tuple<string, string> CreatePeakList(int zstart_pulse, Dictionary<string, string> paramDic, int[] AFBuf, int[] ZBuf)
        {
            int reclen = int.Parse(paramDic["RECLEN"]);
            int obsoffset = int.Parse(paramDic["OBSOFFSET"]);
            int recinterval = int.Parse(paramDic["RECINTERVAL"]);
            int avrgnum1 = int.Parse(paramDic["AVRGNUM1"]);
            int avrgnum2 = int.Parse(paramDic["AVRGNUM2"]);
            int peaknum = int.Parse(paramDic["PEAKNUM"]);

            int eachBufLength = AFBuf.Length;

            // Pulses per sample start as RECLEN divided by the buffer length and rounded half up:
            // 1000 / 400 + 0.5 gives 3. With two or more Z positions, the value is replaced by
            // their spacing divided by RECINTERVAL + 1: (1002 − 1000) / 2 gives 1.
            int pulsePerSlice = (int)((float)reclen / (float)eachBufLength + 0.5);
            if (ZBuf.Length >= 2)
            {
                pulsePerSlice = (int)(((double)ZBuf[1] - (double)ZBuf[0]) / (double)(recinterval + 1));
            }


            int[] zpos_arr;
            int[] cgradient_arr;
            int[] peakpos_recno_arr;
            int[] peakValue_arr;

            afAnalyzer.Analyze(AFBuf, zstart_pulse, reclen, obsoffset, recinterval, avrgnum1, avrgnum2, peaknum, pulsePerSlice, out zpos_arr, out cgradient_arr, out peakpos_recno_arr, out peakValue_arr);

            string xlist = "";
            string ylist = "";

            int n = peakpos_recno_arr.Count();

            for (int i = 0; i < n; i++)
            {
                xlist += peakpos_recno_arr[i].ToString() + ",";
                ylist += peakValue_arr[i].ToString() + ",";
            }

            return new Tuple<string, string>(xlist.Substring(0, xlist.Length - 1), ylist.Substring(0, ylist.Length - 1));
        }

        /// <summary>
        /// Joins the entries as key=value pairs separated by commas, with no trailing comma, e.g.
        /// "AFRESULT=5200,GAIN=3"; an empty dictionary gives an empty string.
        /// </summary>
        private string CaptionDicToString(Dictionary<string, string> dic)
        {
            string answer = "";

            if (dic.Count == 0)
            {
                return answer;
            }

            foreach (var kv in dic)
            {
                answer += (kv.Key.ToString() + "=" + kv.Value.ToString() + ",");
            }

            answer = answer.Substring(0, answer.Length - 1);

            return answer;
        }

        /// <summary>
        /// Joins the integers with commas, e.g. [1000, 1002] gives "1000,1002"; empty input gives
        /// an empty string.
        /// </summary>
        private string ListToString(List<int> data)
        {
            string answer = "";

            if (data.Count == 0)
            {
                return answer;
            }

            foreach (var d in data)
            {
                answer += d.ToString() + ",";
            }

            answer = answer.Substring(0, answer.Length - 1);

            return answer;
        }

        /// <summary>
        /// Takes the current camera from the first channel of the current imaging protocol and the
        /// parameter from the first camera port. It then builds a default channel list, assigns
        /// cameras to it and records each camera setting once per Number. The lists are not
        /// cleared, so entries from an earlier run are kept and new numbers are appended. Single
        /// throws if a setting's Number has no matching port.
        /// </summary>
        private void SetCameraAccessorAndCameraParameter()
        {
            CameraSetting camerasetting = AppModel.CurrentInstance.Experiment.CurrentImagingProtocol.ChannelList.First().CameraSetting;
            Camera = camerasetting.Camera;
            CameraParameter = this.EquipmentConfiguration.CameraPortInfos[0].CameraParameter;

            ChannelList chlist = AppModel.CurrentInstance.CreateDefaultChannelList(ViewModels.MainViewModel.Current.EquipmentProvider);
            CameraAssignManager.Current.AssignCameraToEachChannel(chlist);

            foreach (var eachch in chlist)
            {
                var item = eachch.CameraSetting;

                var ans1 = CameraSettingList.FirstOrDefault(item2 => item2.Number == item.Number);
                if (ans1 == null)
                {
                    CameraSettingList.Add(item);
                }

                var ans2 = EquipmentConfiguration.CameraPortInfos.Single(item2 => item2.Number == item.Number).CameraParameter;
                if (!CameraParameterList.Contains(ans2))
                {
                    CameraParameterList.Add(ans2);
                }

            }
        }

        /// <summary>
        /// Selects the 10x dry fluorescence lens, switches to the center slide jig with AF off,
        /// focuses with a sample Z search, captures a 3 × 3 tile set and saves it stitched into one
        /// 8-bit JPEG. Afterwards the jig, AF, lens and channel are restored and Z is moved to
        /// WATER_IN.
        /// </summary>
        private MapImageDiagnosisList GetMapImage(string saveFolder)
        {
            var list = new MapImageDiagnosisList();

            ObjectiveLensViewModel lens_10x = ViewModels.MainViewModel.Current.MeasurementViewModel.ObjectiveLenses.First(lens => (int)lens.Magnification == 10 && lens.Immersion == ImmersionType.Dry && lens.Source.IsLongLens == false && lens.Purpose == PurposeType.Fluor);

            Application.Current.Dispatcher.Invoke(new Action(() => { ViewModels.MainViewModel.Current.MeasurementViewModel.SelectObjectiveLens(lens_10x.Source, true); }));

            Channel originalSelectedChannel = ViewModels.MainViewModel.Current.MeasurementSetting.SelectedChannel;
            DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.WATER_IN);

            SetAFOffAndChangeCenterSlideZigAttachment();

            SampleSearchForMapImage();

            int filterwheelindex = 0;
            int imgeWidthMargin = 0;
            string cameraname = string.Empty;
            int cameraMarginX;
            int cameraMarginY;

            var mapYCVImages = GetMapImageCore(imgeWidthMargin, out filterwheelindex, out cameraname, out cameraMarginX, out cameraMarginY);

            // The file name carries the camera caption: caption "Camera2" gives
            // "Map_Camera2_Tile.jpg".
            string tiff_filename = "Map_Camera1_Tile.jpg".Replace("Camera1", cameraname);
            string tiff_savefullpath = Path.Combine(saveFolder, tiff_filename);

            // Pixels to crop from each tile edge: the width margin (0 here) plus the mean of the
            // camera's X and Y margins, e.g. margins of 24 and 24 give 24.
            int overlapPixel = imgeWidthMargin + (cameraMarginX + cameraMarginY) / 2;

            int additionalThreshold;
            int contrastEnchanceMax;
            MakeTileImage(mapYCVImages, tiff_savefullpath, out additionalThreshold, out contrastEnchanceMax, overlapPixel);

            int calculationThreshold = 5000;
            var ratios = CalcOverlapRatio(mapYCVImages, overlapPixel, calculationThreshold);

            MapImageDiagnosis eachdata = new MapImageDiagnosis
            {
                Number = 1,
                Name = string.Format("Camera{0}", filterwheelindex),
                Caption = string.Format("Camera{0}", filterwheelindex),
                CameraNumber = filterwheelindex,
                CameraName = cameraname,
                TileFileName8bit = tiff_filename,
                TileImageContrastInfo = new ContrastInfo { Max = contrastEnchanceMax, Min = additionalThreshold }
            };

            ViewModels.MainViewModel.Current.MeasurementSetting.SelectedChannel = originalSelectedChannel;

            Application.Current.Dispatcher.Invoke(new Action(() => { UIThreadUtil.DoEvents(); }));
            SetAFAndChangeSelfDishZigAttachment();
            DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.WATER_IN);

            list.Add(eachdata);
            return list;
        }

        /// <summary>
        /// On the UI thread, switches AF off in the view, marks the AF unit as absent, changes the
        /// jig mode to center slide and refreshes the equipment status. It then processes pending
        /// UI work and waits 3 s before returning.
        /// </summary>
        private void SetAFOffAndChangeCenterSlideZigAttachment()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ViewModels.MainViewModel.Current.AutofocusConditionViewModel.UseAF = false;
                EquipmentConfiguration.OptionUnitsICM.IsAutoFocusUnit = false;
                ViewModels.MainViewModel.Current.MenuCommands.JigModeChangeCommand.Execute(JigModeType.Center_Slide);
                if (ViewModels.MainViewModel.Current.EquipmentStatusViewModel.GetEquipmentStasutCommand_CanExecute(null))
                {
                    ViewModels.MainViewModel.Current.EquipmentStatusViewModel.GetEquipmentStasutCommand_Execute(null);
                }
            }));
            Application.Current.Dispatcher.Invoke(new Action(() => { UIThreadUtil.DoEvents(); }));
            Thread.Sleep(3000);
        }

        /// <summary>
        /// Selects the first channel that uses bright field through the CSU; the selection is left
        /// unchanged if there is none.
        /// </summary>
        private static void SetSelectedChannelToBrightFieldConfocal()
        {
            foreach (var eachCh in ViewModels.MainViewModel.Current.MeasurementSetting.Source.ImagingProtocol.ChannelList)
            {
                if (eachCh.Method == MethodType.BrightField && eachCh.UseCSU)
                {
                    ViewModels.MainViewModel.Current.MeasurementSetting.SelectedChannel = eachCh;
                    break;
                }
            }
        }

        /// <summary>
        /// Picks the first 488 nm confocal channel with BP525/50. Execute has already checked that
        /// one exists, and nothing changes if none is found.
        /// </summary>
        private static void SetSelectedChannelToSelfDiagnosisTargetChannell()
        {
            var channel = ViewModels.MainViewModel.Current.MeasurementSetting.Source.ImagingProtocol.ChannelList.FirstOrDefault(c => c.Method == MethodType.ConfocalFluorescence && c.LightSource.WaveLength == 488 && c.Emission.Name == "BP525/50");
            if (channel != null)
            {
                ViewModels.MainViewModel.Current.MeasurementSetting.SelectedChannel = channel;
            }
        }
        /// <summary>
        /// Focuses on the sample for the map and reticle images. The Z search command runs on the
        /// UI thread and signals WaitHandleForBatch when its batch ends. An exception, or a false
        /// CanExecute, is carried out of the dispatcher call and rethrown on the worker before the
        /// wait, so the worker never waits on a search that did not start. Afterwards the center is
        /// set from the search, the Z auto preview mode keeps its earlier value, and after 5 s the
        /// viewer models are reset.
        /// </summary>
        private static void SampleSearchForMapImage()
        {
            SetSelectedChannelToBrightFieldConfocal();

            Exception ex = null;
            SampleZSearchCommand sampleZSearchCommand = ViewModels.MainViewModel.Current.MainCommands.SampleZSearchCommand;
            // The using block disposes the handle; the property is set to null afterwards so the
            // command no longer holds it.
            using (sampleZSearchCommand.WaitHandleForBatch = new AutoResetEvent(false))
            {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    try
                    {
                        if (sampleZSearchCommand.CanExecute(null))
                        {
                            sampleZSearchCommand.Execute(null);
                        }
                        else
                        {
                            ex = new Exception("Self-Diagnosis Error, sample Z search cannot be executed.");
                        }
                    }
                    catch (Exception e)
                    {
                        ex = e;
                    }
                }));

                if (ex != null)
                {
                    throw ex;
                }
                sampleZSearchCommand.WaitHandleForBatch.WaitOne();
            }
            sampleZSearchCommand.WaitHandleForBatch = null;

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                bool onZAutoPreview = ViewModels.MainViewModel.Current.ZRangeViewModel.IsOnZAutoPreviewMode;
                ViewModels.MainViewModel.Current.MainCommands.SetSampleZSearchedCenterCommand.Execute(null);
                ViewModels.MainViewModel.Current.ZRangeViewModel.IsOnZAutoPreviewMode = onZAutoPreview;
            }));

            Thread.Sleep(5000);
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ViewModels.MainViewModel.Current.ViewerViewModel.ResetModels();
                UIThreadUtil.DoEvents();
            }));
        }

        /// <summary>
        /// Chooses the light source by attachment: the center slide jig uses the 488 nm laser and
        /// its emission filter's wheel index, and the CQV jig uses the lamp and the through filter.
        /// That index serves as the camera number. Nine fields are laid out row by row from the top
        /// left, one camera frame apart, and the action sequence is executed before each 50 ms
        /// capture.
        /// </summary>
        private List<YCVImage> GetMapImageCore(int overlapPixel, out int fillterwheelindex, out string cameraname, out int cameraMarginX, out int cameraMarginY)
        {
            Area mapArea = ViewModels.MainViewModel.Current.MeasurementViewModel.BroadRangePreviewArea.Clone() as Area;
            mapArea.Fields.Clear();

            Laser laser = null;
            Lamp lamp = null;

            fillterwheelindex = 0;

            if (ViewModels.MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment.ID == AdditionalAttachment.ID_Center_Slide_Jig)
            {
                laser = EquipmentConfiguration.LightSourceList.Single(l => (l is Laser) && (l as Laser).WaveLength == 488) as Laser;
                fillterwheelindex = EquipmentConfiguration.EmissionFilters.Single(item => item.Name == filterDic[laser.WaveLength]).FilterWheelIndex;
            }
            else if (ViewModels.MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment.ID == AdditionalAttachment.ID_Center_Slide_Jig_CQV)
            {
                lamp = EquipmentConfiguration.LightSourceList.Single(l => (l is Lamp) && (l as Lamp).Name == "Lamp") as Lamp;
                fillterwheelindex = GetBrightFieldEmissionFilter().FilterWheelIndex;
            }

            int cameranum = fillterwheelindex;
            CameraSetting camerasetting = CameraSettingList.First(item => item.Number == cameranum);
            Camera = camerasetting.Camera;
            cameraname = camerasetting.Caption;
            CameraParameter = EquipmentConfiguration.CameraPortInfos.Single(item => item.Number == camerasetting.Number).CameraParameter;

            // Field spacing in sample micrometres is cell size × (sensor pixels − overlap) ÷
            // (objective magnification × magnification ratio), e.g. 6.5 µm × 2048 ÷ (10 × 1) =
            // 1331.2 µm.
            decimal width_magin = (Camera.HorizonalCellSize_um * (Camera.DeviceEffectiveHorizontalPixels_pixel - overlapPixel));
            decimal height_magin = (Camera.VerticalCellSize_um * (Camera.DeviceEffectiveVerticalPixels_pixel - overlapPixel));

            decimal toggle_width = (width_magin / (ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Magnification * ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentMagnificationRatio.Coefficient));
            decimal toggle_height = (height_magin / (ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Magnification * ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentMagnificationRatio.Coefficient));

            // Half the difference between the device and effective pixel counts, e.g. (2048 −
            // 2000) / 2 = 24 pixels on each side.
            cameraMarginX = (Camera.DeviceEffectiveHorizontalPixels_pixel - Camera.EffectiveHorizontalPixels_pixel) / 2;
            cameraMarginY = (Camera.DeviceEffectiveVerticalPixels_pixel - Camera.EffectiveVerticalPixels_pixel) / 2;

            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    // col 0..2 gives X steps of −1, 0 and +1, and row 0..2 gives Y steps of +1, 0
                    // and −1, so the list runs top-left, top-center, top-right, then the middle
                    // row and then the bottom row; MakeTileImage and CalcOverlapRatio rely on this
                    // order.
                    Field aroundField = new Field
                    {
                        X = (-1 + col) * toggle_width,
                        Y = (1 - row) * toggle_height,
                        BottomOffset = mapArea.ZBottomOffset
                    };
                    mapArea.Fields.Add(aroundField);
                }
            }
            ActionComposite composite = ViewModels.MainViewModel.Current.MainCommands.ActionListMaker.MakeSequenceSelfDiagnosisForMapImage(mapArea);

            List<YCVImage> mapYCVImages = new List<YCVImage>();

            for (int i = 0; i < 9; i++)
            {
                YCVImage eachImage = null;

                // The composite built from mapArea is executed once before each of the nine
                // captures.
                composite.Exec();

                string dmname = string.Empty;
                // If the attachment matched neither jig, both light sources are null and a null
                // image is added to the list.
                if (laser != null)
                {
                    eachImage = AcqireLaserImage(laser, 50, out fillterwheelindex, out dmname);
                }
                else if (lamp != null)
                {
                    eachImage = AcqireLampImage(50, out fillterwheelindex, out dmname);
                }

                mapYCVImages.Add(eachImage);
            }

            return mapYCVImages;
        }

        /// <summary>
        /// Among the filters named "Through", the one with the highest wheel index is used; First
        /// throws if there is none.
        /// </summary>
        private EmissionFilter GetBrightFieldEmissionFilter()
        {
            return EquipmentConfiguration.EmissionFilters.Where(filter => filter.Name == filterDic[0]).OrderByDescending(filter => filter.FilterWheelIndex).First();
        }

        /// <summary>
        /// Reverses SetAFOffAndChangeCenterSlideZigAttachment on the UI thread: sets left dish jig
        /// mode, refreshes the status, and restores the AF flags, dish info and objective lens
        /// captured at the start of ExecuteBase. It then processes pending UI work.
        /// </summary>
        private void SetAFAndChangeSelfDishZigAttachment()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ViewModels.MainViewModel.Current.MenuCommands.JigModeChangeCommand.Execute(JigModeType.Left_Dish);
                if (ViewModels.MainViewModel.Current.EquipmentStatusViewModel.GetEquipmentStasutCommand_CanExecute(null))
                {
                    ViewModels.MainViewModel.Current.EquipmentStatusViewModel.GetEquipmentStasutCommand_Execute(null);
                }
                ViewModels.MainViewModel.Current.AutofocusConditionViewModel.UseAF = previousUseAF;
                EquipmentConfiguration.OptionUnitsICM.IsAutoFocusUnit = previousAFUnitMount;
                ViewModels.MainViewModel.Current.SampleContainerImfomationViewModel.DishInfoViewModel = previousDishInfoViewModel;
                if (previousObjectiveLensViewModel != null)
                {
                    ViewModels.MainViewModel.Current.MeasurementViewModel.SelectObjectiveLens(previousObjectiveLensViewModel.Source, true);
                }
            }));

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UIThreadUtil.DoEvents();
            }));
        }

        /// <summary>
        /// Moves the stage and Z to fixed positions, then takes a long exposure for each laser
        /// through that laser's emission filter: 10 s, or 50 ms with the dummy device. Finally, if
        /// exactly one lamp exists, it takes one 100 ms lamp image through the through filter. Each
        /// image is saved as an LZW TIFF plus a contrast-stretched 8-bit JPEG, and rows are
        /// numbered from 1 in that order.
        /// </summary>
        private DustImageDiagnosisList GetDustImage(string saveFolder)
        {
            var list = new DustImageDiagnosisList();

            DeviceManager.DeviceStage.SetMove(0, 110377, 200538);
            DeviceManager.DeviceZMotor.SetMove(231000);

            var lasers = EquipmentConfiguration.LightSourceList.Where(l => l.ToLightSourceParameter().Type == LightSourceType.Laser);

            int number = 1;
            foreach (var l in lasers)
            {
                int exposure_ms = (UseDummySerialDevice) ? 50 : 10000;
                int fillterwheelindex = 0;
                YCVImage laserimage = AcqireLaserImage(l as Laser, exposure_ms, out fillterwheelindex, out string dmname);

                // Slashes are removed so the names can be used in file names, e.g. BP525/50
                // becomes BP52550.
                string ln = (l as Laser).Name.ToString().Replace("/", "");

                string cn = EquipmentConfiguration.CameraPortInfos.Single(item => item.Number == fillterwheelindex).CameraParameter.Camera.Name.ToString();

                string fn = "LaserDust_" + ln + "_" + dmname.Replace("/", "") + "_" + cn + "_Camera" + fillterwheelindex.ToString() + ".tif";
                string fullfilename = Path.Combine(saveFolder, fn);

                YCVImageWriter.SaveTiffImage(laserimage, fullfilename, null, TiffCompressOption.Lzw);

                string fn_8bit = "LaserDust_" + ln + "_" + dmname.Replace("/", "") + "_" + cn + "_Camera" + fillterwheelindex.ToString() + "_8bit" + ".jpg";
                string fullfilename_8bit = Path.Combine(saveFolder, fn_8bit);

                int imagemin = 0;
                int imagemax = 0;
                CalcContrast(laserimage.data, out imagemin, out imagemax);
                // The display maximum is placed halfway between the image minimum and maximum,
                // e.g. min 100 and max 4100 give 2100.
                imagemax = (int)((imagemax - imagemin) * 0.5 + imagemin);

                SaveGrayScaledJpg(laserimage.Data, laserimage.Width, laserimage.Height, imagemin, imagemax, fullfilename_8bit);

                DustImageDiagnosis eachdata = new DustImageDiagnosis();

                eachdata.Number = number;
                eachdata.Name = number.ToString() + "_" + filterDic[(l as Laser).WaveLength];
                eachdata.Caption = number.ToString() + "_" + filterDic[(l as Laser).WaveLength];
                eachdata.CameraNumber = fillterwheelindex;
                eachdata.CameraName = cn;
                eachdata.LaserName = l.Name;
                eachdata.DichroicMirrorName = string.Empty;
                eachdata.FilterName = filterDic[(l as Laser).WaveLength];
                eachdata.Description = "";
                eachdata.FileName = fn;
                eachdata.FileName8bit = fn_8bit;
                eachdata.ContrastInfo = new ContrastInfo { Max = imagemax, Min = imagemin };
                list.Add(eachdata);
                number++;
            }
            // SingleOrDefault throws when more than one lamp is configured; with no lamp the
            // bright-field image is skipped.
            if (EquipmentConfiguration.LightSourceList.SingleOrDefault(item => item.ToLightSourceParameter().Type == LightSourceType.Lamp) != null)
            {
                int lampexposure_ms = 100;
                int filterThroughIndex = 0;
                YCVImage lampimage = AcqireLampImage(lampexposure_ms, out filterThroughIndex, out string dmname);

                string cn = EquipmentConfiguration.CameraPortInfos.Single(item => item.Number == filterThroughIndex).CameraParameter.Camera.Name.ToString();

                string fn = "BrightFieldDust_" + cn + "_Camera" + filterThroughIndex.ToString() + ".tif";
                string fullfilename = Path.Combine(saveFolder, fn);

                YCVImageWriter.SaveTiffImage(lampimage, fullfilename, null, TiffCompressOption.Lzw);

                int imagemin = 0;
                int imagemax = 0;
                CalcContrast(lampimage.data, out imagemin, out imagemax);
                // Lamp images use 90 % of the range instead, e.g. min 100 and max 4100 give 3700.
                imagemax = (int)((imagemax - imagemin) * 0.9 + imagemin);

                string fn_8bit = "BrightFieldDust_" + cn + "_Camera" + filterThroughIndex.ToString() + "_8bit" + ".jpg";
                string fullfilename_8bit = Path.Combine(saveFolder, fn_8bit);

                SaveGrayScaledJpg(lampimage.Data, lampimage.Width, lampimage.Height, imagemin, imagemax, fullfilename_8bit);

                DustImageDiagnosis eachdata = new DustImageDiagnosis();

                eachdata.Number = number;
                eachdata.Name = number.ToString() + "_" + "Through";
                eachdata.Caption = number.ToString() + "_" + "Through";
                eachdata.CameraNumber = filterThroughIndex;
                eachdata.CameraName = cn;
                eachdata.LaserName = "Lamp";
                eachdata.DichroicMirrorName = string.Empty;
                eachdata.FilterName = "Through";
                eachdata.Description = "";
                eachdata.FileName = fn;
                eachdata.FileName8bit = fn_8bit;
                eachdata.ContrastInfo = new ContrastInfo { Max = imagemax, Min = imagemin };
                list.Add(eachdata);

            }
            return list;
        }

        /// <summary>
        /// Turns the laser on through its emission filter, captures, then turns it off; the filter
        /// wheel index doubles as the camera number for AcquireOnly.
        /// </summary>
        private YCVImage AcqireLaserImage(Laser laser, int exposure_ms, out int fillterwheelindex, out string dmname)
        {
            OnLaser(laser, out fillterwheelindex, out dmname);

            YCVImage answer = AcquireOnly(exposure_ms, fillterwheelindex);

            OffLaser(laser);

            return answer;
        }

        private YCVImage AcqireLampImage(int exposure_ms, out int filterThroughIndex, out string dmname)
        {
            OnBrightField(out filterThroughIndex, out dmname);

            var answer = AcquireOnly(exposure_ms, filterThroughIndex);

            OffBrightField();

            return answer;
        }

        /// <summary>
        /// Captures one frame with the current Camera after switching bright field on at the
        /// through position of the given camera's filter wheel channel. CameraParameter is replaced
        /// by the given setting's port parameter, which then supplies the rotation. Camera must
        /// already be set by the caller, as AcquireLampImageByAnotherCamera does.
        /// </summary>
        private YCVImage AcquireLampImage(int msExposure, CameraSetting cameraSetting)
        {
            CameraParameter cp = this.EquipmentConfiguration.CameraPortInfos.Single(item => item.Number == cameraSetting.Number).CameraParameter;
            OnBrightField(cp.CameraPosition.Position);
            CameraParameter = cp;
            
            System.Drawing.RotateFlipType rotationimageType = CameraParameter.ImageRotation.ToRotateFlipType();

            Camera.IProperty.CaptureIdleEvent.WaitOne();
            // Exposure is passed in microseconds, ms × 1000, so 8000 ms becomes 8000000.
            Camera.IFunction.SetParameter(Convert.ToUInt32(msExposure * 1000), 0, 1, ECameraAcquireMode.Normal, null, null);
            Camera.IFunction.CaptureStart(1);
            Camera.IProperty.ExposureFinishEvent.WaitOne();
            WaitHandle.WaitAny(Camera.IProperty.ImageBuffer.SyncEvents.AutoEventArray);
            YCVImage image = Camera.IProperty.ImageBuffer.GetImage();
            Camera.IProperty.ImageBuffer.Clear();
            image.RotateFlip(rotationimageType);

            OffBrightField();

            return image;
        }

        /// <summary>
        /// Picks the camera whose setting Number equals the index, waits until it is idle, sets the
        /// exposure and captures one frame. It waits for the end of the exposure and for a buffer
        /// event, takes the image and clears the buffer, then rotates the image per the camera
        /// parameter. Camera and CameraParameter are left pointing at this camera.
        /// </summary>
        private YCVImage AcquireOnly(int msExposure, int fillterwheelindex = 1, int binning = 1)
        {
            CameraSetting camerasetting = CameraSettingList.Single(item => item.Number == fillterwheelindex);
            Camera = camerasetting.Camera;
            
            CameraParameter cp = EquipmentConfiguration.CameraPortInfos.Single(item => item.Number == camerasetting.Number).CameraParameter;

            CameraParameter = cp;

            System.Drawing.RotateFlipType rotationimageType = CameraParameter.ImageRotation.ToRotateFlipType();
            Camera.IProperty.CaptureIdleEvent.WaitOne();
            Camera.IFunction.SetParameter(Convert.ToUInt32(msExposure * 1000), 0, 1, ECameraAcquireMode.Normal, null, null);
            Camera.IFunction.CaptureStart(1);
            Camera.IProperty.ExposureFinishEvent.WaitOne();
            WaitHandle.WaitAny(Camera.IProperty.ImageBuffer.SyncEvents.AutoEventArray);
            YCVImage image = Camera.IProperty.ImageBuffer.GetImage();
            Camera.IProperty.ImageBuffer.Clear();
            image.RotateFlip(rotationimageType);
            return image;
        }

        /// <summary>
        /// Looks up the emission filter named for the laser's wavelength and moves that filter
        /// wheel to its position; the returned dmname is the filter name. It then drives the laser
        /// at 100 % and turns its power on.
        /// </summary>
        private void OnLaser(Laser laser, out int fillterwheelindex, out string dmname)
        {
            var position = EquipmentConfiguration.EmissionFilters.First(item => item.Name == filterDic[laser.WaveLength]).FilterWheelPosition;
            fillterwheelindex = EquipmentConfiguration.EmissionFilters.First(item => item.Name == filterDic[laser.WaveLength]).FilterWheelIndex;

            dmname = EquipmentConfiguration.EmissionFilters.First(item => item.Name == filterDic[laser.WaveLength]).Name;

            ExtendedDeviceManager.DeviceFWExtended.SetPos((IFilterWheelCH)fillterwheelindex, position);
            DeviceManager.DeviceBeam.SetIntensity(laser.LightSourceIndex, 100);
            DeviceManager.DeviceBeam.SetPower(laser.LightSourceIndex, 1);
        }

        private void OffLaser(Laser laser)
        {
            DeviceManager.DeviceBeam.SetIntensity(laser.LightSourceIndex, 0);
            DeviceManager.DeviceBeam.SetPower(laser.LightSourceIndex, 0);
        }

        private void OnBrightField(out int filterThroughIndex, out string dmname)
        {
            var emissionFilter = GetBrightFieldEmissionFilter();
            filterThroughIndex = emissionFilter.FilterWheelIndex;
            dmname = emissionFilter.Name;

            ExtendedDeviceManager.DeviceFWExtended.SetPos((IFilterWheelCH)filterThroughIndex, emissionFilter.FilterWheelPosition);

            DeviceManager.DeviceBF.SetIntensity(100);
            DeviceManager.DeviceBF.SetPower(1);
        }

        /// <summary>
        /// Uses the fixed through position on the channel given by the camera position instead of
        /// looking up the filter.
        /// </summary>
        private void OnBrightField(int cameraPosition)
        {
            ExtendedDeviceManager.DeviceFWExtended.SetPos((IFilterWheelCH)cameraPosition, _filterThroughPosition);

            DeviceManager.DeviceBF.SetIntensity(100);
            DeviceManager.DeviceBF.SetPower(1);
        }

        private void OffBrightField()
        {
            DeviceManager.DeviceBF.SetIntensity(0);
            DeviceManager.DeviceBF.SetPower(0);
        }


        #endregion

        /// <summary>
        /// The minimum and maximum come from the histogram built over the 16-bit data.
        /// </summary>
        public static void CalcContrast(ushort[] data, out int min, out int max)
        {
            var histogram = ImageHistogramMaker.CreateHistogram(data);
            min = histogram.Min;
            max = histogram.Max;
        }

        public static void SaveGrayScaledTiff(ushort[] data, int width, int height, int min, int max, string filePath)
        {
            var result = SaveGrayScaledBitmapBase(data, width, height, min, max);

            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                TiffBitmapEncoder encoder = new TiffBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(result));
                encoder.Save(fs);
            }
        }
        public static void SaveGrayScaledJpg(ushort[] data, int width, int height, int min, int max, string filePath)
        {
            var result = SaveGrayScaledBitmapBase(data, width, height, min, max);

            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(result));
                encoder.Save(fs);
            }
        }

        /// <summary>
        /// Maps 16-bit pixels to 8-bit through a lookup table spanning min..max, then wraps them as
        /// a Gray8 bitmap at 96 dpi; the stride is one byte per pixel, so width 2000 gives 2000.
        /// </summary>
        private static BitmapSource SaveGrayScaledBitmapBase(ushort[] data, int width, int height, int min, int max)
        {
            byte[] lut = null;

            int bitPerPixel = PixelFormats.Gray16.BitsPerPixel;
            new Gray8LUTMaker(bitPerPixel).GenLUT(ref lut, min, max);

            PixelFormat pixelFormat = PixelFormats.Gray8;
            int stride = width * pixelFormat.BitsPerPixel / 8;
            int dpi = 96;

            byte[] destination = ContrastEnhancer.Gray16ToGray8(data, lut);
            var bitmapSource = BitmapSource.Create(width, height, dpi, dpi, pixelFormat, null, destination, stride);
            return bitmapSource;
        }

        /// <summary>
        /// Crops overlapPixel from each edge of the nine tiles and places them in a 3 × 3 grid in
        /// list order, tile i at column i % 3 and row i / 3. The result is contrast-stretched over
        /// its own min and max and saved as JPEG, and those two values are returned. Expects
        /// exactly nine tiles of equal size.
        /// </summary>
        public static void MakeTileImage(List<YCVImage> mapYCVImages, string savePath, out int contrastMin, out int contrastMax, int overlapPixel)
        {
            YCVImage image1 = CreateStichImage(mapYCVImages[0], overlapPixel);
            YCVImage image2 = CreateStichImage(mapYCVImages[1], overlapPixel);
            YCVImage image3 = CreateStichImage(mapYCVImages[2], overlapPixel);
            YCVImage image4 = CreateStichImage(mapYCVImages[3], overlapPixel);
            YCVImage image5 = CreateStichImage(mapYCVImages[4], overlapPixel);
            YCVImage image6 = CreateStichImage(mapYCVImages[5], overlapPixel);
            YCVImage image7 = CreateStichImage(mapYCVImages[6], overlapPixel);
            YCVImage image8 = CreateStichImage(mapYCVImages[7], overlapPixel);
            YCVImage image9 = CreateStichImage(mapYCVImages[8], overlapPixel);

            int widthQuarter = image1.Width;
            int heightQuarter = image1.Height;

            int imageWidth = image1.Width * 3;
            int imageHeight = image1.Height * 3;

            YCVImage imageAsStich = new YCVImage(imageWidth, imageHeight);
            ClipPast(image1, imageAsStich, 0, 0, 0, 0, widthQuarter, heightQuarter);
            ClipPast(image2, imageAsStich, 0, 0, widthQuarter, 0, widthQuarter, heightQuarter);
            ClipPast(image3, imageAsStich, 0, 0, widthQuarter * 2, 0, widthQuarter, heightQuarter);
            ClipPast(image4, imageAsStich, 0, 0, 0, heightQuarter, widthQuarter, heightQuarter);
            ClipPast(image5, imageAsStich, 0, 0, widthQuarter, heightQuarter, widthQuarter, heightQuarter);
            ClipPast(image6, imageAsStich, 0, 0, widthQuarter * 2, heightQuarter, widthQuarter, heightQuarter);
            ClipPast(image7, imageAsStich, 0, 0, 0, heightQuarter * 2, widthQuarter, heightQuarter);
            ClipPast(image8, imageAsStich, 0, 0, widthQuarter, heightQuarter * 2, widthQuarter, heightQuarter);
            ClipPast(image9, imageAsStich, 0, 0, widthQuarter * 2, heightQuarter * 2, widthQuarter, heightQuarter);

            CalcContrast(imageAsStich.data, out contrastMin, out contrastMax);

            SaveGrayScaledJpg(imageAsStich.Data, imageAsStich.Width, imageAsStich.Height, contrastMin, contrastMax, savePath);
        }

        /// <summary>
        /// Copies the inner rectangle: a 2048-wide image with overlap 24 gives width 2048 − 48 =
        /// 2000, taken from columns 24 to 2023.
        /// </summary>
        private static YCVImage CreateStichImage(YCVImage img, int overlapPixel)
        {
            int clipWidth = img.Width - (2 * overlapPixel);
            int clipHeight = img.Height - (2 * overlapPixel);
            int widthEnd = img.Width;
            int heightEnd = img.Height;

            YCVImage clipImage = new YCVImage(clipWidth, clipHeight);

            for (int row = 0; row < clipHeight; row++)
            {
                for (int col = 0; col < clipWidth; col++)
                {
                    int originalX = overlapPixel + col;
                    int originalY = overlapPixel + row;
                    ushort value = img.data[originalY * widthEnd + originalX];
                    clipImage.data[row * clipWidth + col] = value;
                }
            }
            return clipImage;
        }

        /// <summary>
        /// Loads nine TIFFs in tile order, top-left to bottom-right as the image1..image9 captions
        /// show, and crops their overlaps. For each adjacent pair it copies small strips, taken
        /// where dark lines cross the seam, into a thumbnail sheet. The sheet is enlarged six
        /// times, contrast-stretched and saved as TIFF, and the seam positions are returned sorted.
        /// </summary>
        public static ThumbnailPositionList ClipThumbnailImage(List<string> filePaths, string savePath, out int contrastMin, out int contrastMax, int overlapPixel)
        {
            YCVImage img_T = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(filePaths[0]));
            YCVImage img_TC = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(filePaths[1]));
            YCVImage img_TBC = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(filePaths[2]));
            YCVImage img_C = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(filePaths[3]));
            YCVImage img_ = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(filePaths[4]));
            YCVImage img_BC = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(filePaths[5]));
            YCVImage img_B = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(filePaths[6]));
            YCVImage img_BCB = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(filePaths[7]));
            YCVImage img_CB = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(filePaths[8]));

            YCVImage img_ClipT = CreateStichImage(img_T, overlapPixel);
            YCVImage img_ClipTC = CreateStichImage(img_TC, overlapPixel);
            YCVImage img_ClipTBC = CreateStichImage(img_TBC, overlapPixel);
            YCVImage img_ClipC = CreateStichImage(img_C, overlapPixel);
            YCVImage img_Clip = CreateStichImage(img_, overlapPixel);
            YCVImage img_ClipBC = CreateStichImage(img_BC, overlapPixel);
            YCVImage img_ClipB = CreateStichImage(img_B, overlapPixel);
            YCVImage img_ClipBCB = CreateStichImage(img_BCB, overlapPixel);
            YCVImage img_ClipCB = CreateStichImage(img_CB, overlapPixel);

            int imageWidth = img_ClipT.Width;
            int imageHeight = img_ClipT.Height;

            // With base_param 40, strips are 40 pixels deep and cells 80 pixels wide. The
            // cross-point search starts at a level of 60 dark pixels out of 80 and lowers it until
            // at least 6 runs appear, and kept points must have neighbours more than 200 pixels
            // apart.
            int base_param = 40;
            int base_thresh = 5000;
            int base_crossThreshold = (int)(base_param * 1.5);
            int base_findCount = 5;
            int base_distanceThreshold = 200;

            // A sheet of 80-pixel cells, 5 wide and 4 high, gives 400 × 320 pixels, later scaled
            // by 6 to 2400 × 1920.
            int tiff_width = base_param * 2 * 5;
            int tiff_heigh = base_param * 2 * 4;

            YCVImage imageAsThumbnail = new YCVImage(tiff_width, tiff_heigh);

            #region ClipImage TB

            ThumbnailPositionList answerTB;
            {
                ThumbnailPositionList list1 = ClipTileImageTopBottomBase(
                    img_ClipT, img_ClipC, imageAsThumbnail, "image1-4",
                    imageWidth, imageHeight, base_param, base_thresh, base_crossThreshold, base_findCount, base_distanceThreshold,
                    new List<int> { 1 }, new List<int> { 2 }, false, false, true);

                ThumbnailPositionList list2 = ClipTileImageTopBottomBase(
                    img_ClipTC, img_Clip, imageAsThumbnail, "image2-5",
                    imageWidth, imageHeight, base_param, base_thresh, base_crossThreshold, base_findCount, base_distanceThreshold,
                    new List<int> { 2, 3, 4 }, new List<int> { 1, 1, 2 }, true, true, true);

                ThumbnailPositionList list3 = ClipTileImageTopBottomBase(
                    img_ClipTBC, img_ClipBC, imageAsThumbnail, "image3-6",
                    imageWidth, imageHeight, base_param, base_thresh, base_crossThreshold, base_findCount, base_distanceThreshold,
                    new List<int> { 5 }, new List<int> { 1 }, true, false, false);

                ThumbnailPositionList list4 = ClipTileImageTopBottomBase(
                    img_ClipC, img_ClipB, imageAsThumbnail, "image4-7",
                    imageWidth, imageHeight, base_param, base_thresh, base_crossThreshold, base_findCount, base_distanceThreshold,
                    new List<int> { 1 }, new List<int> { 4 }, false, false, true);

                ThumbnailPositionList list5 = ClipTileImageTopBottomBase(
                    img_Clip, img_ClipBCB, imageAsThumbnail, "image5-8",
                    imageWidth, imageHeight, base_param, base_thresh, base_crossThreshold, base_findCount, base_distanceThreshold,
                    new List<int> { 2, 3, 4 }, new List<int> { 3, 4, 4 }, true, true, true);

                ThumbnailPositionList list6 = ClipTileImageTopBottomBase(
                    img_ClipBC, img_ClipCB, imageAsThumbnail, "image6-9",
                    imageWidth, imageHeight, base_param, base_thresh, base_crossThreshold, base_findCount, base_distanceThreshold,
                    new List<int> { 5 }, new List<int> { 3 }, true, false, false);

                answerTB = new ThumbnailPositionList();
                answerTB.AddRange(list1);
                answerTB.AddRange(list2);
                answerTB.AddRange(list3);
                answerTB.AddRange(list4);
                answerTB.AddRange(list5);
                answerTB.AddRange(list6);
            }
            #endregion

            #region ClipImageImage LR
            ThumbnailPositionList answerLR;
            {
                ThumbnailPositionList list1 = ClipTileImageLeftRightBase(
                    img_ClipT, img_ClipTC, imageAsThumbnail, "image1-2",
                    imageWidth, imageHeight, base_param, base_thresh, base_crossThreshold, base_findCount, base_distanceThreshold,
                    new List<int> { 1 }, new List<int> { 1 }, false, false, true);

                ThumbnailPositionList list2 = ClipTileImageLeftRightBase(
                    img_ClipTC, img_ClipTBC, imageAsThumbnail, "image2-3",
                    imageWidth, imageHeight, base_param, base_thresh, base_crossThreshold, base_findCount, base_distanceThreshold,
                    new List<int> { 4 }, new List<int> { 1 }, false, false, true);

                ThumbnailPositionList list3 = ClipTileImageLeftRightBase(
                    img_ClipC, img_Clip, imageAsThumbnail, "image4-5",
                    imageWidth, imageHeight, base_param, base_thresh, base_crossThreshold, base_findCount, base_distanceThreshold,
                    new List<int> { 2, 3, 1 }, new List<int> { 2, 2, 3 }, true, true, true);

                ThumbnailPositionList list4 = ClipTileImageLeftRightBase(
                    img_Clip, img_ClipBC, imageAsThumbnail, "image5-6",
                    imageWidth, imageHeight, base_param, base_thresh, base_crossThreshold, base_findCount, base_distanceThreshold,
                    new List<int> { 5, 3, 4 }, new List<int> { 2, 3, 3 }, true, true, true);

                ThumbnailPositionList list5 = ClipTileImageLeftRightBase(
                    img_ClipB, img_ClipBCB, imageAsThumbnail, "image7-8",
                    imageWidth, imageHeight, base_param, base_thresh, base_crossThreshold, base_findCount, base_distanceThreshold,
                    new List<int> { 2 }, new List<int> { 4 }, true, false, false);

                ThumbnailPositionList list6 = ClipTileImageLeftRightBase(
                    img_ClipBCB, img_ClipCB, imageAsThumbnail, "image8-9",
                    imageWidth, imageHeight, base_param, base_thresh, base_crossThreshold, base_findCount, base_distanceThreshold,
                    new List<int> { 5 }, new List<int> { 4 }, true, false, false);

                answerLR = new ThumbnailPositionList();
                answerLR.AddRange(list1);
                answerLR.AddRange(list2);
                answerLR.AddRange(list3);
                answerLR.AddRange(list4);
                answerLR.AddRange(list5);
                answerLR.AddRange(list6);
            }

            #endregion

            #region Sort

            var sortedAnswer = new ThumbnailPositionList();
            sortedAnswer.AddRange(answerTB);
            sortedAnswer.AddRange(answerLR);
            // Orders by column first, weighting the column difference by the largest column, then
            // by row. With a largest column of 5, column 2 row 1 against column 1 row 4 gives 5 −
            // 3 = 2, so the first entry sorts after the second.
            sortedAnswer.Sort(new Comparison<ThumbnailPosition>((ThumbnailPosition a, ThumbnailPosition b) =>
            {
                int max = sortedAnswer.Max(c => c.Column);
                return ((a.Column - b.Column) * max) + (a.Row - b.Row);
            }));

            #endregion

            int sheetScale = 6;
            int imageWidthOnSheet = tiff_width * sheetScale;
            int imageHeightOnSheet = tiff_heigh * sheetScale;
            YCVImage imageAsThumbnailOnSheet = new YCVImage(imageWidthOnSheet, imageHeightOnSheet);
            ScaleUpImage(imageAsThumbnail, imageAsThumbnailOnSheet, sheetScale);

            CalcContrast(imageAsThumbnailOnSheet.data, out contrastMin, out contrastMax);

            SaveGrayScaledTiff(imageAsThumbnailOnSheet.data, imageAsThumbnailOnSheet.Width, imageAsThumbnailOnSheet.Height, contrastMin, contrastMax, savePath);

            return sortedAnswer;
        }


        /// <summary>
        /// Counts dark pixels per column over the bottom strip of the upper image and the top strip
        /// of the lower one, and finds runs of dark columns crossing the seam. It keeps up to three
        /// points, chosen near 10 %, 50 % and 90 % of the width, and copies strips around each into
        /// the thumbnail at the given grid cells.
        /// </summary>
        private static ThumbnailPositionList ClipTileImageTopBottomBase(
            YCVImage img_top, YCVImage img_bottom, YCVImage imgThumbnail, string imageNumberCaption,
            int width, int height, int param, int thresh, int crossThreshold, int findCount, int distanceThreshold,
            List<int> columnPastIndexs, List<int> rowPastIndexs,
            bool isLeft = true, bool isCenter = true, bool isRight = true)
        {
            int[] arrayCounter = new int[width];

            // The bottom strip of the top image covers rows height − 1 − param to height − 2, e.g.
            // 1959..1998 for height 2000 and param 40.
            MakeArrayCounterHorizontal(param, thresh, img_top, width, height, arrayCounter, height - 1 - param);
            MakeArrayCounterHorizontal(param, thresh, img_bottom, width, height, arrayCounter, 0);


            List<int> crossPoints = FindCrossPoint(arrayCounter, crossThreshold, findCount);
            List<int> selectedCrossPoint = SelectCrossPoint(crossPoints, width, distanceThreshold, isLeft, isCenter, isRight);

            return ClipTopBottom(img_top, img_bottom, imgThumbnail, imageNumberCaption, rowPastIndexs, columnPastIndexs, selectedCrossPoint, height, param, param * 2);
        }


        /// <summary>
        /// Same as the top-bottom version with rows and columns swapped: it uses the right strip of
        /// the left image and the left strip of the right image.
        /// </summary>
        private static ThumbnailPositionList ClipTileImageLeftRightBase(
            YCVImage imgLeft, YCVImage imgRight, YCVImage imgThumbnail, string imageNumberCaption,
            int width, int height, int param, int thresh, int crossThreshold, int findCount, int distanceThreshold,
            List<int> columnPastIndexs, List<int> rowPastIndexs,
            bool isTop = true, bool isCenter = true, bool isBottom = true)
        {
            int[] arrayCounter = new int[height];

            MakeArrayCounterVertical(param, thresh, imgLeft, width, height, arrayCounter, width - 1 - param);
            MakeArrayCounterVertical(param, thresh, imgRight, width, height, arrayCounter, 0);

            List<int> crossPoints = FindCrossPoint(arrayCounter, crossThreshold, findCount);
            List<int> selectedCrossPoint = SelectCrossPoint(crossPoints, width, distanceThreshold, isTop, isCenter, isBottom);

            return ClipLeftRight(imgLeft, imgRight, imgThumbnail, imageNumberCaption, rowPastIndexs, columnPastIndexs, selectedCrossPoint, width, param, param * 2);
        }

        /// <summary>
        /// For each column, adds 1 for every pixel below thresh in rows offset to offset + param −
        /// 1. It is called twice on one counter, so the values range from 0 to 2 × param.
        /// </summary>
        private static void MakeArrayCounterHorizontal(int param, int thresh, YCVImage img, int width, int height, int[] arrayCounter, int offset)
        {
            for (int row = offset; row < offset + param; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    if (img.Data[row * width + col] < thresh)
                    {
                        arrayCounter[col]++;
                    }
                }
            }
        }

        private static void MakeArrayCounterVertical(int param, int thresh, YCVImage img, int width, int height, int[] arrayCounter, int offset)
        {
            for (int row = 0; row < height; row++)
            {
                for (int col = offset; col < offset + param; col++)
                {
                    if (img.Data[row * width + col] < thresh)
                    {
                        arrayCounter[row]++;
                    }
                }
            }
        }

        /// <summary>
        /// Starts at countMax and lowers the level by one until more than findCount runs of values
        /// above the level are found, then returns each run's midpoint; a run from 100 to 120 gives
        /// 110. A run still open at the end of the array is not counted, and an empty list is
        /// returned if no level works.
        /// </summary>
        private static List<int> FindCrossPoint(int[] arrayCounter, int countMax, int findCount)
        {
            for (int count = countMax; count > 0; count--)
            {
                bool isActive = arrayCounter[0] > count;
                int? startPoint = null;

                var resultDic = new Dictionary<int, int>();

                for (int x = 0; x < arrayCounter.Count(); x++)
                {
                    if (!isActive && (arrayCounter[x] > count))
                    {
                        isActive = true;
                        startPoint = x;
                    }
                    else if (isActive && (arrayCounter[x] <= count))
                    {
                        isActive = false;
                        if (startPoint != null)
                        {
                            resultDic.Add(startPoint.Value, x);
                        }
                        startPoint = null;
                    }
                }

                if (resultDic.Keys.Count > findCount)
                {
                    List<int> answer = new List<int>();
                    foreach (var kv in resultDic)
                    {
                        answer.Add((int)(((double)(kv.Key + kv.Value) / 2.0D)));
                    }
                    return answer;
                }
            }
            return new List<int>();
        }
        /// <summary>
        /// Skips the first and last points and records, for each other point, the gap between its
        /// neighbours and its distance to 10 %, 50 % and 90 % of width. Only points whose neighbour
        /// gap exceeds threshold remain, and from them the closest to each requested target is
        /// taken; with width 2000 the targets are 200, 1000 and 1800. At least one point must
        /// remain, or gTops[0] throws.
        /// </summary>
        public static List<int> SelectCrossPoint(List<int> p, int width, int threshold, bool isLeftOrTop = true, bool isCenter = true, bool isRightOrBottom = true)
        {
            var tops = new List<Tuple<int, int, int, int, int>>(); // X座標、変位幅、幅10％からの差、幅50％からの差、幅90％からの差

            for (int i = 1; i < p.Count - 1; i++)
            {
                int fwidth = p[i + 1] - p[i - 1];

                int widthTop = Math.Abs((int)(width * 0.10) - p[i]);
                int widthCenter = Math.Abs((int)(width * 0.50) - p[i]);
                int widthBottom = Math.Abs((int)(width * 0.90) - p[i]);

                tops.Add(new Tuple<int, int, int, int, int>(p[i], fwidth, widthTop, widthCenter, widthBottom));
            }

            var gTops = tops.Where(item =>
            {
                return (item.Item2 > threshold);
            }).ToList();


            var answer = new List<int>();
            if (isLeftOrTop)
            {
                gTops.Sort(new Comparison<Tuple<int, int, int, int, int>>((a, b) => a.Item3.CompareTo(b.Item3)));
                answer.Add(gTops[0].Item1);
            }
            if (isCenter)
            {
                gTops.Sort(new Comparison<Tuple<int, int, int, int, int>>((a, b) => a.Item4.CompareTo(b.Item4)));
                answer.Add(gTops[0].Item1);
            }
            if (isRightOrBottom)
            {
                gTops.Sort(new Comparison<Tuple<int, int, int, int, int>>((a, b) => a.Item5.CompareTo(b.Item5)));
                answer.Add(gTops[0].Item1);
            }
            return answer;
        }

        /// <summary>
        /// For each cross point, copies a 2·param × param strip centred on it from the top image's
        /// bottom edge into the cell at (column, row), and the matching strip from the bottom
        /// image's top edge half a cell lower. Row 2, column 1 with 80-pixel cells go to (0, 80)
        /// and (0, 120). The row and column lists are read by position, so they need at least as
        /// many entries as there are cross points.
        /// </summary>
        private static ThumbnailPositionList ClipTopBottom(YCVImage img_Top, YCVImage img_Bottom, YCVImage thumbImage, string imageNumberCaption, List<int> rowPastNumbers, List<int> colmunPastNumbers, List<int> selectedCrossPoint, int height, int param, int imageBaseWidth)
        {
            int clipWidth = param * 2, clipHeight = param;
            int counter = 0;
            var answer = new ThumbnailPositionList();
            foreach (int cross in selectedCrossPoint)
            {
                int startX, startY;
                int destX, destY;

                //TOP->Bottom
                startX = cross - param;
                startY = height - 1 - param;
                destX = (colmunPastNumbers[counter] - 1) * imageBaseWidth;
                destY = (rowPastNumbers[counter] - 1) * imageBaseWidth;
                ClipPast(img_Top, thumbImage, startX, startY, destX, destY, clipWidth, clipHeight);

                //Bottom->Center
                startX = cross - param;
                startY = 0;
                destX = (colmunPastNumbers[counter] - 1) * imageBaseWidth;
                destY = (int)((rowPastNumbers[counter] - 1 + 0.5) * imageBaseWidth);

                ClipPast(img_Bottom, thumbImage, startX, startY, destX, destY, clipWidth, clipHeight);

                answer.Add(new ThumbnailPosition { Row = rowPastNumbers[counter], Column = colmunPastNumbers[counter], CoordinateCaption = "X=" + cross.ToString(), ImageNumberCaption = imageNumberCaption });

                counter++;
            }
            return answer;
        }

        /// <summary>
        /// Left-right counterpart: copies param × 2·param strips from the left image's right edge
        /// and the right image's left edge, placing the second strip half a cell to the right.
        /// </summary>
        private static ThumbnailPositionList ClipLeftRight(YCVImage img_Left, YCVImage img_Right, YCVImage thumbImage, string imageNumberCaption, List<int> rowPastNumbers, List<int> colmunPastNumbers, List<int> selectedCrossPoint, int width, int param, int imageBaseWidth)
        {
            int clipWidth = param, clipHeight = param * 2;
            int counter = 0;
            var answer = new ThumbnailPositionList();
            foreach (int cross in selectedCrossPoint)
            {
                int startX, startY;
                int destX, destY;

                //Left->Right
                startX = width - 1 - param;
                startY = cross - param;
                destX = (colmunPastNumbers[counter] - 1) * imageBaseWidth;
                destY = (rowPastNumbers[counter] - 1) * imageBaseWidth;

                ClipPast(img_Left, thumbImage, startX, startY, destX, destY, clipWidth, clipHeight);

                //Right->Center
                startX = 0;
                startY = cross - param;
                destY = (rowPastNumbers[counter] - 1) * imageBaseWidth;

                destX = (int)((colmunPastNumbers[counter] - 1 + 0.5) * imageBaseWidth);

                ClipPast(img_Right, thumbImage, startX, startY, destX, destY, clipWidth, clipHeight);

                answer.Add(new ThumbnailPosition { Row = rowPastNumbers[counter], Column = colmunPastNumbers[counter], CoordinateCaption = "Y=" + cross.ToString(), ImageNumberCaption = imageNumberCaption });

                counter++;
            }

            return answer;
        }

        /// <summary>
        /// Copies a rectangle pixel by pixel and skips any pixel outside either image, so a
        /// rectangle that overhangs an edge is clipped instead of failing; a cross point 10 pixels
        /// from the edge with param 40 copies only the in-range part.
        /// </summary>
        private static void ClipPast(YCVImage src, YCVImage dst, int srcStartPointX, int srcStartPointY, int dstStartPointX, int dstStartPointY, int rectWidth, int rectHeight)
        {

            for (int row = 0; row < rectHeight; row++)
            {
                int srcRow = srcStartPointY + row;
                int dstRow = dstStartPointY + row;
                for (int col = 0; col < rectWidth; col++)
                {
                    int srcCol = srcStartPointX + col;
                    int dstCol = dstStartPointX + col;

                    if (
                        srcRow >= 0 && srcRow < src.Height &&
                        srcCol >= 0 && srcCol < src.Width &&
                        dstRow >= 0 && dstRow < dst.Height &&
                        dstCol >= 0 && dstCol < dst.Width
                        )
                    {

                        ushort v = src.Data[srcRow * src.Width + srcCol];
                        dst.Data[dstRow * dst.Width + dstCol] = v;
                    }


                }
            }
        }
        /// <summary>
        /// Nearest-neighbour enlargement: each source pixel fills a scale × scale block, so the
        /// pixel at row 2, column 3 covers rows 12..17 and columns 18..23 at scale 6. dst must be
        /// at least scale times larger in both dimensions.
        /// </summary>
        private static void ScaleUpImage(YCVImage src, YCVImage dst, int scale)
        {
            int srcWidth = src.Width;
            int srcHeight = src.Height;
            int dstWidth = dst.Width;

            for (int row = 0; row < srcHeight; row++)
            {

                for (int col = 0; col < srcWidth; col++)
                {
                    ushort v = src.Data[row * srcWidth + col];
                    for (int scaleRow = 0; scaleRow < scale; scaleRow++)
                    {
                        int dstRow = row * scale + scaleRow;
                        for (int scaleCol = 0; scaleCol < scale; scaleCol++)
                        {
                            int dstCol = col * scale + scaleCol;
                            dst.Data[dstRow * dstWidth + dstCol] = v;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Measures how well dark features line up across each seam of the 3 × 3 tiles. Horizontal
        /// neighbours compare the last overlapPixel columns of the left tile with the first of the
        /// right tile; vertical neighbours compare the last rows of the upper tile with the first
        /// rows of the lower one.
        /// </summary>
        public List<Tuple<string, double, int, int>> CalcOverlapRatio(List<YCVImage> mapYCVImages, int overlapPixel, int threshold)
        {
            YCVImage image1 = mapYCVImages[0];
            YCVImage image2 = mapYCVImages[1];
            YCVImage image3 = mapYCVImages[2];
            YCVImage image4 = mapYCVImages[3];
            YCVImage image5 = mapYCVImages[4];
            YCVImage image6 = mapYCVImages[5];
            YCVImage image7 = mapYCVImages[6];
            YCVImage image8 = mapYCVImages[7];
            YCVImage image9 = mapYCVImages[8];

            int width = image1.Width;
            int height = image1.Height;

            // The image labels follow the row-major tile order from GetMapImageCore.
            var top1 = CalcOverlapRatioLeftRight(image1, image2, width - overlapPixel, width, 0, overlapPixel, threshold);
            var top2 = CalcOverlapRatioLeftRight(image2, image3, width - overlapPixel, width, 0, overlapPixel, threshold);
            var bottom1 = CalcOverlapRatioLeftRight(image4, image5, width - overlapPixel, width, 0, overlapPixel, threshold);
            var bottom2 = CalcOverlapRatioLeftRight(image5, image6, width - overlapPixel, width, 0, overlapPixel, threshold);
            var third1 = CalcOverlapRatioLeftRight(image7, image8, width - overlapPixel, width, 0, overlapPixel, threshold);
            var third2 = CalcOverlapRatioLeftRight(image8, image9, width - overlapPixel, width, 0, overlapPixel, threshold);

            var top1Bottom = CalcOverlapRatioTopBottom(image1, image4, height - overlapPixel, height, 0, overlapPixel, threshold);
            var top2Bottom = CalcOverlapRatioTopBottom(image2, image5, height - overlapPixel, height, 0, overlapPixel, threshold);
            var bottom1Third = CalcOverlapRatioTopBottom(image3, image6, height - overlapPixel, height, 0, overlapPixel, threshold);
            var bottom2Third = CalcOverlapRatioTopBottom(image4, image7, height - overlapPixel, height, 0, overlapPixel, threshold);
            var third1Thoird = CalcOverlapRatioTopBottom(image5, image8, height - overlapPixel, height, 0, overlapPixel, threshold);
            var third2Thoird = CalcOverlapRatioTopBottom(image6, image9, height - overlapPixel, height, 0, overlapPixel, threshold);

            return new List<Tuple<string, double, int, int>>
            {
                {new Tuple<string, double, int, int>("image1-2", top1.Item1, top1.Item2, top1.Item3)},
                {new Tuple<string, double, int, int>("image2-3", top2.Item1, top2.Item2, top2.Item3)},
                {new Tuple<string, double, int, int>("image4-5", bottom1.Item1, bottom1.Item2, bottom1.Item3)},
                {new Tuple<string, double, int, int>("image5-6", bottom2.Item1, bottom2.Item2, bottom2.Item3)},
                {new Tuple<string, double, int, int>("image7-8", third1.Item1, third1.Item2, third1.Item3)},
                {new Tuple<string, double, int, int>("image8-9", third2.Item1, third2.Item2, third2.Item3)},
                {new Tuple<string, double, int, int>("image1-4", top1Bottom.Item1, top1Bottom.Item2, top1Bottom.Item3)},
                {new Tuple<string, double, int, int>("image2-5", top2Bottom.Item1, top2Bottom.Item2, top2Bottom.Item3)},
                {new Tuple<string, double, int, int>("image3-6", bottom1Third.Item1, bottom1Third.Item2, bottom1Third.Item3)},
                {new Tuple<string, double, int, int>("image4-7", bottom2Third.Item1, bottom2Third.Item2, bottom2Third.Item3)},
                {new Tuple<string, double, int, int>("image5-8", third1Thoird.Item1, third1Thoird.Item2, third1Thoird.Item3)},
                {new Tuple<string, double, int, int>("image6-9", third2Thoird.Item1, third2Thoird.Item2, third2Thoird.Item3)}
            };
        }

        /// <summary>
        /// Counts the pixels below threshold in the left band and how many of those are also below
        /// threshold at the same place in the right band. The ratio is an integer percent,
        /// truncated before it becomes a double: 2 of 3 gives 66. No dark pixels gives 0. Both
        /// images must share the left image's width.
        /// </summary>
        public Tuple<double, int, int> CalcOverlapRatioLeftRight(YCVImage imgLeft, YCVImage imgRight, int startLeft, int endLeft, int startRight, int endRight, int threshold)
        {
            // The band widths must match because the same column offset indexes both images.
            if ((endLeft - startLeft) != (endRight - startRight))
            {
                throw new Exception();
            }

            int width = endLeft - startLeft;

            int widthDevice = imgLeft.Width;
            int height = imgLeft.Height;

            int thresholdPixelCount = 0;
            int overlapPixelCount = 0;
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    ushort pixelLeft = imgLeft.Data[row * widthDevice + col + startLeft];
                    ushort pixelRight = imgRight.Data[row * widthDevice + col + startRight];

                    bool isCheckPixelLeft = (pixelLeft < threshold);
                    bool isCheckPixelRight = (pixelRight < threshold);

                    if (isCheckPixelLeft)
                    {
                        thresholdPixelCount++;
                    }

                    if (isCheckPixelLeft && isCheckPixelRight)
                    {
                        overlapPixelCount++;
                    }

                }
            }

            return new Tuple<double, int, int>(((thresholdPixelCount == 0) ? (0) : (overlapPixelCount * 100 / thresholdPixelCount)), thresholdPixelCount, overlapPixelCount);
        }


        /// <summary>
        /// Vertical counterpart: compares rows from startTop of the upper image with rows from
        /// startBottom of the lower image across the full width.
        /// </summary>
        public Tuple<double, int, int> CalcOverlapRatioTopBottom(YCVImage imgTop, YCVImage imgBottom, int startTop, int endTop, int startBottom, int endBottom, int threshold)
        {
            if ((endTop - startTop) != (endBottom - startBottom))
            {
                throw new Exception();
            }

            int height = endBottom - startBottom;

            int widthDevice = imgTop.Width;
            int heightDevice = imgTop.Height;

            int thresholdPixelCount = 0;
            int overlapPixelCount = 0;

            for (int row = 0; row < height; row++)
            {

                for (int col = 0; col < widthDevice; col++)
                {
                    ushort pixelTop = imgTop.Data[(row + startTop) * widthDevice + col];
                    ushort pixelBottom = imgBottom.Data[(row + startBottom) * widthDevice + col];

                    bool isCheckPixelTop = (pixelTop < threshold);
                    bool isCheckPixelBottom = (pixelBottom < threshold);


                    if (isCheckPixelTop)
                    {
                        thresholdPixelCount++;
                    }

                    if (isCheckPixelTop && isCheckPixelBottom)
                    {
                        overlapPixelCount++;
                    }
                }
            }

            return new Tuple<double, int, int>(((thresholdPixelCount == 0) ? (0) : (overlapPixelCount * 100 / thresholdPixelCount)), thresholdPixelCount, overlapPixelCount);
        }

        /// <summary>
        /// Fills a new list from one two-camera reticle comparison.
        /// </summary>
        public CameraShiftDiagnosisList GetCameraShiftDiagnosisList(string saveFolder)
        {
            var list = new CameraShiftDiagnosisList();

            SetCQCameraShiftDiagnosisList(saveFolder, list);

            return list;
        }
        private static readonly string _firstCameraImageName = "FirstCameraReticle.tif";
        private static readonly string _secondCameraImageName = "SecondCameraReticle.tif";

        private static readonly string _mergedOriginalImageName = "MergedOriginalImage.jpg";
        private static readonly string _mergedRecordingImageName = "MergedRecordingImage.jpg";
        /// <summary>
        /// Captures reticle images with both cameras and hands them to
        /// CameraShiftDiagnosisProcessor. With isLightData true, the default, the raw TIFFs are not
        /// saved and the names passed on are null; with false, both are saved under fixed names and
        /// those names are passed on.
        /// </summary>
        private void SetCQCameraShiftDiagnosisList(string saveFolder, CameraShiftDiagnosisList cameraShiftDiagnosisList, bool isLightData = true)
        {
            var reticleImages = AcquireReticleImages();

            var firstCameraReticleImage = reticleImages[0];
            var secondCameraReticleImage = reticleImages[1];

            if (!isLightData)
            {
                YCVImageWriter.SaveTiffImage(firstCameraReticleImage.Item2, Path.Combine(saveFolder, _firstCameraImageName), null, TiffCompressOption.Lzw);
                YCVImageWriter.SaveTiffImage(secondCameraReticleImage.Item2, Path.Combine(saveFolder, _secondCameraImageName), null, TiffCompressOption.Lzw);
            }

            CameraShiftDiagnosisProcessor cameraShiftDiagnosisProcessor = new CameraShiftDiagnosisProcessor(saveFolder, firstCameraReticleImage.Item1, secondCameraReticleImage.Item1, firstCameraReticleImage.Item2, secondCameraReticleImage.Item2);

            var cameraShiftCalculationCQ = new Tuple<CameraShiftDiagnosisCorrespondingNames, Func<string, string, CameraShiftResult>>(
                new CameraShiftDiagnosisCorrespondingNames
                {
                    caption = "Camera1-Camera2",
                    firstCameraName = isLightData ? null : _firstCameraImageName,
                    secondCameraName = isLightData ? null : _secondCameraImageName,
                },
                (originalName, recordingName) => cameraShiftDiagnosisProcessor.GetCameraShiftResult(originalName, recordingName));

            var cameraShiftCalculations = new List<Tuple<CameraShiftDiagnosisCorrespondingNames, Func<string, string, CameraShiftResult>>>
            {
                cameraShiftCalculationCQ
            };


            foreach (var eachData in GetCameraShiftDiagnosis(cameraShiftCalculations))
            {
                cameraShiftDiagnosisList.Add(eachData);
            }
        }

        /// <summary>
        /// Numbers the entries from 1 and names the merged images with the pair caption as a
        /// prefix, e.g. "Camera1-Camera2_MergedOriginalImage.jpg". Each calculation delegate
        /// receives those two names and returns the shift result.
        /// </summary>
        public List<CameraShiftDiagnosis> GetCameraShiftDiagnosis(List<Tuple<CameraShiftDiagnosisCorrespondingNames, Func<string, string, CameraShiftResult>>> cameraShiftCalculations)
        {
            var cameraShiftDiagnosisList = new List<CameraShiftDiagnosis>();

            int num = 1;
            foreach (var calculation in cameraShiftCalculations)
            {
                var eachData = new CameraShiftDiagnosis();

                string cationOfCameraKV = calculation.Item1.caption;

                eachData.Number = num;
                eachData.Caption = cationOfCameraKV;
                eachData.Name = cationOfCameraKV;

                string mergedOriginalImageName = cationOfCameraKV + "_" + _mergedOriginalImageName;
                string mergedRecordingImageName = cationOfCameraKV + "_" + _mergedRecordingImageName;

                eachData.MergedOriginalImageName = mergedOriginalImageName;
                eachData.MergedRecordingImageName = mergedRecordingImageName;
                eachData.CameraShiftResult = calculation.Item2(mergedOriginalImageName, mergedRecordingImageName);

                cameraShiftDiagnosisList.Add(eachData);
                num++;
            }

            return cameraShiftDiagnosisList;
        }

        /// <summary>
        /// Same preparation as GetMapImage: 10x dry lens, Z to WATER_IN, bright-field confocal
        /// channel, center slide jig with AF off, and a sample Z search. After the capture, the
        /// channel, jig, AF and lens are restored.
        /// </summary>
        private List<Tuple<CameraSetting, YCVImage>> AcquireReticleImages()
        {

            ObjectiveLensViewModel lens_10x = ViewModels.MainViewModel.Current.MeasurementViewModel.ObjectiveLenses.First(lens => (int)lens.Magnification == 10 && lens.Immersion == ImmersionType.Dry && lens.Source.IsLongLens == false && lens.Purpose == PurposeType.Fluor);


            Application.Current.Dispatcher.Invoke(new Action(() => { ViewModels.MainViewModel.Current.MeasurementViewModel.SelectObjectiveLens(lens_10x.Source, true); }));
            DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.WATER_IN);

            Channel originalSelectedChannel = ViewModels.MainViewModel.Current.MeasurementSetting.SelectedChannel;
            SetSelectedChannelToBrightFieldConfocal();

            SetAFOffAndChangeCenterSlideZigAttachment();

            SampleSearchForMapImage();

            var reticleImages = GetReticleImageResults();

            ViewModels.MainViewModel.Current.MeasurementSetting.SelectedChannel = originalSelectedChannel;

            Application.Current.Dispatcher.Invoke(new Action(() => { UIThreadUtil.DoEvents(); }));

            SetAFAndChangeSelfDishZigAttachment();
            DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.WATER_IN);

            return reticleImages;
        }
        /// <summary>
        /// Builds the same 3 × 3 field sequence as the map image but without subtracting an
        /// overlap. It captures only at the centre field (i == 4) and only with two or more camera
        /// settings: 250 ms on the through-filter camera and 8000 ms on the other camera. Otherwise
        /// the images stay null.
        /// </summary>
        private List<Tuple<CameraSetting, YCVImage>> GetReticleImageResults()
        {
            Area reticleArea = ViewModels.MainViewModel.Current.MeasurementViewModel.BroadRangePreviewArea.Clone() as Area;
            reticleArea.Fields.Clear();

            Lamp lamp = EquipmentConfiguration.LightSourceList.Single(l => (l is Lamp) && (l as Lamp).Name == "Lamp") as Lamp;
            int filterThroughIndex = GetBrightFieldEmissionFilter().FilterWheelIndex;

            int cameranum = filterThroughIndex;
            CameraSetting secondCamerasetting = CameraSettingList.First(item => item.Number == cameranum);
            Camera = secondCamerasetting.Camera;
            
            string cameraname = secondCamerasetting.Caption;
            CameraParameter = EquipmentConfiguration.CameraPortInfos.Single(item => item.Number == secondCamerasetting.Number).CameraParameter;

            decimal widthMargin = (Camera.HorizonalCellSize_um * Camera.DeviceEffectiveHorizontalPixels_pixel);
            decimal heightMargin = (Camera.VerticalCellSize_um * Camera.DeviceEffectiveVerticalPixels_pixel);

            decimal toggleWidth = (widthMargin / (ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Magnification * ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentMagnificationRatio.Coefficient));
            decimal toggleHeight = (heightMargin / (ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentObjectiveLens.Magnification * ViewModels.MainViewModel.Current.MeasurementViewModel.CurrentMagnificationRatio.Coefficient));

            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    Field aroundField = new Field
                    {
                        X = ((-1) + col) * toggleWidth,
                        Y = ((1) - row) * toggleHeight,
                        BottomOffset = reticleArea.ZBottomOffset
                    };
                    reticleArea.Fields.Add(aroundField);
                }
            }
            ActionComposite composite = ViewModels.MainViewModel.Current.MainCommands.ActionListMaker.MakeSequenceSelfDiagnosisForMapImage(reticleArea);

            YCVImage firstCameraImage = null;
            YCVImage secondCameraImage = null;

            for (int i = 0; i < 9; i++)
            {
                composite.Exec();

                string dmname = string.Empty;
                if (lamp != null && i == 4 && CameraSettingList.Count >= 2)
                {
                    firstCameraImage = AcqireLampImage(250, out filterThroughIndex, out dmname);
                    secondCameraImage = AcquireLampImageByAnotherCamera(8000, secondCamerasetting);
                }
            }
            return new List<Tuple<CameraSetting, YCVImage>>{
                    new Tuple<CameraSetting, YCVImage>(GetAnotherCameraSetting(secondCamerasetting), secondCameraImage),
                    new Tuple<CameraSetting, YCVImage>(secondCamerasetting, firstCameraImage)
                };
        }

        /// <summary>
        /// Returns null with fewer than two camera settings or when no other setting is found;
        /// otherwise captures with the other camera and then points Camera back at the current one.
        /// </summary>
        private YCVImage AcquireLampImageByAnotherCamera(int expousreTime, CameraSetting currentCamerasetting)
        {
            if (CameraSettingList.Count <= 1)
            {
                return null;
            }
            CameraSetting anotherCameraSetting = GetAnotherCameraSetting(currentCamerasetting);

            if (anotherCameraSetting == null)
            {
                return null;
            }

            Camera = anotherCameraSetting.Camera;
            var rtn = AcquireLampImage(expousreTime, anotherCameraSetting);
            Camera = currentCamerasetting.Camera;

            return rtn;
        }

        /// <summary>
        /// Returns the first setting that is a different object from the given one, or null if
        /// there is none.
        /// </summary>
        private CameraSetting GetAnotherCameraSetting(CameraSetting currentCamerasetting)
        {
            foreach (var eachSetting in CameraSettingList)
            {
                if (eachSetting != currentCamerasetting)
                {
                    return eachSetting;
                }
            }
            return null;
        }
    }
}
