/*
 * Checks that the dividing method chosen for a recording puts each image file and each analysis
 * region file under the same well, field or time-point subfolder. It also checks that an imaging
 * result saves that method under the name the ICE reader uses and loads it back. Each test
 * instance works in its own temporary folder, which Dispose deletes, and the Provider collection
 * keeps these tests from running in parallel with the others in that collection.
 */
using System;
using System.IO;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Report.ICEFormat;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.ImageLib
{
    /// <summary>
    /// The user's folder dividing: a recording's images, and its analysis's region files, go in
    /// the folder of their well, field or time point.
    /// </summary>
    [Collection("Provider")]
    public class FolderDividingTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance gives every test its own folder, so files left by one
        /// test cannot reach another.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// With None the empty subfolder drops out of Path.Combine, giving Image/file; each other
        /// method names the description's well, field or time point with four digits (well 2 gives
        /// Well0002).
        /// </summary>
        [Theory]
        [InlineData(EFolderDividingMethod.None, "")]
        [InlineData(EFolderDividingMethod.WellSeparate, "Well0002")]
        [InlineData(EFolderDividingMethod.Separate, "Field0003")]
        [InlineData(EFolderDividingMethod.Serial, "TimePoint0004")]
        public void ImagesAndRegions_GoInTheFolderOfTheirDividing(EFolderDividingMethod method, string subFolder)
        {
            var items = new RecordingItems();
            items.SetImagingItems(this.folder, "M1", method);
            var image = new ImageDescription { WellNumber = 2, F = 3, T = 4, Z = 1, ChannelNumber = 1 };
            string measurement = Path.Combine(this.folder, "M1");
            // The method returns the measurement folder, and the file name relative to it holds
            // Image, the subfolder and the well, field, time point, Z (three digits) and channel.
            Assert.Equal(measurement, items.ImageFileNameCreator.CreateFilePathRec(this.folder, "M1", image, 1, out string fileName));
            Assert.Equal(Path.Combine("Image", subFolder, "W0002F0003T0004Z001C1.tif"), fileName);

            items.SetAnalysisItems(measurement, "Analysis_1", false);
            // Region files take the same subfolder under the analysis folder; their name drops Z
            // and channel and ends with the region's name.
            Assert.Equal(Path.Combine(measurement, "Analysis_1", "Region", subFolder, "W0002F0003T0004_Cells.rgn"), items.RegionPathCreator.CreateFilePath(2, 3, 4, "Cells"));
            items.ResetAnalysisItem();
        }

        [Fact]
        public void TheImagingResult_NamesTheDividingAsTheICEReaderReadsIt()
        {
            string path = Path.Combine(this.folder, "ImagingResult.xml");
            Directory.CreateDirectory(this.folder);
            var result = new ImagingResult();
            result.ImageDataInfo.FolderDividingMethod = EFolderDividingMethod.Separate;
            result.Save(path);
            // The XML must carry the reader's own constant for field dividing, and the load must
            // map it back to Separate.
            Assert.Contains("FolderDividingMethod=\"" + ICMReader.FOLDERDIVIDING_FIELD + "\"", File.ReadAllText(path));
            Assert.Equal(EFolderDividingMethod.Separate, ImagingResult.Load(path).ImageDataInfo.FolderDividingMethod);
        }
    }
}
