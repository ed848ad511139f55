/*
 * Holds the adjustment tool's shared state: the device manager and equipment provider, one view
 * model per menu item, and the menu built from them. InitializeContent lists only the items whose
 * port and mode conditions hold and whose view model is not null, so the item view models must be
 * set before it runs; it then selects the first item. An item that starts work calls LockMenuItem
 * and later ReleaseMenuItem to stop and then restore switching between items.
 * AbortDeviceOfCurrentContent stops the selected item's device work.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>
    /// 調整ツールのメインウィンドウの ViewModel: 項目(シリアル通信、手動操作、検査など)の一覧と、
    /// 選んだ項目。処理中の項目はメニューを止める。
    /// </summary>
    public class AdjustmentToolViewModel : ViewModelBase
    {
        private List<AdjustmentContent> contents = new List<AdjustmentContent>();
        private AdjustmentContent selectedContent;
        private bool isMenuEnabled = true;

        /// <summary>プロセスで一つ</summary>
        public static AdjustmentToolViewModel Current { get; } = new AdjustmentToolViewModel();

        public IDeviceManageable DeviceManager { get; private set; }

        public EquipmentProvider EquipmentProvider { get; private set; }

        #region 項目

        public VersionInfoViewModel VersionInfoViewModel { get; set; }

        public SerialComToolViewModel SerialComToolViewModel { get; set; }

        public CameraAdjustViewModel CameraAdjustViewModel { get; set; }

        public LaserPowerMonitorViewModel LaserPowerMonitorViewModel { get; set; }

        public CommandServiceViewModel CommandServiceViewModel { get; set; }

        /// <summary>ガス濃度測定器のシリアル通信</summary>
        public SerialComToolViewModel GMSerialComToolViewModel { get; set; }

        public TemperatureInspectionViewModel TemperatureInspectionViewModel { get; set; }

        public EnvironmentInspectionViewModel EnvironmentInspectionViewModel { get; set; }

        public MotorViewModel MotorViewModel { get; set; }

        public PDCTLauncherViewModel PDCTLauncherViewModel { get; set; }

        public FirmWritingToolViewModel FirmWritingToolViewModel { get; set; }

        #endregion

        /// <summary>メニューの項目</summary>
        public List<AdjustmentContent> Contents
        {
            get { return contents; }
            private set
            {
                contents = value;
                // List<T> raises no change events, so the whole list is replaced and a property
                // change is raised for the binding to reload it.
                RaisePropertyChanged("Contents");
            }
        }

        /// <summary>選んでいる項目</summary>
        public AdjustmentContent SelectedContent
        {
            get { return selectedContent; }
            set
            {
                selectedContent = value;
                RaisePropertyChanged("SelectedContent");
            }
        }

        /// <summary>項目を選び替えられる(処理中は false)</summary>
        public bool IsMenuEnabled
        {
            get { return isMenuEnabled; }
            private set
            {
                isMenuEnabled = value;
                RaisePropertyChanged("IsMenuEnabled");
            }
        }

        /// <summary>
        /// 装置を使う項目のデバイスを受け取る(initializeDeviceModels なら装置構成でデバイスのモデルを作る)
        /// </summary>
        public void InitializeDevice(IDeviceManageable deviceManager, EquipmentProvider equipmentProvider, bool initializeDeviceModels)
        {
            this.DeviceManager = deviceManager;
            this.EquipmentProvider = equipmentProvider;
            // When false, the device manager is only stored; equipmentProvider.Config is read only
            // in this branch, so equipmentProvider must not be null when initializeDeviceModels is
            // true.
            if (initializeDeviceModels)
            {
                deviceManager.InitDeviceModelObjects(equipmentProvider.Config);
            }
        }

        /// <summary>
        /// メニューの項目を作る: 装置のポートが開いた時は装置を使う項目を、ガス濃度測定器のポートが開いた時は
        /// その通信を、YMG モードでは温度検査を加える。
        /// </summary>
        public void InitializeContent(bool isYMGMode, bool isSerialPortOpen, bool isGMSerialPortOpen)
        {
            // Add order is menu order. Example: device port open, gas mixer port closed, not YMG
            // mode and all view models set gives nine items, from Serial Communication through
            // Environment Inspection, then PD Calibration Tool and Firmware Writing, with Serial
            // Communication selected.
            var list = new List<AdjustmentContent>();
            if (isSerialPortOpen)
            {
                Add(list, "Serial Communication", this.SerialComToolViewModel);
                Add(list, "Command Service", this.CommandServiceViewModel);
                Add(list, "Version Information", this.VersionInfoViewModel);
                Add(list, "Camera Adjustment", this.CameraAdjustViewModel);
                Add(list, "Laser Power Monitor", this.LaserPowerMonitorViewModel);
                Add(list, "Motor", this.MotorViewModel);
                Add(list, "Environment Inspection", this.EnvironmentInspectionViewModel);
                // YMG mode only matters when the device port is open, because the temperature item
                // sits inside that branch.
                if (isYMGMode)
                {
                    Add(list, "Temperature Inspection", this.TemperatureInspectionViewModel);
                }
                Add(list, "PD Calibration Tool", this.PDCTLauncherViewModel);
            }
            if (isGMSerialPortOpen)
            {
                Add(list, "Gas Mixer Serial Communication", this.GMSerialComToolViewModel);
            }
            // Firmware Writing is listed whatever the port flags are, so with both ports closed it
            // is the only item, if its view model is set.
            Add(list, "Firmware Writing", this.FirmWritingToolViewModel);
            this.Contents = list;
            // With an empty list SelectedContent becomes null.
            this.SelectedContent = list.Count > 0 ? list[0] : null;
        }

        private static void Add(List<AdjustmentContent> list, string name, object viewModel)
        {
            // Items whose view model is null are left off the menu.
            if (viewModel != null)
            {
                list.Add(new AdjustmentContent(name, viewModel));
            }
        }

        /// <summary>処理を始めた項目がメニューを止める</summary>
        public void LockMenuItem()
        {
            this.IsMenuEnabled = false;
        }

        /// <summary>処理を終えた項目がメニューを戻す</summary>
        public void ReleaseMenuItem()
        {
            this.IsMenuEnabled = true;
        }

        /// <summary>
        /// 終了時: 選んでいる項目のポートを閉じ、モニタを止める
        /// </summary>
        public void AbortDeviceOfCurrentContent(IDeviceManageable deviceManager)
        {
            // Only the selected item is handled, and with nothing selected neither step runs. A
            // view model that is both a LaserPowerMonitorViewModel and an IComPortChangable gets
            // both steps: the stop command runs first, then the port is closed.
            var viewModel = this.SelectedContent?.ViewModel;
            (viewModel as LaserPowerMonitorViewModel)?.StopCommand.Execute(null);
            (viewModel as IComPortChangable)?.Close();
        }
    }

    /// <summary>
    /// メニューの項目1つ
    /// </summary>
    public class AdjustmentContent
    {
        /// <summary>
        /// Name is the menu text. The main window finds the view for ViewModel through a
        /// DataTemplate keyed on its runtime type, so any object with such a template can be an
        /// item.
        /// </summary>
        public AdjustmentContent(string name, object viewModel)
        {
            Name = name;
            ViewModel = viewModel;
        }

        public string Name { get; }

        public object ViewModel { get; }
    }
}
