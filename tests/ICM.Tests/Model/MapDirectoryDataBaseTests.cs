using System;
using System.Collections.Generic;
using System.IO;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The map image index of the Preview folder: records added per image, a well cleared with
    /// its files, and the map folders carried to a new experiment folder.
    /// </summary>
    [Collection("Provider")]
    public class MapDirectoryDataBaseTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        public MapDirectoryDataBaseTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        private static YCVImage Image(int well, string relativePath)
        {
            var image = new YCVImage(2, 2);
            image.Description.WellNumber = well;
            image.Description.FileNameRelativePath = relativePath;
            image.Description.Magnification = 10;
            image.Description.CalibTableRow = 1.02m;
            return image;
        }

        [Fact]
        public void Add_RecordsEachWellFolderOnce_AndClearDeletesTheWellsFiles()
        {
            var sent = new List<YCVImage>();
            var db = new MapDirectoryDataBase { SendMapIndex = sent.Add };
            db.Initialize();
            db.Add(Image(1, @"W0001\W0001F001.tif"));
            db.Add(Image(1, @"W0001\W0001F002.tif"));
            db.Add(Image(2, @"W0002\W0002F001.tif"));

            Assert.Equal(3, sent.Count);
            Assert.Equal(2, db.MapDirectory.Count);
            Assert.Equal(10.2m, db.MapDirectory[0].Magnification);

            string well1 = Directory.CreateDirectory(Path.Combine(this.folder, "W0001")).FullName;
            File.WriteAllText(Path.Combine(well1, "W0001F001.tif"), "x");
            db.Clear(1, this.folder);

            Assert.False(Directory.Exists(well1));
            Assert.Equal("W0002", Assert.Single(db.MapDirectory).FolderPath);
            db.Save(this.folder);
            Assert.True(File.Exists(Path.Combine(this.folder, "MapDirectory.xml")));
        }

        [Fact]
        public void CopyMapDirecotry_OnTheSameVolume_LinksEveryFileIntoTheNewPreviewFolder()
        {
            var db = new MapDirectoryDataBase { SendMapIndex = i => { } };
            db.Initialize();
            db.Add(Image(3, @"W0003\a.tif"));
            string oldPreview = Path.Combine(this.folder, "Old", "Preview");
            string newPreview = Path.Combine(this.folder, "New", "Preview");
            string source = Directory.CreateDirectory(Path.Combine(oldPreview, "Map", "W0003", "Sub")).Parent.FullName;
            File.WriteAllText(Path.Combine(source, "a.tif"), "a");
            File.WriteAllText(Path.Combine(source, "Sub", "b.tif"), "b");
            string updated = null;
            db.UpdatedMapFolderAction = (oldFolder, newFolder) => updated = newFolder;

            Assert.False(db.IsBusyCopyMapDirectory(oldPreview, newPreview));
            db.CopyMapDirecotry(oldPreview, newPreview);

            Assert.Equal("a", File.ReadAllText(Path.Combine(newPreview, "Map", "W0003", "a.tif")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(newPreview, "Map", "W0003", "b.tif")));
            Assert.Equal(newPreview, updated);
        }
    }
}
