/*
 * Runs the laser power calibrator against the emulated controller board, whose per-channel laser
 * state supplies the power the board reports for each DAC value. The test writes the laser
 * calibration parameters into the default configuration and builds the device manager on an
 * emulated serial link. It fills the laser's sample table, then runs one calibration that reaches
 * the target and one that cannot. Each run is checked through the board's threshold, the count of
 * save callbacks and the CSV file written to the working directory.
 */
using System;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.DeviceManager
{
    /// <summary>
    /// The laser power calibration of the equipment status window and the self diagnosis: the
    /// calibrator set up from the laser's calibration setting and the device manager, on the
    /// emulated ICM controller board.
    /// </summary>
    [Collection("Provider")]
    public class LaserPowerCalibratorTests
    {
        [Fact]
        public void Calibrate_SetsTheFullIntensityThresholdToTheTargetPower_AndPutsItBackWhenTheTargetIsNotReached()
        {
            var config = EquipmentConfiguration.GenDefault();
            EquipmentProvider.SetLaserCalibrationParameter(config, LaserCalibrationList.GenDefault_ICM());
            // Created outside the try so the finally can close the emulated port whatever fails.
            var remote = new RemoteDeviceSerial(TestSiteEmulatedSerialPort.ICM_MiscDeviceName, GasMixerParameter.BaudRateICM);
            try
            {
                var manager = DeviceManagerFactory.Create(new EquipmentProvider { Config = config });
                manager.CreateDeviceObjects(remote, false);
                var laser = config.LightSourceList.OfType<Laser>().Single(l => l.Name == "488nm");
                var emulator = (ICMEmurateParamsViewModel)((TestSiteEmulatedSerialPort)remote.SerialClient.PortObj).EmurateParams;
                // The emulator keeps one state per channel, and the laser's LightSourceIndex is
                // the channel number it is looked up by.
                var state = emulator.LaserState.Single(s => s.ChannelNumber == laser.LightSourceIndex);
                // 8 mW at the board's threshold 4000, in proportion to the DAC value.
                state.TestSamplingData = Enumerable.Range(0, 401).Select(i => new LaserState.DacMonitor { Dac_adu = i * 10, Power_mw = i * 10 / 500.0 }).ToList();
                // Counts calls of SaveMemoryDelig; the checks below expect one call after the
                // successful run and none after the failed one.
                int saves = 0;
                // Each calibrator gets a fresh temporary working directory named by a new GUID,
                // and the calibration setting values of the 488nm laser.
                Func<LaserPowerCalibrator> make = () => new LaserPowerCalibrator
                {
                    WorkingDirectory = Path.Combine(Path.GetTempPath(), "icm-tests-" + Guid.NewGuid().ToString("N")),
                    MaxTargetPower_mw = Convert.ToDouble(laser.PowerCalibrationSetting.TargetValue),
                    MaxPower_mw = Convert.ToDouble(laser.PowerCalibrationSetting.Max),
                    MinPower_mw = Convert.ToDouble(laser.PowerCalibrationSetting.Min),
                    AverageCount = laser.PowerCalibrationSetting.MonitorAverageCount,
                    PowerStep_percent = laser.PowerCalibrationSetting.MonitorPowerStep,
                    LightSourceName = laser.Name,
                    LightSourceIndex = laser.LightSourceIndex,
                    DeviceBeam = manager.DeviceBeam,
                    DeviceLaserPowerMonitor = manager.DeviceLaserPowerMonitor,
                    DeviceUtility = manager.DeviceUtility,
                    SaveMemoryDelig = () => saves++,
                };

                var calibrator = make();
                // The calibrator's message becomes the assertion's failure text.
                Assert.True(calibrator.CalibrateLaserPowerAutomatically(out string message), message);
                // The samples give 4 mW at DAC 2000 (2000 / 500), so the threshold becomes the DAC
                // value that yields the 4 mW signal checked next.
                Assert.Equal(2000, state.ThreshHi);
                Assert.Equal(4.0, calibrator.SignalHi_mw, 3);
                Assert.Equal(11, calibrator.LinearityResults.Count);
                Assert.InRange(calibrator.MaxLinearity_percent, 0, 1);
                Assert.Equal(1, saves);
                // Intensity is expected back at 0 once the calibration ends.
                Assert.Equal(0, state.Intensity_percent);
                calibrator.WriteResultAsCSVFile("488nm.csv");
                // The CSV lands in WorkingDirectory and holds a row with the threshold after
                // calibration.
                Assert.Contains("ThreshH(after),2000", File.ReadAllLines(Path.Combine(calibrator.WorkingDirectory, "488nm.csv")));

                // A laser that gives no light can not reach the target: the threshold goes back and nothing is saved.
                state.TestSamplingData.ForEach(sample => sample.Power_mw = 0);
                // A new calibrator, so no result of the first run carries over into the second.
                calibrator = make();
                Assert.False(calibrator.CalibrateLaserPowerAutomatically(out message));
                Assert.Contains("can not be achieved", message);
                // 2000 is what the first run left on the board, so the failed run restores the
                // threshold it found and does not save.
                Assert.Equal(2000, state.ThreshHi);
                Assert.Equal(1, saves);
            }
            finally
            {
                remote.Close();
            }
        }
    }
}
