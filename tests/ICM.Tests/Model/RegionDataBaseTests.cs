/*
 * Checks that RegionDataBase, given a RegionPathCreator over a temporary folder, returns the
 * YRegions files that exist for an image cursor's well, field and time point. It returns one entry
 * for each object detect setting whose file is present. Only a Nuclei file is written, so the
 * Cells setting finds nothing, and so does a cursor at another time point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The regions an analysis wrote for one image, read back per detected object through the
    /// analysis folder's RegionPathCreator, as RecordingItems sets them up.
    /// </summary>
    public class RegionDataBaseTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// No constructor creates the folder, so it is deleted only if a test made it.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }

        [Fact]
        public void GetYRegions_ReadsTheFilesThatExistForTheCursor()
        {
            var paths = new RegionPathCreator(EFolderDividingMethod.None, this.folder, "Region");
            // The arguments 2, 3 and 4 match the well, field and time point of the first cursor
            // below.
            new YRegions { ObjectName = "Nuclei", Width = 4, Height = 1 }.Save(paths.CreateFilePath(2, 3, 4, "Nuclei"));
            var settings = new List<ObjectDetectSetting> { new ObjectDetectSetting { Name = "Nuclei" }, new ObjectDetectSetting { Name = "Cells" } };
            var db = new RegionDataBase(paths);

            List<YRegions> found = db.GetYRegions(new ImageCursor { WellNumber = 2, FieldIndex = 3, TimePointIndex = 4 }, settings);
            Assert.Equal("Nuclei", Assert.Single(found).ObjectName);

            Assert.Empty(db.GetYRegions(new ImageCursor { WellNumber = 2, FieldIndex = 3, TimePointIndex = 5 }, settings));
            // A cursor with no time point set does not reach the file saved at time point 4.
            Assert.Empty(db.GetYRegions(new ImageCursor { WellNumber = 2, FieldIndex = 3 }, settings));
        }
    }
}
