using System;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.PDCalibrationTool;
using Xunit;

namespace ICM.Tests.Tools
{
    /// <summary>
    /// The PD calibration tool's serial setting and its measurement, as App.xaml.cs joins them:
    /// the laser calibration values set on the configuration, the device manager on the port, then
    /// the view model (through the emulated ICM controller board).
    /// </summary>
    [Collection("Provider")]
    public class PDCalibrationToolTests
    {
        [Fact]
        public void Measure_ReadsTheMonitorAtEachIntensity_AndJudgesRangeAndLinearity()
        {
            var config = EquipmentConfiguration.GenDefault();
            EquipmentProvider.SetLaserCalibrationParameter(config, LaserCalibrationList.GenDefault_ICM());
            var remote = new RemoteDeviceSerial(TestSiteEmulatedSerialPort.ICM_MiscDeviceName, GasMixerParameter.BaudRateICM);
            string folder = Path.Combine(Path.GetTempPath(), "icm-tests-" + Guid.NewGuid().ToString("N"));
            string current = Environment.CurrentDirectory;
            try
            {
                var manager = DeviceManagerFactory.Create(new EquipmentProvider { Config = config });
                manager.CreateDeviceObjects(remote, false);
                var vm = new PDCalibrationToolViewModel(config, manager);
                vm.Initalize();
                vm.SelectedLaser = vm.Lasers.Single(l => l.Name == "488nm");

                // The emulated laser gives 20 mW at full intensity, over the 488 nm limits (3-5 mW).
                vm.MeasureCommand.Execute(null);
                Assert.Equal(11, vm.Measurements.Count);
                Assert.Equal(20.0, vm.MaxPower_mw, 3);
                Assert.StartsWith("NG", vm.Judgement);

                // A laser giving 4 mW in proportion to its intensity passes.
                var emulator = (ICMEmurateParamsViewModel)((TestSiteEmulatedSerialPort)remote.SerialClient.PortObj).EmurateParams;
                var state = emulator.LaserState.Single(s => s.ChannelNumber == 2);
                state.TestSamplingData = Enumerable.Range(0, 41).Select(i => new LaserState.DacMonitor { Dac_adu = i * 100, Power_mw = i * 0.1 }).ToList();
                vm.MeasureCommand.Execute(null);
                Assert.Equal(0.4, vm.Measurements[1].Power_mw, 3);
                Assert.Equal(4.0, vm.MaxPower_mw, 3);
                Assert.StartsWith("OK", vm.Judgement);
                Assert.Equal(0, state.Intensity_percent);
                // The calibration log folder, C:\CQ1ShareSetting\CalibrationLog, lies off Windows in
                // the current folder: a temporary one here.
                Directory.CreateDirectory(folder);
                Environment.CurrentDirectory = folder;
                string saved = vm.SaveResult();
                Assert.EndsWith("_PDCalibration_488nm.csv", saved);
                Assert.StartsWith("Judgement,OK", File.ReadAllLines(Path.Combine(folder, saved)).Last());
            }
            finally
            {
                remote.Close();
                Environment.CurrentDirectory = current;
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
