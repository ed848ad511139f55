/*
 * Exercises two static checks of AnalysisProtocolProvider on settings built from its defaults. The
 * first checks each link-tree node's relationship flags and the provider's list of linked
 * detections; the second finds which earlier detection a method's input refers to.
 */
using System.Linq;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The checks the analysis editors run on the analysis protocol they build (detections with
    /// their methods, the link tree).
    /// </summary>
    public class AnalysisProtocolModelTests
    {
        [Fact]
        public void LinkTreeCheck_FlagsAnObjectLinkedOneToOneAndOneToMany()
        {
            var analysis = AnalysisProtocolProvider.GetDefaultAnalysisProtocol(1);
            var cell = AnalysisProtocolProvider.GetDefaultObjectDetectSetting("Object2", "Cell", 1);
            analysis.ObjectDetectSettingList.Add(cell);
            var link = analysis.ObjectLinkSetting;
            var once = AnalysisProtocolProvider.GetDefaultSubLinkSetting("Link1", cell);
            once.ParentNode = link.Root.Name;
            var many = AnalysisProtocolProvider.GetDefaultSubLinkSetting("Link2", cell);
            many.ParentNode = link.Root.Name;
            many.Relationship = RelationshipType.OneToMany;
            // Only the one-to-one link is added at first, and with it alone every node passes both
            // flags.
            link.SubLinkList.Add(once);

            Assert.True(AnalysisProtocolProvider.CheckRelationOfTargetNode(link).Values.All(v => v.Item1 && v.Item2));
            var provider = new AnalysisProtocolProvider();
            provider.SetProtocol(new MeasurementProtocol { AnalysisProtocol = analysis });
            Assert.Equal(new[] { "Object1", "Object2" }, provider.GetLinkedObjectDetectList());

            // A one-to-many link to the same Cell target makes both links to it fail the first
            // flag, while the root still passes.
            link.SubLinkList.Add(many);
            var result = AnalysisProtocolProvider.CheckRelationOfTargetNode(link);
            Assert.False(result[once].Item1);
            Assert.False(result[many].Item1);
            Assert.True(result[link.Root].Item1);
        }

        [Fact]
        public void ReferenceList_FindsTheEarlierObjectAMethodReads()
        {
            var nucleus = AnalysisProtocolProvider.GetDefaultObjectDetectSetting("Object1", "Nucleus", 1);
            var cell = AnalysisProtocolProvider.GetDefaultObjectDetectSetting("Object2", "Cell", 2);
            var input = (ValueData<string>)cell.ImagingAlgorithm[0].ParameterList.Single(p => p.Name == "Input");
            // The input names Object1, so Cell reads the nucleus detection.
            input.Value = "Object1[2]Labeling";

            var refs = AnalysisProtocolProvider.GetReferanceObjectList(new[] { nucleus, cell }.ToList());

            // Nucleus reads no other detection, so it still has an entry, but an empty one.
            Assert.Empty(refs[nucleus]);
            var found = refs[cell].Single();
            // The entry for Cell pairs 0 with the very nucleus instance passed in, not a copy.
            Assert.Equal(0, found.Item1);
            Assert.Same(nucleus, found.Item2);
        }
    }
}
