/*
 * Checks the estimated time of one time-lapse round. With 2 fields, 3 slices and one 100 ms
 * channel, the estimate is 2 × 3 × 100 = 600 ms. A mounted auto-focus unit adds
 * AutoFocusTimePerField_ms for each field.
 */
using System;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The time estimate the time-lapse condition shows (TimelapseConditionViewModel.EstimatedTimeOfOneTimeLapse).
    /// </summary>
    public class EstimateIndexCalculaterTests
    {
        [Fact]
        public void OneTimeLapse_SumsTheSlicesExposuresOfEachField_AndItsAutoFocusWhenTheUnitIsMounted()
        {
            var channel = new Channel { Number = 1 };
            channel.LightSource.Exposure = 100M;
            var protocol = new ImagingProtocol
            {
                ChannelList = new ChannelList { channel },
                ZSetting = new ZSetting { Slices = 3 },
                Wells = new Wells { new Well { Number = 1, Areas = { new Area { Fields = { new Field(), new Field() } } } } },
            };

            Assert.Equal(TimeSpan.FromMilliseconds(2 * 3 * 100), EstimateIndexCalculater.GetEstimatedTimeOfOneTimeLapse(protocol, false));
            Assert.Equal(TimeSpan.FromMilliseconds(2 * (3 * 100 + EstimateIndexCalculater.AutoFocusTimePerField_ms)),
                EstimateIndexCalculater.GetEstimatedTimeOfOneTimeLapse(protocol, true));
        }
    }
}
