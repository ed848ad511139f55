/*
 * Drives RemoteDeviceSerial against the misc emulator in four cases: a write followed by a query,
 * an emulated error reply, the time-predictable mode that opens no port, and a closed port that is
 * reopened. Each test gets its own device, opened in the field initialiser and closed by Dispose.
 */
using System;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Xunit;

namespace ICM.Tests.DevicesCommunication
{
    /// <summary>
    /// Base commands sent through RemoteDeviceSerial to the emulated port that the port name
    /// selects (the misc emulator opens no editor window, so it runs here).
    /// </summary>
    [Collection("Provider")]
    public class RemoteDeviceSerialTests : IDisposable
    {
        private readonly RemoteDeviceSerial device = new RemoteDeviceSerial(TestSiteEmulatedSerialPort.ICM_MiscDeviceName, 57600);

        /// <summary>
        /// Reaches the emulator behind the serial client so a test can change its command table.
        /// </summary>
        private IEmurateParamsViewModelAccessable Emulator
        {
            get { return ((TestSiteEmulatedSerialPort)device.SerialClient.PortObj).EmurateParams; }
        }

        public void Dispose()
        {
            device.Close();
        }

        [Fact]
        public void SendBaseCommand_WriteThenQuery_ReturnsTheEmulatorsAnswer()
        {
            RemoteDeviceBaseCommandResult result;
            // A null timeout argument, channel 1 and the value 12345.
            device.SendBaseCommand(out result, "ST_MOVE", null, 1, 12345);
            Assert.Equal("ST_MOVE,OK", result.ReceivedData);

            // The query is sent as name, channel and "?" joined by commas, and the reply is split
            // into name, result and values.
            device.SendBaseCommand(out result, "ST_MOVE", null, 1, "?");
            Assert.Equal("ST_MOVE,1,?", device.SentData);
            Assert.Equal("ST_MOVE", result.CommandName);
            Assert.Equal("OK", result.Result);
            Assert.Equal(1, result.ValueCount);
            Assert.Equal("12345", result.Value(0));
        }

        [Fact]
        public void SendBaseCommand_EmulatorAnswersError_ThrowsWithTheErrorCode()
        {
            // Table keys are the command name and the channel, here channel 0.
            Emulator.CommandDictionary["ST_MOVE,0"].ReturnsError = true;

            RemoteDeviceBaseCommandResult result;
            // TrySendBaseCommand reports the error reply as false instead of throwing.
            Assert.False(device.TrySendBaseCommand(out result, "ST_MOVE", 0, 1, 2));
            Assert.Equal("ST_MOVE,ERROR,30108", result.ReceivedData);

            // 500 is the per-call timeout; the error code is parsed from the third field of the
            // reply.
            var ex = Assert.Throws<RemoteDeviceBaseCommandException>(() => device.SendBaseCommand(out result, "ST_MOVE", 500, 0, 1, 2));
            Assert.Equal("ERROR", ex.Result.Result);
            Assert.Equal(30108, ex.Result.ErrorCode);
            // The per-call timeout is put back afterwards.
            Assert.Equal(120000, device.SerialClient.PropReadTimeout);
        }

        [Fact]
        public void SendBaseCommand_TimePredictable_SendsNothingAndSucceeds()
        {
            // In time-predictable mode no serial client is created, and SendBaseCommand returns
            // without a result.
            var predicting = new RemoteDeviceSerial(new DeviceControlStatus { IsTimePredictable = true }, TestSiteEmulatedSerialPort.ICM_MiscDeviceName, 57600);

            RemoteDeviceBaseCommandResult result;
            predicting.SendBaseCommand(out result, "ST_MOVE", null, 1, 12345);
            Assert.Null(result);
            Assert.Null(predicting.SerialClient);
        }

        [Fact]
        public void TrySendBaseCommand_ClosedPort_ThrowsRemoteDeviceExceptionUntilReopened()
        {
            device.Close();
            Assert.False(device.IsOpened);

            RemoteDeviceBaseCommandResult result;
            // On a closed port even TrySendBaseCommand throws rather than returning false.
            var ex = Assert.Throws<RemoteDeviceException>(() => device.TrySendBaseCommand(out result, "SYS_VER", 1, "?"));
            Assert.Equal("Invalid remote command result", ex.Message);

            // ReOpen lets the same object send again.
            device.ReOpen();
            Assert.True(device.TrySendBaseCommand(out result, "SYS_VER", 1, "?"));
            Assert.Equal("0.90.01", result.Value(0));
        }
    }
}
