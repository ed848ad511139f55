/*
 * Measures one laser's output on the laser power monitor over a sweep of intensities and judges it
 * against that laser's calibration setting. Only lasers with a PowerCalibrationSetting are
 * offered, and Initalize turns all of them off so the monitor sees one laser at a time. Measure
 * sweeps the selected laser and turns it off again, then derives the 100% power and the linearity
 * and sets the judgement. SaveResult writes the last sweep and the judgement as CSV, and its
 * command is enabled only once a sweep has results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.PDCalibrationTool
{
    /// <summary>
    /// レーザー出力のモニタ(PD)で各レーザーの出力を強度ごとに測り、レーザー校正値(目標出力の許容範囲、
    /// 直線性)と比べる画面の ViewModel
    /// </summary>
    public class PDCalibrationToolViewModel : ViewModelBase
    {
        private readonly IDeviceManageable deviceManager;
        private Laser selectedLaser;
        private List<PDMeasurement> measurements = new List<PDMeasurement>();
        private string judgement = string.Empty;

        /// <param name="equipmentConfig">装置構成(レーザーにはレーザー校正値が設定済み)</param>
        /// <param name="deviceManager">デバイス</param>
        public PDCalibrationToolViewModel(EquipmentConfiguration equipmentConfig, IDeviceManageable deviceManager)
        {
            this.deviceManager = deviceManager;
            Lasers = equipmentConfig.LightSourceList.OfType<Laser>().Where(laser => laser.PowerCalibrationSetting != null).ToList();
            // Set on the field, so no notice is raised before binding; with no calibrated laser it
            // is null and MeasureCommand stays disabled.
            selectedLaser = Lasers.FirstOrDefault();
            MeasureCommand = new RelayCommand(Measure, () => SelectedLaser != null);
            SaveCommand = new RelayCommand(() => SaveResult(), () => Measurements.Count > 0);
        }

        /// <summary>校正値のあるレーザー</summary>
        public List<Laser> Lasers { get; }

        /// <summary>測るレーザー</summary>
        public Laser SelectedLaser
        {
            get { return selectedLaser; }
            set
            {
                selectedLaser = value;
                RaisePropertyChanged("SelectedLaser");
            }
        }

        /// <summary>最後に測った強度ごとの出力</summary>
        public List<PDMeasurement> Measurements
        {
            get { return measurements; }
            private set
            {
                measurements = value;
                RaisePropertyChanged("Measurements");
            }
        }

        /// <summary>強度 100% の出力[mW]</summary>
        public double MaxPower_mw { get; private set; }

        /// <summary>0% と 100% を結ぶ直線からの最大のずれ(100% の出力に対する %)</summary>
        public double Linearity_percent { get; private set; }

        /// <summary>判定(出力が許容範囲にあり、直線性が許容値以内なら OK)</summary>
        public string Judgement
        {
            get { return judgement; }
            private set
            {
                judgement = value;
                RaisePropertyChanged("Judgement");
            }
        }

        public ICommand MeasureCommand { get; }

        public ICommand SaveCommand { get; }

        /// <summary>
        /// 画面を出した後の初期化: モニタが1本のレーザーだけを測れるよう、すべてのレーザーを消す
        /// </summary>
        public void Initalize()
        {
            foreach (var laser in Lasers)
            {
                // Both intensity and power go to 0, for the calibrated lasers only.
                deviceManager.DeviceBeam.SetIntensity(laser.LightSourceIndex, 0);
                deviceManager.DeviceBeam.SetPower(laser.LightSourceIndex, 0);
            }
        }

        /// <summary>
        /// 選んだレーザーを点け、強度を 0% から MonitorPowerStep % ずつ 100% まで上げて、モニタの値を
        /// MonitorAverageCount 回平均する。測り終えたらレーザーを消す。
        /// </summary>
        public void Measure()
        {
            var laser = SelectedLaser;
            var setting = laser.PowerCalibrationSetting;
            int ch = laser.LightSourceIndex;
            // Both are clamped to at least 1: a step of 0 would never leave the loop and a count
            // of 0 would divide by zero.
            int step = Math.Max(1, setting.MonitorPowerStep);
            int count = Math.Max(1, setting.MonitorAverageCount);
            var beam = deviceManager.DeviceBeam;
            var result = new List<PDMeasurement>();
            // The power set here is put back to 0, with intensity 0, in the finally block, so the
            // laser is left off even if a monitor read throws.
            beam.SetPower(ch, 1);
            try
            {
                // The last step is clamped to 100, and after 100 the percent jumps to 101 to end
                // the loop; with a step of 30 the intensities are 0, 30, 60, 90 and 100.
                for (int percent = 0; percent <= 100; percent = percent < 100 ? Math.Min(100, percent + step) : 101)
                {
                    beam.SetIntensity(ch, percent);
                    double sum = 0;
                    for (int i = 0; i < count; i++)
                    {
                        sum += deviceManager.DeviceLaserPowerMonitor.GetPower(ch);
                    }
                    result.Add(new PDMeasurement { Intensity_percent = percent, Power_mw = sum / count });
                }
            }
            finally
            {
                beam.SetIntensity(ch, 0);
                beam.SetPower(ch, 0);
            }

            double zero = result.First().Power_mw;
            MaxPower_mw = result.Last().Power_mw;
            // The largest distance from the straight line between the 0% and 100% readings, as a
            // percent of the 100% reading. With ends of 0 and 10 mW and 4.5 mW at 50%, the line
            // gives 5 mW, so 0.5 mW off is 5%. A 100% reading of 0 or less gives 0.
            Linearity_percent = MaxPower_mw <= 0 ? 0
                : result.Max(m => Math.Abs(m.Power_mw - (zero + (MaxPower_mw - zero) * m.Intensity_percent / 100.0))) / MaxPower_mw * 100.0;
            // Both range bounds are inclusive.
            bool isInRange = MaxPower_mw >= (double)setting.Min && MaxPower_mw <= (double)setting.Max;
            bool isLinear = Linearity_percent <= (double)setting.LinearityPermissionLevel;
            Measurements = result;
            // These two are auto-properties that raise no notice themselves.
            RaisePropertyChanged("MaxPower_mw");
            RaisePropertyChanged("Linearity_percent");
            Judgement = (isInRange && isLinear ? "OK" : "NG")
                + string.Format(" (Max {0:F2} mW, range {1}-{2} mW; linearity {3:F1} %, permission {4} %)", MaxPower_mw, setting.Min, setting.Max, Linearity_percent, setting.LinearityPermissionLevel);
        }

        /// <summary>
        /// 測った値を校正ログフォルダに CSV で保存する
        /// </summary>
        /// <returns>保存したファイルのパス</returns>
        public string SaveResult()
        {
            string path = Path.Combine(FolderUtil.GetCalibrationLogFolder(),
                DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_PDCalibration_" + SelectedLaser.Name.Replace("/", "_") + ".csv");
            var sb = new StringBuilder();
            sb.AppendLine("Intensity[%],Power[mW]");
            foreach (var m in Measurements)
            {
                // Power is written with the invariant culture so the decimal point stays a dot and
                // cannot clash with the comma separator.
                sb.AppendLine(m.Intensity_percent + "," + m.Power_mw.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            sb.AppendLine("Judgement," + Judgement);
            File.WriteAllText(path, sb.ToString());
            return path;
        }
    }

    /// <summary>
    /// 強度1つのモニタの値
    /// </summary>
    public class PDMeasurement
    {
        public int Intensity_percent { get; set; }

        public double Power_mw { get; set; }
    }
}
