/*
 * Runs a CO2 boost end to end against an emulated serial board. A CV1000 device manager is built
 * from the default configuration and creates its device objects over the emulated port, and the
 * port's command table is seeded so the stage incubator reads a CO2 value that never changes. A
 * booster made by the factory from that stage incubator and the compatible CV1000 boost parameter
 * is started and polled while it runs. The test then lowers the time limit on the parameter the
 * booster holds to force a time-out, and checks the last command sent.
 */
using System.Threading;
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
        public void AReadingThatStaysBelowTheTarget_RunsTheBoostUntilTheTimeLimit_ThenSetsTheTarget()
        {
            // The factory result is cast to the concrete CV1000 manager because the test needs its
            // stage incubator device.
            var manager = (DeviceManagerCV1000)DeviceManagerFactory.Create(new EquipmentProvider { Config = EquipmentConfiguration.GenDefaultCV1000() });
            var remote = new RemoteDeviceSerial(TestSiteEmulatedSerialPort.ICM_MiscDeviceName, 57600);
            try
            {
                // Device objects must exist before the stage incubator is handed to the booster
                // factory below.
                manager.CreateDeviceObjects(remote, true);
                // The misc emulator takes the stage incubator's gas commands from the CV1000
                // emulator; its command table answers a reading of 4.2 % that does not rise.
                var board = (EmurateParamsViewModel)((TestSiteEmulatedSerialPort)remote.SerialClient.PortObj).EmurateParams;
                EmurateParamsViewModel incubator = EmuCommandsMaker.LoadEmuCommands();
                // Only these two entries are taken from the full emulator table, so the board can
                // answer the boost's flow-target and CO2-target commands.
                foreach (string key in new[] { "SI_MFCTRGT,1", "SI_CO2TRGT,1" })
                {
                    board.CommandDictionary[key] = incubator.CommandDictionary[key];
                }
                board.CommandDictionary["SI_CURRCO2,1"] = new CmdResAct { MatchStr = "SI_CURRCO2,1", ResStr = "4.2" };
                // The same parameter object is given to the factory and changed later in the test,
                // and the booster sees that change.
                Co2ConcentrationBoostParameter parameter = new CompatibleCV1000Setting().Co2ConcentrationBoostParameter;
                ICO2ConcentrationBooster booster = new Co2ConcentrationBoosterFactory
                {
                    IStageIncubator = manager.DeviceStageIncubator,
                    Parameter = parameter,
                }.CreateBooster(false);

                // The first argument is the CO2 target and the second the flow, as the later
                // checks on the board and on the sent command show.
                booster.StartBoost(5.1f, 150);
                // Starting the boost leaves the board's flow-target entry answering 150, the flow
                // passed to StartBoost.
                Assert.Equal("150", board.CommandDictionary["SI_MFCTRGT,1"].ResStr);
                // The loaded emulator table keeps its own concentration of 32 before and after
                // polling. The booster's reading comes from the fixed 4.2 entry on the board.
                Assert.Equal(32m, incubator.Co2Concentration_pct);
                Assert.Equal(EStatusOfCo2Booster.Running, booster.UpdateStatus());
                Assert.Equal(32m, incubator.Co2Concentration_pct);

                // With the limit dropped to zero, the next status check finds the boost over time.
                // The short sleep makes sure some time has passed since the start.
                parameter.BoostTimeLimit_min = 0;
                Thread.Sleep(20);
                Assert.Equal(EStatusOfCo2Booster.Timeout, booster.UpdateStatus());
                Assert.False(booster.IsBoostRunning);
                // On time-out the last command written is the CO2 target of 5.1 given to
                // StartBoost, while the flow entry still answers 150.
                Assert.Equal("SI_CO2TRGT,1,5.1", remote.SentData);
                Assert.Equal("150", board.CommandDictionary["SI_MFCTRGT,1"].ResStr);
            }
            finally
            {
                // Closing in finally releases the emulated serial port whether or not an assertion
                // failed.
                remote.Close();
            }
        }
    }
}
