/*
 * Checks that a default laser log built from an equipment configuration keeps only the laser
 * entries, in list order and all mounted, and that loading from an absent file yields an empty
 * log.
 */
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
        public void LaserExchangeLog_ListsTheLasersOnly_AndAMissingFileGivesAnEmptyLog()
        {
            var config = new EquipmentConfiguration();
            config.LightSourceList.Add(new Laser { LightSourceIndex = 1, Name = "405nm" });
            config.LightSourceList.Add(new Lamp { LightSourceIndex = 5, Name = "Halogen" });
            config.LightSourceList.Add(new Laser { LightSourceIndex = 2, Name = "488nm" });

            LaserLogList log = LaserLogList.GenDefault(config);
            // The lamp at index 5 sits between the two lasers and is expected to be skipped.
            Assert.Equal(new[] { 1, 2 }, log.Select(l => l.LightSourceIndex));
            Assert.All(log, l => Assert.True(l.IsMounted));

            // A new GUID makes the file name unique, so no file exists at that path.
            string path = Path.Combine(Path.GetTempPath(), "icm-laserlog-" + Guid.NewGuid().ToString("N") + ".xml");
            Assert.Empty(LaserLogList.Load(path));
        }
    }
}
