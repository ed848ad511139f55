/*
 * Measures the output of each laser through the power monitor and saves the results, with the
 * device's thresholds and version information, as an XML file in a folder named after the run's
 * time. Execute calls Diagnose, which moves the Z motor and revolver, calls MeasurePowers twice
 * (first with enhancement, then without), reads the thresholds, and restores the revolver and Z
 * motor in a finally block. Execute catches and logs every failure, so a failed run only leaves a
 * log entry and no result file. The measurement blocks the calling thread for several seconds per
 * laser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// 簡易診断: 各レーザーの出力をパワーモニタで測り(エンハンスあり・なし)、装置のしきい値と共に
    /// 簡易診断フォルダの日時のフォルダに SimpleDiagnosisResult.xml で保存する。
    /// 対物レンズは測定の間だけ光路の外(位置 7)に出し、終われば元の位置に戻す。
    /// </summary>
    public class SimpleDiagnosisCommand : ICommand, ICanExecutUpdate
    {
        /// <summary>レボルバの光路の外の位置</summary>
        private const int OutOfPathRevolverPosition = 7;

        /// <summary>
        /// The empty default handler lets RaiseCanExecuteChanged raise the event without a null
        /// check.
        /// </summary>
        public event EventHandler CanExecuteChanged = (sender, arg) => { };

        public IDeviceManageable DeviceManager { get; set; }

        public EquipmentConfiguration EquipmentConfiguration { get; set; }

        public SimpleDiagnosisParameter SimpleDiagnosisParameter { get; set; }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged(this, EventArgs.Empty);
        }

        /// <summary>簡易診断が有効で、待機中かつ装置に接続しているとき実行できる</summary>
        public bool CanExecute(object parameter)
        {
            // The idle and connected state comes from the shared MainViewModel, not from
            // DeviceManager.
            return SimpleDiagnosisParameter != null && SimpleDiagnosisParameter.IsEnabled && DeviceManager != null
                && MainViewModel.Current.MeasurementViewModel.IsIdleAndConnected;
        }

        /// <summary>測定の終わりに自動で実行するか(簡易診断が有効で、自動実行が設定されているとき)</summary>
        public bool CanExecute_AutoSimpleDiagnosis(object parameter)
        {
            // Unlike CanExecute, this check does not require the device to be idle and connected.
            return SimpleDiagnosisParameter != null && SimpleDiagnosisParameter.IsEnabled && SimpleDiagnosisParameter.IsAutoExecution
                && DeviceManager != null;
        }

        public void Execute(object parameter)
        {
            // A null parameter is logged as an empty string.
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            try
            {
                // An exception from the measurement, the folder creation or the save is logged
                // below and not rethrown.
                var result = Diagnose();
                // The folder name has a resolution of one second, so two runs that start within
                // the same second share a folder, and the second overwrites the first file.
                string folder = Path.Combine(FolderUtil.GetSimpleDiagnosisFolder(true), result.CreateTime.ToString("yyyyMMddTHHmmss"));
                Directory.CreateDirectory(folder);
                result.Save(Path.Combine(folder, SimpleDiagnosisResult.File_Name));
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException { Information = GetType().Name, InnerException = ex });
            }
        }

        private SimpleDiagnosisResult Diagnose()
        {
            var context = AppModel.CurrentInstance.MeasurementContextViewModel;
            var result = new SimpleDiagnosisResult
            {
                CreateTime = DateTimeOffset.Now,
                MachineType = EquipmentConfiguration.MachineType.ToString(),
                SerialNumber = context.SerialNumber,
                SoftwareVersion = VersionInfoCollecter.AssemblyVersion,
                FirmwareVersion = context.FirmwareVersion,
                WindowsVersion = RuntimeInformation.OSDescription,
                LaserSimpleDiagnosisList = new LaserSimpleDiagnosisList(),
            };

            // Only light sources whose parameter type is Laser are measured. Other light sources
            // are left untouched.
            var lasers = EquipmentConfiguration.LightSourceList.Where(l => l.ToLightSourceParameter().Type == LightSourceType.Laser).ToList();
            // The revolver position is read before anything moves, so the finally block can put it
            // back.
            int previousRevolverPosition = DeviceManager.DeviceMSRevolver.GetPos();
            // The Z motor goes to IN before the revolver moves. On the way back the revolver is
            // restored first, then Z goes to FIRST_POS rather than to a saved position.
            DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.IN);
            DeviceManager.DeviceMSRevolver.SetPos(OutOfPathRevolverPosition);
            // The finally block restores the stage even when a measurement throws, and the
            // exception still reaches Execute.
            try
            {
                // Each MeasurePowers call sets the enhancement itself and turns it off at the end,
                // so the order of the two calls does not carry any state between them.
                var enhancedPowers = MeasurePowers(lasers, true);
                var powers = MeasurePowers(lasers, false);
                // Both dictionaries are keyed by LightSourceIndex over the same laser list, so
                // each lookup finds the value for its laser.
                foreach (var laser in lasers)
                {
                    result.LaserSimpleDiagnosisList.Add(new LaserSimpleDiagnosis
                    {
                        Number = laser.LightSourceIndex,
                        Name = laser.Name,
                        Caption = laser.Name,
                        EnhancedPower = enhancedPowers[laser.LightSourceIndex],
                        Power = powers[laser.LightSourceIndex],
                        ThresholdLow = DeviceManager.DeviceUtility.GetLaserThreshL(laser.LightSourceIndex),
                        ThresholdHigh = DeviceManager.DeviceUtility.GetLaserThreshH(laser.LightSourceIndex),
                    });
                }
            }
            finally
            {
                DeviceManager.DeviceMSRevolver.SetPos(previousRevolverPosition);
                DeviceManager.DeviceZMotor.SetPos(IZMotor_Pos.FIRST_POS);
            }
            // EndTime is taken after the stage is restored, so the span includes the device moves.
            result.EndTime = DateTimeOffset.Now;
            return result;
        }

        /// <summary>
        /// 各レーザーを強度 100 % で出し、パワーモニタの値(mW、小数 2 桁に丸め)を測る。
        /// 強度とシャッターは元に戻し、エンハンスは切って終わる。
        /// </summary>
        private Dictionary<int, double> MeasurePowers(List<ILightSource> lasers, bool isEnhanced)
        {
            var powers = new Dictionary<int, double>();
            var beam = DeviceManager.DeviceBeam;
            beam.SetLaserEnhancement(isEnhanced ? 1 : 0);
            foreach (var laser in lasers)
            {
                int index = laser.LightSourceIndex;
                float previousIntensity = beam.GetIntensity(index);
                beam.SetIntensity(index, 100);
                beam.SetSH(index, 1);
                // The wait is 5000 ms per laser on real hardware and 1 ms with the dummy serial
                // device. For example, three lasers measured twice take about 30 s.
                Thread.Sleep(AppModel.CurrentInstance.MeasurementContextViewModel.EquipmentStatusMonitor.UseDummySerialDevice ? 1 : 5000);
                float power = DeviceManager.DeviceLaserPowerMonitor.GetPower(index);
                // The shutter is closed and the intensity restored before the next laser, so only
                // one laser is on during each reading.
                beam.SetSH(index, 0);
                beam.SetIntensity(index, previousIntensity);
                // For example, a reading of 3.14159 is stored as 3.14. Lasers that share an index
                // overwrite each other's value.
                powers[index] = Math.Round(power, 2, MidpointRounding.AwayFromZero);
            }
            beam.SetLaserEnhancement(0);
            return powers;
        }
    }
}
