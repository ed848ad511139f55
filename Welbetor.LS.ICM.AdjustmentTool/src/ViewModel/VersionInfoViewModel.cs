/*
 * Reads the system, utility box and gas mixer versions on demand and exposes them as bindable
 * strings, with commands to refresh or blank them. The update command clears the fields, disables
 * both commands and locks the main menu. It then reads the three versions one after another on the
 * thread pool through GetVersion, which opens the connections, applies short serial timeouts and
 * restores the previous ones afterwards. Any read that fails or has no device reports "Unknown".
 * Open, Close and CheckConnection manage the main remote device and gas mixer connections.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    public class VersionInfoViewModel : ViewModelBase, IComPortChangable
    {
        #region Field
        /// <summary>
        /// Taken once from the device manager in the constructor; replacing DeviceManager later
        /// does not update it.
        /// </summary>
        private IGasMixer gasMixer;

        private string systemVersion = "";
        private string utBoxVersion = "";
        private string gasMixerVersion = "";

        private RelayCommand updateCommand;
        private RelayCommand clearCommand;
        /// <summary>
        /// Shared by both commands' can-execute checks; true until an update starts.
        /// </summary>
        private bool isIdle = true;
        #endregion

        #region Constructor
        public VersionInfoViewModel(IDeviceManageable dev)
        {
            this.DeviceManager = dev;
            // A null manager leaves the gas mixer null, which the gas mixer paths check for.
            this.gasMixer = dev?.DeviceGasMixer;
        }
        #endregion

        #region Properties
        public IDeviceManageable DeviceManager { get; set; }
        public IGasMixer GasMixer
        {
            get { return this.gasMixer; }
        }

        public string SystemVersion
        {
            get
            {
                return this.systemVersion;
            }
            set
            {
                this.systemVersion = value;
                this.RaisePropertyChanged(nameof(SystemVersion));
            }
        }

        public string UTBoxVersion
        {
            get
            {
                return this.utBoxVersion;
            }
            set
            {
                this.utBoxVersion = value;
                this.RaisePropertyChanged(nameof(UTBoxVersion));
            }
        }

        public string GasMixerVersion
        {
            get
            {
                return this.gasMixerVersion;
            }
            set
            {
                this.gasMixerVersion = value;
                this.RaisePropertyChanged(nameof(GasMixerVersion));
            }
        }

        /// <summary>
        /// Setting this re-queries CanExecute on both commands so bound buttons enable or disable
        /// together. It dereferences both command fields, which exist by the time UpdateCommand's
        /// action runs because that action first calls ClearCommand.
        /// </summary>
        private bool IsIdle
        {
            get
            {
                return this.isIdle;
            }
            set
            {
                this.isIdle = value;
                this.updateCommand.RaiseCanExecuteChanged();
                this.clearCommand.RaiseCanExecuteChanged();
            }
        }
        #endregion

        #region Method
        /// <summary>
        /// Returns "Unknown" when the device is null, or when opening or the getter throws, since
        /// every exception is swallowed. The current timeouts are saved, set to 1000 for the read,
        /// and restored in finally whether or not the read succeeds. Open reconnects both the
        /// remote device and the gas mixer, not only the device passed in.
        /// </summary>
        private string GetVersion(RemoteDeviceSerial remoteDevice, Func<string> getter)
        {
            string version = "Unknown";
            if (remoteDevice != null)
            {
                var readTimeOut = remoteDevice.SerialClient.PropReadTimeout;
                var writeTimeOut = remoteDevice.SerialClient.PropWriteTimeout;
                try
                {
                    this.Open();
                    remoteDevice.SerialClient.PropReadTimeout = 1000;
                    remoteDevice.SerialClient.PropWriteTimeout = 1000;
                    version = getter();
                }
                catch
                {
                }
                finally
                {
                    remoteDevice.SerialClient.PropReadTimeout = readTimeOut;
                    remoteDevice.SerialClient.PropWriteTimeout = writeTimeOut;
                }
            }
            return version;
        }

        private string GetGasMixerVersion(Func<string> getter)
        {
            // Only an already open mixer is queried; if GetDevice does not return a
            // RemoteDeviceSerial, the null passed on makes GetVersion return "Unknown".
            if (this.gasMixer != null && this.gasMixer.IsOpen)
            {
                RemoteDeviceSerial remoteDevice = this.gasMixer?.GetDevice() as RemoteDeviceSerial;
                return this.GetVersion(remoteDevice, getter);
            }
            return "Unknown";
        }
        #endregion

        #region Command
        public ICommand UpdateCommand
        {
            get
            {
                if (this.updateCommand == null)
                {
                    this.updateCommand = new RelayCommand(async () =>
                    {
                        // Blanks all three fields first so stale values are not shown while the
                        // new ones load; this runs before IsIdle goes false, while clearing is
                        // still allowed.
                        this.ClearCommand.Execute(null);
                        this.IsIdle = false;

                        // 載入中：系統版本、UTBox版本、GasMixer版本
                        AdjustmentToolViewModel.Current.LockMenuItem();

                        // Each read runs on the thread pool and is awaited before the next starts,
                        // so the three requests do not overlap on the serial links.
                        this.SystemVersion = await Task.Run(() =>
                        {
                            return this.GetVersion(this.DeviceManager.RemoteDevice, () =>
                            {
                                return this.DeviceManager.DeviceUtility.GetSystemVersion();
                            });
                        });

                        this.UTBoxVersion = await Task.Run(() =>
                        {
                            return this.GetVersion(this.DeviceManager.RemoteDevice, () =>
                            {
                                // The getter also assigns the property from the worker thread; the
                                // awaited result then overwrites it with what GetVersion returned,
                                // which is "Unknown" if the read threw.
                                return this.UTBoxVersion = this.DeviceManager.DeviceUtilityBox.GetVersion();
                            });
                        });

                        this.GasMixerVersion = await Task.Run(() =>
                        {
                            return this.GetGasMixerVersion(() =>
                            {
                                var version = this.GasMixer?.GetVersion();

                                this.GasMixerVersion = version;
                                return version;
                            });
                        });

                        // Menu and commands are re-enabled only after all three reads have
                        // finished.
                        AdjustmentToolViewModel.Current.ReleaseMenuItem();
                        this.IsIdle = true;
                    },
                    () =>
                    {
                        return this.IsIdle;
                    });
                }
                return this.updateCommand;
            }
        }

        public ICommand ClearCommand
        {
            get
            {
                if (this.clearCommand == null)
                {
                    this.clearCommand = new RelayCommand(() =>
                    {
                        this.SystemVersion = string.Empty;
                        this.UTBoxVersion = string.Empty;
                        this.GasMixerVersion = string.Empty;
                    },
                    () =>
                    {
                        return this.IsIdle;
                    });
                }
                return this.clearCommand;
            }
        }
        #endregion


        public void Open()
        {
            // Reopens the main device only when it reports closed; a connect failure on the gas
            // mixer is ignored, leaving it closed.
            if (!this.DeviceManager.RemoteDevice.IsOpened)
            {
                this.DeviceManager.RemoteDevice.ReOpen();
            }

            if (this.GasMixer != null && !this.GasMixer.IsOpen)
            {
                try
                {
                    this.GasMixer.Connect(null);
                }
                catch
                {

                }
            }
        }

        public void Close()
        {
            // Mirrors Open, closing only what is currently open and ignoring disconnect errors.
            if (this.DeviceManager.RemoteDevice.IsOpened)
            {
                this.DeviceManager.RemoteDevice.Close();
            }

            if (this.GasMixer != null && this.GasMixer.IsOpen)
            {
                try
                {
                    this.GasMixer.Disconnect();
                }
                catch
                {

                }
            }
        }

        public bool CheckConnection()
        {
            bool valid = false;
            // Only the main remote device counts; the gas mixer's state does not affect the
            // result.
            if (this.DeviceManager.RemoteDevice != null && this.DeviceManager.RemoteDevice.IsOpened)
            {
                valid = true;
            }
            return valid;
        }
    }
}
