/*
 * Checks that AnalysisProtocolProvider.GetRegionViewSettingList yields one outline display setting
 * for each detected object, in the order of the protocol's object detect settings. A setting
 * already kept in the protocol's view setting is returned as it is. A missing one is made from the
 * object's name and caption and added to the protocol, and a second call returns the same
 * instances.
 */
using System.Linq;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The outline display settings of the detected objects, as the region adjust panel reads them
    /// from the analysis protocol and the analysis folder's AnalysisViewSetting keeps them.
    /// </summary>
    public class RegionViewSettingTests
    {
        /// <summary>
        /// Builds a provider whose protocol has one object detect setting for each name, captioned
        /// with the name followed by " caption".
        /// </summary>
        private static AnalysisProtocolProvider ProviderFor(params string[] objectNames)
        {
            var analysis = new AnalysisProtocol();
            foreach (var name in objectNames)
            {
                analysis.ObjectDetectSettingList.Add(new ObjectDetectSetting { Name = name, Caption = name + " caption" });
            }
            var provider = new AnalysisProtocolProvider();
            provider.SetProtocol(new MeasurementProtocol { AnalysisProtocol = analysis });
            return provider;
        }

        [Fact]
        public void EachObjectGetsOneSetting_MadeOnceAndKeptInTheProtocol()
        {
            var provider = ProviderFor("Nucleus", "Cell");
            var edited = new RegionViewSetting { Name = "Cell", Caption = "Cell", IsFill = true, StrokeThickness = 3 };
            provider.AnalysisProtocol.ViewSetting = new AnalysisViewSetting();
            provider.AnalysisProtocol.ViewSetting.RegionViewSettingList.Add(edited);

            var settings = provider.GetRegionViewSettingList();

            Assert.Equal(new[] { "Nucleus", "Cell" }, settings.Select(s => s.Name));
            // The stored setting is returned as the same instance rather than a fresh one, so its
            // fill and stroke thickness survive.
            Assert.Same(edited, settings[1]);
            Assert.Equal("Nucleus caption", settings[0].Caption);
            // Only the missing Nucleus setting was added: one kept plus one made gives two.
            Assert.Equal(2, provider.AnalysisProtocol.ViewSetting.RegionViewSettingList.Count);
            Assert.Same(settings[0], provider.GetRegionViewSettingList()[0]);
        }
    }
}
