/*
 * Builds one LaserPowerItem for each Laser in the configuration. A DispatcherTimer reads each
 * laser's monitor power every 500 ms. The start and stop commands switch the timer and raise
 * IsMonitoring, because that property is derived from the timer. SetLaser switches one laser on or
 * off at its set intensity through the beam device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>
    /// レーザー出力のモニタの値を一定の間隔で読む項目。選んだレーザーを強度を決めて点けられる。
    /// </summary>
    public class LaserPowerMonitorViewModel : ViewModelBase
    {
        private readonly IDeviceManageable deviceManager;
        private readonly DispatcherTimer timer;

        public LaserPowerMonitorViewModel(EquipmentConfiguration config, IDeviceManageable deviceManager, Dispatcher dispatcher)
        {
            this.deviceManager = deviceManager;
            // OfType keeps only the Laser entries. LightSourceIndex becomes the Index that both
            // the monitor read and the beam calls use.
            this.Lasers = config.LightSourceList.OfType<Laser>().Select(laser => new LaserPowerItem { Name = laser.Name, Index = laser.LightSourceIndex }).ToList();
            // Ticks run on the given dispatcher's thread at Background priority, so Power_mw
            // changes are raised there after input and rendering work.
            this.timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
            this.timer.Tick += (sender, e) => ReadPowers();
        }

        /// <summary>レーザーごとの値</summary>
        public List<LaserPowerItem> Lasers { get; }

        /// <summary>モニタを読んでいる</summary>
        public bool IsMonitoring
        {
            // The timer raises no notification itself, so the commands raise IsMonitoring after
            // starting or stopping it.
            get { return this.timer.IsEnabled; }
        }

        /// <summary>すべてのレーザーのモニタの値を読む</summary>
        public void ReadPowers()
        {
            foreach (var laser in this.Lasers)
            {
                // Each laser is read in list order and its value is written back into its item.
                laser.Power_mw = this.deviceManager.DeviceLaserPowerMonitor.GetPower(laser.Index);
            }
        }

        /// <summary>レーザーを強度で点ける(強度 0 なら消す)</summary>
        public void SetLaser(LaserPowerItem laser)
        {
            var beam = this.deviceManager.DeviceBeam;
            // Any intensity above 0 switches the laser on; for example, 0 switches it off and 0.5
            // switches it on. The intensity is sent afterwards in both cases.
            beam.SetPower(laser.Index, laser.Intensity_percent > 0 ? 1 : 0);
            beam.SetIntensity(laser.Index, laser.Intensity_percent);
        }

        private RelayCommand startCommand;
        public ICommand StartCommand
        {
            get
            {
                return startCommand ?? (startCommand = new RelayCommand(() =>
                {
                    this.timer.Start();
                    RaisePropertyChanged("IsMonitoring");
                }));
            }
        }

        private RelayCommand stopCommand;
        public ICommand StopCommand
        {
            get
            {
                return stopCommand ?? (stopCommand = new RelayCommand(() =>
                {
                    this.timer.Stop();
                    RaisePropertyChanged("IsMonitoring");
                }));
            }
        }

        private RelayCommand<LaserPowerItem> setLaserCommand;
        public ICommand SetLaserCommand
        {
            // The command parameter is the item whose laser is set.
            get { return setLaserCommand ?? (setLaserCommand = new RelayCommand<LaserPowerItem>(SetLaser)); }
        }
    }

    /// <summary>
    /// レーザー1本のモニタの値と強度
    /// </summary>
    public class LaserPowerItem : ViewModelBase
    {
        /// <summary>
        /// Notifies on change so that each timer read updates the view.
        /// </summary>
        private float power_mw;

        public string Name { get; set; }

        public int Index { get; set; }

        /// <summary>点ける時の強度[%]</summary>
        public float Intensity_percent { get; set; }

        /// <summary>モニタの値[mW]</summary>
        public float Power_mw
        {
            get { return power_mw; }
            set
            {
                power_mw = value;
                RaisePropertyChanged("Power_mw");
            }
        }
    }
}
