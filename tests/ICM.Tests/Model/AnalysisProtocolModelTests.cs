using System.Linq;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Model
{
    /// <summary>
    /// The analysis protocol the analysis editors build (detections with their methods, the link
    /// tree), saved with the measurement protocol and read back, and the checks the editors run on it.
    /// </summary>
    public class AnalysisProtocolModelTests
    {
        [Fact]
        public void DefaultProtocol_SurvivesSavingWithItsMethodsAndLinkTree()
        {
            var analysis = AnalysisProtocolProvider.GetDefaultAnalysisProtocol(2);
            var threshold = (ValueData<decimal>)analysis.ObjectDetectSettingList[0].ImagingAlgorithm[0].ParameterList.Single(p => p.Name == "Threshold");
            threshold.Value = 1234;

            var read = MeasurementProtocol.GetInstance(new MeasurementProtocol { AnalysisProtocol = analysis }.GetElement()).AnalysisProtocol;

            var detect = read.ObjectDetectSettingList.Single();
            Assert.Equal(2, detect.ReferenceChannel);
            Assert.Equal(new[] { "Threshold", "Labeling" }, detect.ImagingAlgorithm.Select(m => m.MethodName));
            Assert.Equal(AnalysisMethodType.ObjectDetect, detect.ImagingAlgorithm[0].MethodType);
            Assert.Equal("Object1[1]Threshold", detect.ImagingAlgorithm[0].OutputObjectName);
            Assert.Equal(1234M, detect.ImagingAlgorithm[0].ParameterList.OfType<ValueData<decimal>>().Single().Value);
            Assert.Equal("Object1", read.ObjectLinkSetting.Root.TrgetNode);
        }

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
            link.SubLinkList.Add(once);

            Assert.True(AnalysisProtocolProvider.CheckRelationOfTargetNode(link).Values.All(v => v.Item1 && v.Item2));
            var provider = new AnalysisProtocolProvider();
            provider.SetProtocol(new MeasurementProtocol { AnalysisProtocol = analysis });
            Assert.Equal(new[] { "Object1", "Object2" }, provider.GetLinkedObjectDetectList());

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
            input.Value = "Object1[2]Labeling";

            var refs = AnalysisProtocolProvider.GetReferanceObjectList(new[] { nucleus, cell }.ToList());

            Assert.Empty(refs[nucleus]);
            var found = refs[cell].Single();
            Assert.Equal(0, found.Item1);
            Assert.Same(nucleus, found.Item2);
        }

        [Fact]
        public void SoftFocusParameter_ItemsReadAsSFMethodParametersAfterSaving()
        {
            var sf = SFParameter.GenDefault_ICM(new[] { 1, 2 });
            sf.TargetCh = 2;
            sf.Where(p => p.Method == MethodType.BrightField).Single().Exposure = 25;

            var read = SFParameter.GetInstance(sf.GetElement());

            SFMethodParameter bright = read.SingleOrDefault(p => p.Method == MethodType.BrightField);
            Assert.Equal(25, bright.Exposure);
            Assert.Equal(2, bright.Binning);
            Assert.IsType<GainSelectParameter>(bright.Gain);
            Assert.Equal(2, read.TargetCh);
            Assert.Null(read.SingleOrDefault(p => p.Method == (MethodType)99));
        }
    }
}
