/*
 * Saves region sets to .rgn files in a per-test temporary folder and loads them back, checking how
 * link trees and unlinked regions are treated. Sample builds two regions, one linked, plus a
 * single tree entered under three lookup keys. The tests load with defaults and with both Load
 * flags false, then load an absent file, a repacked file with its last payload byte overwritten,
 * and a region whose outline list holds a null slot. Dispose removes the folder only if a test
 * created it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Ionic.Zip;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Xunit;

namespace ICM.Tests.ModelData
{
    public class YRegionsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }

        private static YRegions Sample()
        {
            var regions = new YRegions { ObjectName = string.Empty, LinkTrees = new LinkTrees() };
            // One tree, reached from its linked object, its link and its node's object.
            var tree = new LinkTree { UniqueID = 3, Name = "Tree1", ObjectID = 7 };
            // The same tree object is registered under the linked object key, the link key and the
            // node's object ID, so after loading the three lookups can be checked for one shared
            // instance.
            regions.LinkTrees.TreeFromLinkOIDDic.Add(7, tree);
            regions.LinkTrees.TreeFromLinkUIDDic.Add(7, tree);
            regions.LinkTrees.TreeFromNodeOIDDic.Add("Cell", new Dictionary<int, LinkTree> { { 5, tree } });
            regions.Add(new YRegion { Label = 5, IsLinked = true, ObjectDataID = 1 });
            regions.Add(new YRegion { Label = 6, ObjectDataID = 2 });
            return regions;
        }

        [Fact]
        public void SaveThenLoad_SharesOneLinkTreeAmongItsKeys_AndDropsUnlinkedRegions()
        {
            // The Region subfolder does not exist yet, so Save is expected to create it.
            string path = Path.Combine(this.folder, "Region", "Nuclei.rgn");
            Sample().Save(path);

            YRegions loaded = YRegions.Load(path);

            LinkTree tree = loaded.LinkTrees.TreeFromNodeOIDDic["Cell"][5];
            Assert.Same(tree, loaded.LinkTrees.TreeFromLinkOIDDic[7]);
            Assert.Same(tree, loaded.LinkTrees.TreeFromLinkUIDDic[7]);
            // A default load keeps only the linked region, label 5, and drops unlinked label 6.
            Assert.Equal(5u, Assert.Single(loaded).Label);
        }

        [Fact]
        public void Load_CanKeepUnlinkedRegionsAndSkipTheLinkTree_AndAnEmptyNameComesBackNull()
        {
            string path = Path.Combine(this.folder, "r.rgn");
            Sample().Save(path);

            // With both flags false the link tree is not read, both regions are kept, and the
            // empty object name written by Sample comes back null.
            YRegions loaded = YRegions.Load(path, false, false);

            Assert.Null(loaded.LinkTrees);
            Assert.Null(loaded.ObjectName);
            Assert.Equal(new uint[] { 5, 6 }, loaded.Select(r => r.Label));
        }

        [Fact]
        public void Load_OfAMissingFileThrows()
        {
            Assert.Throws<FileNotFoundException>(() => YRegions.Load(Path.Combine(this.folder, "none.rgn")));
        }

        [Fact]
        public void Load_OfAFileWithABrokenLinkTreeThrowsToTheCaller()
        {
            string saved = Path.Combine(this.folder, "saved.rgn");
            Sample().Save(saved);
            byte[] payload;
            using (var zip = ZipFile.Read(saved))
            using (var stream = new MemoryStream())
            {
                zip.Entries.First().Extract(stream);
                payload = stream.ToArray();
            }

            // The link tree XML ends the payload; without its last '>' it is not well formed.
            payload[payload.Length - 1] = (byte)' ';
            string path = Path.Combine(this.folder, "broken.rgn");
            using (var zip = new ZipFile())
            {
                // The changed payload is repacked as the single entry Regions, so the file still
                // opens as a zip and fails only when its XML is parsed.
                zip.AddEntry("Regions", payload);
                zip.Save(path);
            }

            Assert.Throws<XmlException>(() => YRegions.Load(path));
        }

        [Fact]
        public void SaveThenLoad_KeepsAnEmptyOutlineSlot_AndSavesItAgain()
        {
            string path = Path.Combine(this.folder, "slices.rgn");
            var regions = new YRegions();
            regions.Add(new YRegion
            {
                Label = 1,
                ObjectDataID = 1,
                Depth = 2,
                ObjectOutline = new List<Outline> { new Outline { LocationBaseX = 3, LocationBaseY = 4, Width = 5, Height = 6 }, null },
            });
            regions.Save(path);

            // The outline list keeps its length of two with null in the second slot, and a further
            // save and load of the read region keeps that null.
            YRegion loaded = Assert.Single(YRegions.Load(path, false, false));
            Assert.Equal(2, loaded.ObjectOutline.Count);
            Assert.Equal(5, loaded.ObjectOutline[0].Width);
            Assert.Null(loaded.ObjectOutline[1]);

            // A region read with an empty slot is written back as it is.
            YRegions.Load(path, false, false).Save(path);
            Assert.Null(Assert.Single(YRegions.Load(path, false, false)).ObjectOutline[1]);
        }
    }
}
