using System;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.ModelData
{
    public class LaserLogListTests
    {
        [Fact]
        public void LaserExchangeLog_ListsTheLasersAndKeepsAResetThroughTheFile()
        {
            var config = new EquipmentConfiguration();
            config.LightSourceList.Add(new Laser { LightSourceIndex = 1, Name = "405nm" });
            config.LightSourceList.Add(new Lamp { LightSourceIndex = 5, Name = "Halogen" });
            config.LightSourceList.Add(new Laser { LightSourceIndex = 2, Name = "488nm" });

            LaserLogList log = LaserLogList.GenDefault(config);
            Assert.Equal(new[] { 1, 2 }, log.Select(l => l.LightSourceIndex));
            Assert.All(log, l => Assert.Equal(0, l.TotalEmissionTime));

            // A laser exchange keeps the outgoing laser's total in its history and starts at 0.
            log[0].ResetHistory.Add(new LaserLog { LightSourceIndex = 1, Name = "405nm", TotalEmissionTime = 3600000, IsMounted = false });
            log[1].TotalEmissionTime = 1234;
            string path = Path.Combine(Path.GetTempPath(), "icm-laserlog-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                log.Save(path);
                LaserLogList read = LaserLogList.Load(path);

                Assert.Equal(2, read.Count);
                Assert.Equal(1234, read.Single(l => l.Name == "488nm").TotalEmissionTime);
                LaserLog old = read.Single(l => l.Name == "405nm").ResetHistory.Single();
                Assert.Equal(3600000, old.TotalEmissionTime);
                Assert.False(old.IsMounted);
                Assert.Empty(LaserLogList.Load(path + ".missing"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
