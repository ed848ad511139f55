/*
 * Tests InspectionCommandSender against a bare RemoteDeviceSerial on the emulated port. Each test
 * writes a command file under the default name into a new temporary folder and builds the sender
 * from it. It then reads back from the emulator's CommandDictionary which values reached the
 * board. Dispose closes the port and deletes the folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.DeviceManager
{
    /// <summary>
    /// The inspection commands read from InspectionCommands.txt and sent to the controller board
    /// once per interval.
    /// </summary>
    [Collection("Provider")]
    public class InspectionCommandSenderTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));
        private readonly RemoteDeviceSerial remote = new RemoteDeviceSerial(TestSiteEmulatedSerialPort.ICM_MiscDeviceName, GasMixerParameter.BaudRateICM);

        public InspectionCommandSenderTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            this.remote.Close();
            Directory.Delete(this.folder, true);
        }

        private IEmurateParamsViewModelAccessable Emulator
        {
            get { return ((TestSiteEmulatedSerialPort)this.remote.SerialClient.PortObj).EmurateParams; }
        }

        private InspectionCommandSender Load(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(this.folder, InspectionCommandSender.DefCommandFileName), lines);
            return new InspectionCommandSender(this.folder, this.remote);
        }

        [Fact]
        public void QueryCommands_SendsEachCommand_GoesOnAfterAnError_AndWaitsForTheInterval()
        {
            // The file mixes comment lines, trailing // comments, #key=value settings, a line that
            // is not a valid setting, and plain commands.
            var sender = Load(
                "// inspection",
                "#Interval_min=10",
                "BC_INTENSITY,1,25   // laser 1",
                "ST_MOVE,0,1,2",
                "#not#a=setting",
                "BC_INTENSITY,2,30");
            // ST_MOVE,0 answers with an error, yet BC_INTENSITY,2, listed after it, must still
            // receive 30.
            this.Emulator.CommandDictionary["ST_MOVE,0"].ReturnsError = true;
            Assert.Equal(TimeSpan.FromMinutes(10), sender.QueryInterval);

            sender.QueryCommands();
            Assert.Equal("25", this.Emulator.CommandDictionary["BC_INTENSITY,1"].ResStr);
            Assert.Equal("30", this.Emulator.CommandDictionary["BC_INTENSITY,2"].ResStr);

            // The stored value is reset and queried again at once, and it stays 0 because no send
            // happens within the 10-minute interval.
            this.Emulator.CommandDictionary["BC_INTENSITY,1"].ResStr = "0";
            sender.QueryCommands();
            Assert.Equal("0", this.Emulator.CommandDictionary["BC_INTENSITY,1"].ResStr);
        }

        [Fact]
        public void Interval_IsReadWithADecimalPointInAnyCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as the decimal separator, so reading 2.5 as 2.5 minutes requires
            // parsing that does not depend on the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var sender = Load("#Interval_min=2.5", "BC_INTENSITY,3,40");
                Assert.Equal(TimeSpan.FromMinutes(2.5), sender.QueryInterval);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DisabledInTheFile_SendsNothing()
        {
            var sender = Load("#IsEnabled=false", "BC_INTENSITY,3,40");
            sender.QueryCommands();
            // The value stays at 0, so nothing was sent. Setting IsEnabled afterwards overrides
            // the file, and the next query sends 40.
            Assert.Equal("0", this.Emulator.CommandDictionary["BC_INTENSITY,3"].ResStr);

            sender.IsEnabled = true;
            sender.QueryCommands();
            Assert.Equal("40", this.Emulator.CommandDictionary["BC_INTENSITY,3"].ResStr);
        }
    }
}
