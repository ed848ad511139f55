/*
 * Launch closes the device manager's remote port and starts the tool's executable from the
 * application's base directory. It reopens the port when the process exits or fails to start.
 * While the process runs, IsRunning is true, and that disables LaunchCommand.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Devices.DeviceManager;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>
    /// PD 校正ツールを起動する項目。ツールは装置の同じポートを使うので、その間はポートを閉じ、
    /// ツールが終わったら開き直す。
    /// </summary>
    public class PDCTLauncherViewModel : ViewModelBase
    {
        /// <summary>PD 校正ツールの実行ファイル(このツールと同じフォルダ)</summary>
        public const string ToolFileName = "Welbetor.LS.ICM.PDCalibrationTool.exe";

        private bool isRunning;

        public IDeviceManageable DeviceManager { get; set; }

        /// <summary>PD 校正ツールが動いている</summary>
        public bool IsRunning
        {
            get { return isRunning; }
            private set
            {
                isRunning = value;
                RaisePropertyChanged("IsRunning");
            }
        }

        /// <summary>
        /// ポートを閉じて PD 校正ツールを起動する
        /// </summary>
        public void Launch()
        {
            // When DeviceManager is null, no port is closed or reopened.
            var remote = this.DeviceManager?.RemoteDevice;
            remote?.Close();
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ToolFileName)) { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory },
                EnableRaisingEvents = true,
            };
            // Exited is raised only because EnableRaisingEvents is set. It runs on a thread-pool
            // thread, so IsRunning changes from there.
            process.Exited += (sender, e) =>
            {
                remote?.ReOpen();
                this.IsRunning = false;
                process.Dispose();
            };
            try
            {
                process.Start();
                this.IsRunning = true;
            }
            catch (Exception)
            {
                // On a start failure the port is reopened and the exception is rethrown to the
                // caller, while IsRunning stays false.
                remote?.ReOpen();
                throw;
            }
        }

        private RelayCommand launchCommand;

        public ICommand LaunchCommand
        {
            // The command cannot run while IsRunning is true.
            get { return launchCommand ?? (launchCommand = new RelayCommand(Launch, () => !this.IsRunning)); }
        }
    }
}
