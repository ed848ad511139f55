/*
 * Tests the attachment catalogue: writing the default attachment files into a folder, reloading
 * them, and finding an attachment by ID under the Based and ICM filter modes. It also resolves the
 * additional attachment a measurement protocol refers to, matched by hash, and serializes a
 * measurement context with its attachment and plate. Each test gets a fresh temporary folder, made
 * in the constructor and deleted in Dispose, and the Provider collection keeps these tests from
 * running in parallel with the others in that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The catalogue of attachments: default files, reload by file name pattern, lookup by ID
    /// and the attachment a measurement protocol refers to.
    /// </summary>
    [Collection("Provider")]
    public class AttachmentsInformationTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        public AttachmentsInformationTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void Defaults_AreWrittenAndLoadBackWithTheirHolders()
        {
            // GenDefault writes the defaults into this folder and returns them, so the counts
            // below compare what was written with what the two loaders find.
            string system = Directory.CreateDirectory(Path.Combine(this.folder, "Attachment")).FullName;
            AttachmentsInformation defaults = AttachmentsInformation.GenDefault(system);

            // The filter mode decides which attachments an ID lookup returns, so Based is set
            // before loading; the end of the test switches it.
            var loaded = new AttachmentsInformation { FilterMode = EMachineType.Based };
            loaded.LoadAttachments(system);
            loaded.LoadAdditionalAttachments(system);
            Assert.Equal(defaults.AttachmentList.Count, loaded.AttachmentList.Count);
            Assert.Equal(defaults.AdditionalAttachmentList.Count, loaded.AdditionalAttachmentList.Count);

            // The standard attachment's ID is the numeric value of its type, as text.
            Attachment standard = loaded.GetAttachmentFromID(((int)EAttachmentType.ICMAttachment).ToString());
            Assert.Equal(EAttachmentType.ICMAttachment, standard.AttachmentType);
            Assert.Equal(110m, standard.HolderInfoList[0].LensAccessWindowSize.X);
            Assert.Equal(8.88m, standard.HolderInfoList[0].GuideWallAll.Right);

            // Without a gasket table a container registers on the holding surface (AttachmentProvider.GetSampleHoldingSurfaceDifferenceFromJig_mm).
            var provider = new AttachmentProvider();
            provider.SetAttachment(standard, null);
            // So the expected difference is the attachment's bottom from the jig plus the general
            // dish bottom offset plus 1.0 mm.
            Assert.Equal(provider.BottomFromJigObsOrg_mm + Dish.GeneralDishesBottomOffset_mm + 1.0m, provider.GetSampleHoldingSurfaceDifferenceFromJig_mm(null));

            // (GeAdditionalAttachmentListFromID warns through a WPF message box, which Mono lacks.)
            AdditionalAttachment slides = loaded.AdditionalAttachmentList.Single(a => a.ID == AdditionalAttachment.ID_4Slide);
            Assert.Equal(4, slides.HolderInfoList[0].ContainerSites.Count);
            // Equal hashes show that the reloaded four-slide attachment has the same content as
            // the generated one.
            Assert.Equal(defaults.AdditionalAttachmentList.Single(a => a.ID == AdditionalAttachment.ID_4Slide).XMLDataHash, slides.XMLDataHash);

            // Folder-ID attachments are the only ones found outside the Based mode.
            loaded.FilterMode = EMachineType.ICM;
            // The same ID that Based mode found gives null under ICM.
            Assert.Null(loaded.GetAttachmentFromID(standard.ID));
        }

        [Fact]
        public void AnAdditionalAttachmentBesideAMeasurementProtocol_IsTheCatalogueEntryWithTheSameContent()
        {
            AttachmentsInformation catalogue = AttachmentsInformation.GenDefault(Directory.CreateDirectory(Path.Combine(this.folder, "System")).FullName);
            AdditionalAttachment dishes = catalogue.AdditionalAttachmentList.Single(a => a.ID == AdditionalAttachment.ID_3Dish);
            dishes.Save(Path.Combine(this.folder, "add.xml"));
            // The reference names add.xml in the measurement folder and carries the catalogue
            // entry's version and hash; the lookup answers with the catalogue instance itself.
            var reference = new PathData { Target = ETargetFolder.Measurement, Value = "add.xml", DataVersion = dishes.StructVersion, DataHash = dishes.XMLDataHash.ToString() };

            Assert.Same(dishes, catalogue.GetAdditionalAttachment(reference, this.folder));

            // Even with the file gone, the hash alone still finds the catalogue entry.
            File.Delete(Path.Combine(this.folder, "add.xml"));
            Assert.Same(dishes, catalogue.GetAdditionalAttachment(reference, this.folder));
            // A hash that no entry has gives null.
            reference.DataHash = "1";
            Assert.Null(catalogue.GetAdditionalAttachment(reference, this.folder));
        }

        [Fact]
        public void TheMeasurementContext_IsSavedWithItsAttachmentsGuideWallAndItsPlate()
        {
            // The flat-field calibration saves the context at its end (XmlSerializer).
            var context = new MeasurementContext { SelectedSampleContainer = Microplate.GenDefault_6007430() };
            context.LoadedAttachment.SetAttachment(Attachment.GenDefault_ICMAttachment(), null);

            context.Save(this.folder);

            // Names are matched by local name, so the checks hold whatever namespace the
            // serializer writes.
            XElement saved = XElement.Load(File.OpenRead(Path.Combine(this.folder, "MeasurementContext.xml")));
            XElement wall = saved.Descendants().Single(e => e.Name.LocalName == "GuideWall");
            Assert.Equal("8.88", wall.Attributes().Single(a => a.Name.LocalName == "Right").Value);
            // The plate is stored with a Type attribute that begins with Microplate's full name,
            // which records its concrete type.
            Assert.StartsWith(typeof(Microplate).FullName, (string)saved.Element("SelectedSampleContainer").Attribute("Type"));
        }
    }
}
