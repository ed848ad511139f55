using System;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The catalogue of sample containers: default files written at start, loaded back by type,
    /// and the container that a protocol refers to found again by its content hash.
    /// </summary>
    [Collection("Provider")]
    public class ContainersInformationTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        public ContainersInformationTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void Defaults_AreWrittenOnceAndLoadBackIntoTheirTypedLists()
        {
            string system = Path.Combine(this.folder, "Container");
            Directory.CreateDirectory(system);
            ContainersInformation defaults = ContainersInformation.GenDefault(system);
            Assert.Equal(defaults.TotalCount, Directory.GetFiles(system, "*.xml").Length);
            // The 60 mm dish is routed by its type into its own list, and the jig by its product ID.
            Assert.Single(defaults.Dish60mms);
            Assert.Single(defaults.Jigs);

            // A user edit to a file of the same version survives the next start; an older file is replaced.
            Microplate plate = defaults.WellPlates.First();
            plate.LeftMarginOffset_mm = 0.25m;
            plate.Save(plate.ReadPath);
            Dish dish = defaults.Dishes.First();
            SampleContainer old = SampleContainer.Load(dish.ReadPath);
            old.FileInformation.Version = "0.9";
            old.WellTopWidth_mm = 1m;
            old.Save(old.ReadPath);
            ContainersInformation.GenDefault(system);

            var loaded = new ContainersInformation();
            loaded.LoadContaineres(system, ETargetFolder.System);
            Assert.Equal(defaults.TotalCount, loaded.TotalCount);
            Assert.Equal(0.25m, loaded.WellPlates.Single(p => p.ProductID == plate.ProductID).LeftMarginOffset_mm);
            Dish reloaded = loaded.Dishes.Single(d => d.ProductID == dish.ProductID);
            Assert.Equal(dish.WellTopWidth_mm, reloaded.WellTopWidth_mm);
            Assert.Equal(dish.XMLDataHash, reloaded.XMLDataHash);
            Assert.IsType<Dish60mm>(loaded.Dish60mms.Single());
            Assert.Equal(ETargetFolder.System, reloaded.TargetFolder);
        }

        [Fact]
        public void AContainerBesideAMeasurementProtocol_IsTheCatalogueEntryWithTheSameContent()
        {
            string system = Directory.CreateDirectory(Path.Combine(this.folder, "System")).FullName;
            ContainersInformation catalogue = ContainersInformation.GenDefault(system);
            CoverGlassChamber chamber = catalogue.CoverGlassChambers.First();

            string copy = Path.Combine(this.folder, "container.xml");
            chamber.Save(copy);
            var reference = new PathData { Target = ETargetFolder.Measurement, Value = "container.xml", DataVersion = chamber.StructVersion, DataHash = chamber.XMLDataHash.ToString() };
            Assert.Same(chamber, catalogue.GetSampleContainer(reference, this.folder));

            // A copy whose content was changed is used as it is.
            SampleContainer changed = SampleContainer.Load(copy);
            changed.RowPitch_mm += 1m;
            changed.Save(copy);
            SampleContainer own = catalogue.GetSampleContainer(reference, this.folder);
            Assert.NotSame(chamber, own);
            Assert.Equal(chamber.RowPitch_mm + 1m, ((CoverGlassChamber)own).RowPitch_mm);

            // Without the file the hash finds the catalogue entry; an older hash listed by the entry matches too.
            File.Delete(copy);
            Assert.Same(chamber, catalogue.GetSampleContainer(reference, this.folder));
            chamber.LegacyHashList.Add("12345");
            reference.DataHash = "12345";
            Assert.Same(chamber, catalogue.GetSampleContainer(reference, this.folder));
            reference.DataHash = "999";
            Assert.Null(catalogue.GetSampleContainer(reference, this.folder));
        }
    }
}
