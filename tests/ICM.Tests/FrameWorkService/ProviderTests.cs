/*
 * Checks the Provider singleton's logging and alarms through the shared fixture, which points the
 * system log at a temporary folder. It covers records written to the day's system log, trace
 * records held back while suppressed, an alarm passed to listeners and logged, a measurement log
 * with its own set of records, and deletion of old log files by size. Tests read the whole log
 * folder back, so each one looks for a marker of its own rather than for the log's full content.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.FrameWorkService;
using Xunit;

namespace ICM.Tests.FrameWorkService
{
    /// <summary>
    /// Shares ProviderFixture with the other Provider tests; xUnit runs tests of one collection one
    /// at a time, so their writes to the shared singleton do not interleave.
    /// </summary>
    [Collection("Provider")]
    public class ProviderTests
    {
        private readonly ProviderFixture fixture;

        public ProviderTests(ProviderFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void WriteLog_AppendsRecordsToTheDaysSystemLog()
        {
            // A new GUID tells this test's records apart from the others in the shared log.
            string marker = Guid.NewGuid().ToString();
            // Days formatted as the log file name uses them.
            string before = DateTime.Now.ToString(CV1000DateFormat.DateFormat);
            fixture.Provider.WriteLog(new OperationLog { Information = "Start application. " + marker });
            // An exception record: the type and message of its inner exception are expected in the
            // log.
            fixture.Provider.WriteLog(new HandledException { InnerException = new InvalidOperationException("boom"), Information = marker });
            string after = DateTime.Now.ToString(CV1000DateFormat.DateFormat);

            Assert.True(fixture.Provider.IsOpenSystemLog);
            // The log is named after the day of the write, on either side of a midnight the writes may cross.
            Assert.Contains(new[] { before, after }, day => File.Exists(Path.Combine(fixture.LogFolder, fixture.Provider.SystemLogPrefix + day + "_" + Environment.UserName + ".txt")));
            // ReadSystemLog joins every day's file, opened with shared read-write access, since
            // the provider may still hold it open.
            string log = fixture.ReadSystemLog();
            Assert.Contains("<Information>Start application. " + marker + "</Information>", log);
            Assert.Contains("InvalidOperationException: boom", log);
        }

        [Fact]
        public void SuppressesTraceLog_KeepsTraceRecordsOutOfTheLog()
        {
            string hidden = Guid.NewGuid().ToString();
            string shown = Guid.NewGuid().ToString();
            try
            {
                // Set inside the try so the finally turns suppression off even if the write
                // throws; left on, it would hide the traces of later tests.
                fixture.Provider.SuppressesTraceLog = true;
                fixture.Provider.WriteLog(new TraceLog { ClassName = "C", MethodName = "M", Information = hidden });
            }
            finally
            {
                fixture.Provider.SuppressesTraceLog = false;
            }
            // Written after suppression ends, so it must appear.
            fixture.Provider.WriteLog(new TraceLog { ClassName = "C", MethodName = "M", Information = shown });

            string log = fixture.ReadSystemLog();
            Assert.DoesNotContain(hidden, log);
            // Trace records carry ClassName and MethodName as attributes and the information as
            // element text.
            Assert.Contains("ClassName=\"C\" MethodName=\"M\">" + shown + "</TraceLog>", log);
        }

        [Fact]
        public void RaiseAlarm_NotifiesListenersWithTheDefinedTextAndLogsIt()
        {
            AlarmBase received = null;
            // Captures the alarm passed to listeners.
            EventHandler<AlarmBase> handler = (s, a) => received = a;
            fixture.Provider.AlarmOccurred += handler;
            try
            {
                fixture.Provider.RaiseError(AlarmDefines.TEST_ERROR, true, new[] { EDialogButton.OK }, null);
            }
            finally
            {
                // Unsubscribed in the finally so later alarms do not reach this test's closure.
                fixture.Provider.AlarmOccurred -= handler;
            }

            Assert.IsType<Error>(received);
            Assert.Equal((int)AlarmDefines.TEST_ERROR, received.Info.Code);
            // The title comes from the alarm definitions the fixture points at.
            Assert.False(string.IsNullOrEmpty(received.Title));
            Assert.Contains("<Error Occurred=", fixture.ReadSystemLog());
        }

        [Fact]
        public void MeasurementLog_HoldsOperationRecordsAndAlarmsButNotTraces()
        {
            // A sibling of the SystemLog folder under the fixture's temporary root.
            string folder = Path.Combine(Path.GetDirectoryName(fixture.LogFolder), "Measurement");
            fixture.Provider.OpenMeasurementLog(folder);
            try
            {
                fixture.Provider.WriteLog(new OperationLog { Kind = LogKind.Warning, Information = "measured" });
                fixture.Provider.WriteLog(new TraceLog { Information = "trace only" });
                fixture.Provider.RaiseCaution(AlarmDefines.TEST_CAUTION);
            }
            finally
            {
                // Closed in the finally so the measurement log is not left open for other tests.
                fixture.Provider.CloseMeasurementLog();
            }

            string[] files = Directory.GetFiles(folder, "MeasurementLog*.txt");
            Assert.Single(files);
            // Each line is parsed as a whole XML element, one record per line.
            var records = File.ReadAllLines(files[0]).Select(XElement.Parse).ToList();
            // The trace record is missing, and the caution follows the operation record in write
            // order.
            Assert.Equal(new[] { "OperationLog", "Caution" }, records.Select(r => r.Name.LocalName));
            Assert.Equal("Warning", (string)records[0].Attribute("Kind"));
            Assert.NotNull(records[1].Attribute("Occurred"));
            Assert.Equal(((int)AlarmDefines.TEST_CAUTION).ToString(), (string)records[1].Attribute("Code"));
        }

        [Fact]
        public void DeleteOldLog_RemovesTheOldestFilesPastFiveMegabytesAUnit()
        {
            // Makes sure today's log exists so its survival can be checked at the end.
            fixture.Provider.WriteLog(new OperationLog { Information = "current" });
            string older = Path.Combine(fixture.LogFolder, LogManager.SystemLogPrefix + "20000101_a.txt");
            string newer = Path.Combine(fixture.LogFolder, LogManager.SystemLogPrefix + "20000102_a.txt");
            // Two 3 MB files make 6 MB of old logs.
            File.WriteAllBytes(older, new byte[3 * 1024 * 1024]);
            File.WriteAllBytes(newer, new byte[3 * 1024 * 1024]);
            // The write times are set so that the older file is the older one by both name and
            // time.
            File.SetLastWriteTime(older, new DateTime(2000, 1, 1));
            File.SetLastWriteTime(newer, new DateTime(2000, 1, 2));

            // With 1 the limit is 5 MB: the 6 MB plus today's log exceed it, and removing the
            // older file is enough.
            fixture.Provider.DeleteOldLog(1);

            Assert.False(File.Exists(older));
            Assert.True(File.Exists(newer));
            // With 0 the newer old file goes too, while today's log is kept.
            fixture.Provider.DeleteOldLog(0);
            Assert.False(File.Exists(newer));
            Assert.Contains("current", fixture.ReadSystemLog());
        }
    }
}
