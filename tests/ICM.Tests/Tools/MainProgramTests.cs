/*
 * Checks the program's argument reader, made by CQ1ArgumentsManagerCreator.Create for each line. A
 * well-formed relaunch line is parsed into flags and values with no errors. A malformed line
 * yields one message per bad token in ExceptionList, and the first of any repeated values is kept.
 */
using System.Linq;
using Welbetor.LS.ICM.OperationWindowICM.Commands.Robot;
using Welbetor.LS.ICM.StartUpView;
using Xunit;

namespace ICM.Tests.Tools
{
    /// <summary>
    /// The main program's command line, as AppNP's start reads it before LoaderICM.InitializeICM.
    /// </summary>
    public class MainProgramTests
    {
        [Fact]
        public void Arguments_SwitchesAreRead_AsTheExternalControllerRelaunchesThem_AndBadLinesAreReported()
        {
            // The external controller relaunches the program with its switch, its process id and
            // the internal address.
            var good = CQ1ArgumentsManagerCreator.Create().ReadArguments(new[]
            {
                "-com", "COM3", "/Maintenance", RobotCommand.EXTERNAL_CONTROL_ARGUMENT, "1234", "net.pipe://localhost/ICM", "/FastTimeLapse",
            });
            // Both "-com" here and "/COM" below are read as the COM switch.
            Assert.Empty(good.ExceptionList);
            Assert.True(good.SpecifyCOM);
            Assert.Equal("COM3", good.COM);
            Assert.True(good.SpecifyMaintenanceMode && good.MaintenanceMode);
            Assert.True(good.SpecifyExteralControl);
            Assert.Equal("1234", good.ProcessID);
            Assert.Equal("net.pipe://localhost/ICM", good.PipeAddress);
            Assert.True(good.SpecifyFastTimeLaps && good.FastTimeLapsMode);
            Assert.False(good.SpecifyOfflineMode || good.SpecifyFast100TimeLaps);

            // A second reader is created for the bad line.
            var bad = CQ1ArgumentsManagerCreator.Create().ReadArguments(new[]
            {
                "COM3", "/COM", "COM4", "/COM", "COM5", RobotCommand.EXTERNAL_CONTROL_ARGUMENT, "1234", "/Offline", "yes",
            });
            // Traced: bare "COM3" follows no switch; the second /COM overlaps, so COM5 is
            // reported; /EXTCTRL 1234 is followed by another switch instead of the address;
            // /Offline takes no value, so "yes" is an error.
            Assert.Equal(new[] { "Unknown Arg:COM3", "Overlap Arg:/COM COM5", "Parameter error:/EXTCTRL 1234", "Parameter error:/Offline yes" },
                bad.ExceptionList.Select(e => e.Message));
            // The first value, COM4, stands, and the overlapping COM5 does not replace it.
            Assert.Equal("COM4", bad.COM);
            // Switches whose parameters failed stay unset.
            Assert.False(bad.SpecifyExteralControl || bad.SpecifyOfflineMode);
        }
    }
}
