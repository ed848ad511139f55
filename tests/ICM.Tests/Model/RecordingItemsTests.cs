using System;
using System.IO;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The folders and databases of one recording and its analysis.
    /// </summary>
    [Collection("Provider")]
    public class RecordingItemsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        public RecordingItemsTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void ImagingThenAnalysisItems_MakeTheFoldersAndAFeatureDatabase_AndResetReleasesThem()
        {
            var items = new RecordingItems();
            items.SetImagingItems(this.folder, "20240101T000000_", EFolderDividingMethod.None);
            string measurement = Path.Combine(this.folder, "20240101T000000_");
            Assert.Equal(measurement, items.ImageDatabase.SourceFolder);
            Assert.Equal(Path.Combine(measurement, "Map"), items.MapFolder);

            items.SetAnalysisItems(measurement, Path.Combine("Analyses", "Analysis_1"), true);
            string analysis = Path.Combine(measurement, "Analyses", "Analysis_1");
            Assert.True(File.Exists(Path.Combine(analysis, RecordingItems.Feature_DB_Name)));
            Assert.Equal(Path.Combine(analysis, ReportMaker.REPORT_DIRECTORY_NAME), items.ReportFolder);
            Assert.EndsWith(Path.Combine("Analysis_1", "Region", "W0001F0001T0001_Cells.rgn"), items.RegionPathCreator.CreateFilePath(1, 1, 1, "Cells"));

            items.ResetAnalysisItem();
            Assert.Null(items.FeatureDataBase);
            Assert.Null(items.AnalysisRelativePath);
            Assert.Null(items.ReportFolder);
        }
    }
}
