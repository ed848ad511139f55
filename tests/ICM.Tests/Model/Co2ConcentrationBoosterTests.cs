using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;
using DeviceManagerCV1000 = Welbetor.LS.ICM.Devices.DeviceManager.DeviceManager;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The CO2 concentration booster as the equipment status makes it, driving the stage
    /// incubator on the emulated board.
    /// </summary>
    [Collection("Provider")]
    public class Co2ConcentrationBoosterTests
    {
        [Fact]
        public void ABoost_FeedsTheBoostConcentration_UntilTheTargetIsRead_ThenSetsTheTarget()
        {
            var manager = (DeviceManagerCV1000)DeviceManagerFactory.Create(new EquipmentProvider { Config = EquipmentConfiguration.GenDefaultCV1000() });
            var remote = new RemoteDeviceSerial(TestSiteEmulatedSerialPort.ICM_MiscDeviceName, 57600);
            try
            {
                manager.CreateDeviceObjects(remote, true);
                // The misc emulator takes the stage incubator's commands from the CV1000 emulator.
                var board = (EmurateParamsViewModel)((TestSiteEmulatedSerialPort)remote.SerialClient.PortObj).EmurateParams;
                EmurateParamsViewModel incubator = EmuCommandsMaker.LoadEmuCommands();
                foreach (string key in new[] { "SI_MFCTRGT,1", "SI_CO2TRGT,1", "SI_CURRCO2,1" })
                {
                    board.CommandDictionary[key] = incubator.CommandDictionary[key];
                }
                var factory = new Co2ConcentrationBoosterFactory
                {
                    IStageIncubator = manager.DeviceStageIncubator,
                    Parameter = new CompatibleCV1000Setting().Co2ConcentrationBoostParameter,
                };
                Assert.False(factory.CreateBooster(true).IsEnabled);

                ICO2ConcentrationBooster booster = factory.CreateBooster(false);
                Assert.True(booster.IsEnabled);
                booster.StartBoost(5.1f, 180);
                Assert.True(booster.IsBoostRunning);
                Assert.Equal("SI_CO2TRGT,1,32", remote.SentData);
                Assert.Equal(32m, incubator.Co2Concentration_pct);

                Assert.Equal(EStatusOfCo2Booster.Completed, booster.UpdateStatus());
                Assert.False(booster.IsBoostRunning);
                Assert.Equal(5.1m, incubator.Co2Concentration_pct);
            }
            finally
            {
                remote.Close();
            }
        }
    }
}
