using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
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

        private static Outline Outline(int x, params double[] xy)
        {
            var outline = new Outline { LocationBaseX = x, LocationBaseY = x + 1, Width = 8, Height = 9 };
            for (int i = 0; i < xy.Length; i += 2)
            {
                outline.OutlinePoints.Add(new Point(xy[i], xy[i + 1]));
            }
            return outline;
        }

        private static YRegions Sample()
        {
            var regions = new YRegions
            {
                ObjectName = "Nuclei",
                TableName = "Table1",
                ObjectDataName = "NucleiData",
                Width = 512,
                Height = 3,
                NumImages = 3,
                Type = RegionType.Region3D,
                Ch = 2,
                ZTarget = ZTargetType.MIP,
                LinkTrees = new LinkTrees(),
            };
            regions.LinkTrees.NodePath.Add("Cell", new List<int> { 0, 2 });
            regions.LinkTrees.LinkNameToDetectNameDic.Add("Cell", "Nuclei");
            // One tree, reached from its linked object, its link and its node's object.
            var tree = new LinkTree { UniqueID = 3, Name = "Tree1", ObjectID = 7 };
            tree.Root.Children.Add(new LinkTreeNode { Children = { new LinkTreeNode(), new LinkTreeNode(), new LinkTreeNode { ObjectIndices = { 5 }, UniqueIndices = { 7 } } } });
            regions.LinkTrees.TreeFromLinkOIDDic.Add(7, tree);
            regions.LinkTrees.TreeFromLinkUIDDic.Add(7, tree);
            regions.LinkTrees.TreeFromNodeOIDDic.Add("Cell", new Dictionary<int, LinkTree> { { 5, tree } });
            regions.Add(new YRegion
            {
                LocationBaseX = 10, LocationBaseY = 20, LocationBaseZ = 1, Width = 30, Height = 40, Depth = 2,
                ObjectOutline = new List<Outline> { Outline(10, 0.5, 1, 2, 3), Outline(11) },
                Label = 5,
                ParentLabel = new LabelInfo(1, 9),
                ChannelLink = new List<LabelInfo> { new LabelInfo(0, 3), new LabelInfo(2, 4) },
                IsLinked = true,
                ObjectDataID = 7,
            });
            regions.Add(new YRegion
            {
                LocationBaseX = 1, Width = 2, Height = 3, Depth = 1,
                ObjectOutline = new List<Outline> { Outline(1, 4, 5) },
                Label = 6,
                ObjectDataID = 8,
            });
            return regions;
        }

        [Fact]
        public void SaveThenLoad_GivesBackHeaderRegionsAndLinkTreeAndDropsUnlinkedRegions()
        {
            string path = Path.Combine(this.folder, "Region", "Nuclei.rgn");
            Sample().Save(path);

            YRegions loaded = YRegions.Load(path);

            Assert.Equal("Nuclei", loaded.ObjectName);
            Assert.Equal("Table1", loaded.TableName);
            Assert.Equal("NucleiData", loaded.ObjectDataName);
            Assert.Equal(new[] { 512, 3, 3, 2 }, new[] { loaded.Width, loaded.Height, loaded.NumImages, loaded.Ch });
            Assert.Equal(RegionType.Region3D, loaded.Type);
            Assert.Equal(ZTargetType.MIP, loaded.ZTarget);
            Assert.Equal(new List<int> { 0, 2 }, loaded.LinkTrees.NodePath["Cell"]);
            Assert.Equal("Nuclei", loaded.LinkTrees.LinkNameToDetectNameDic["Cell"]);
            LinkTree tree = loaded.LinkTrees.TreeFromNodeOIDDic["Cell"][5];
            Assert.Same(tree, loaded.LinkTrees.TreeFromLinkOIDDic[7]);
            Assert.Same(tree, loaded.LinkTrees.TreeFromLinkUIDDic[7]);
            Assert.Equal(new object[] { 3, "Tree1", 7 }, new object[] { tree.UniqueID, tree.Name, tree.ObjectID });
            Assert.Equal(new List<int> { 5 }, tree.GetNode(loaded.LinkTrees.NodePath["Cell"]).ObjectIndices);

            YRegion region = Assert.Single(loaded);
            Assert.Equal(new[] { 10, 20, 1, 30, 40, 2 }, new[] { region.LocationBaseX, region.LocationBaseY, region.LocationBaseZ, region.Width, region.Height, region.Depth });
            Assert.Equal(5u, region.Label);
            Assert.Equal(new LabelInfo(1, 9), region.ParentLabel);
            Assert.Equal(new[] { new LabelInfo(0, 3), new LabelInfo(2, 4) }, region.ChannelLink);
            Assert.True(region.IsLinked);
            Assert.Equal(7, region.ObjectDataID);
            Assert.Equal(2, region.ObjectOutline.Count);
            Assert.Equal(new[] { new Point(0.5, 1), new Point(2, 3) }, region.ObjectOutline[0].OutlinePoints);
            Assert.Empty(region.ObjectOutline[1].OutlinePoints);
            Assert.Equal(11, region.ObjectOutline[1].LocationBaseX);
        }

        [Fact]
        public void Load_CanKeepUnlinkedRegionsAndSkipTheLinkTree()
        {
            string path = Path.Combine(this.folder, "r.rgn");
            YRegions sample = Sample();
            sample.ObjectName = null;
            sample.Save(path);

            YRegions loaded = YRegions.Load(path, false, false);

            Assert.Null(loaded.LinkTrees);
            Assert.Null(loaded.ObjectName);
            Assert.Equal(new uint[] { 5, 6 }, loaded.Select(r => r.Label));
            YRegion second = loaded[1];
            Assert.Null(second.ParentLabel);
            Assert.Null(second.ChannelLink);
            Assert.False(second.IsLinked);
            Assert.Equal(8, second.ObjectDataID);
            Assert.Equal(new Point(4, 5), second.ObjectOutline.Single().OutlinePoints.Single());
        }

        [Fact]
        public void Load_OfAMissingFileThrows()
        {
            Assert.Throws<FileNotFoundException>(() => YRegions.Load(Path.Combine(this.folder, "none.rgn")));
        }
    }
}
