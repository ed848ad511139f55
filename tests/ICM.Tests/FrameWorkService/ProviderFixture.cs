using System;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.FrameWorkService;
using Xunit;

namespace ICM.Tests.FrameWorkService
{
    /// <summary>
    /// Provider is a process-wide singleton whose folders must be set before its first use, as
    /// the program's loader does; every test that touches it shares this one set-up.
    /// </summary>
    public class ProviderFixture
    {
        public ProviderFixture()
        {
            LogFolder = Path.Combine(Path.GetTempPath(), "icm-tests-" + Guid.NewGuid().ToString("N"), "SystemLog");
            Provider.SystemLogOutputFolder = LogFolder;
            Provider.AlarmDefineFolder = AppDomain.CurrentDomain.BaseDirectory;
            Provider.AlarmDefineFile = "AlarmDefine.xml";
        }

        public string LogFolder { get; }

        public Provider Provider => Provider.Current;

        /// <summary>The system logs of every day written, in order.</summary>
        public string ReadSystemLog()
        {
            return string.Concat(Directory.GetFiles(LogFolder, LogManager.SystemLogPrefix + "*.txt").OrderBy(path => path).Select(path =>
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }));
        }
    }

    [CollectionDefinition("Provider")]
    public class ProviderCollection : ICollectionFixture<ProviderFixture>
    {
    }
}
