using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;
using static Welbetor.LS.ICM.Model.Models.TargetSearchProtocolValidator;

namespace ICM.Tests.Model
{
    public class TargetSearchTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "icm-targetsearch-" + Guid.NewGuid().ToString("N"));

        public TargetSearchTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static ImagingProtocol Plate(params Field[] fields)
        {
            var imaging = new ImagingProtocol();
            imaging.Wells.Add(new Well { Number = 1, Row = 1, Column = 1, Areas = { new Area { Fields = fields.ToList() } } });
            imaging.Wells.Add(new Well { Number = 2, Row = 1, Column = 2, Areas = { new Area { Fields = fields.Select(f => (Field)f.Clone()).ToList() } } });
            return imaging;
        }

        [Fact]
        public void SecondPass_AreasArePlacedOnTheFirstPassTargets_LargestFirst_AndAWellWithoutTargetIsLeftOut()
        {
            // First pass: one 400 x 300 um field at (1000, 500) in each well; its analysis found
            // three nuclei in well 1 and none in well 2.
            string path = Path.Combine(folder, "Feature.fdb");
            using (var db = FeatureDB.Create(path))
            {
                var analysis = new AnalysisProtocol { FeatureSetting = new FeatureSetting() };
                analysis.ObjectDetectSettingList.Add(new ObjectDetectSetting { Name = "Nucleus", Caption = "Nucleus" });
                foreach (var feature in new[] { "CentroidX", "CentroidY", "Area" })
                {
                    analysis.FeatureSetting.FeatureTargetList.Add(new FeatureTarget { TargetNode = "Nucleus", FeatureType = feature });
                }
                Assert.True(db.Initialize(analysis).Result);
                int wellID = (int)db.InsertWellInfo(1, 1, 1, "A1", 0, "", null).AutoSetID.Value;
                db.InsertWellInfo(1, 1, 2, "A2", 0, "", null);
                var place = new Dictionary<string, object> { { "WellID", wellID }, { "TimePoint", 1 }, { "FieldIndex", 1 }, { "AreaIndex", 1 }, { "ZIndex", 1 } };
                Assert.True(db.InsertData("NucleusObjectData", place, new Dictionary<string, Array>
                {
                    { "CentroidX", new double[] { 200, 10, 390 } },
                    { "CentroidY", new double[] { 150, 20, 290 } },
                    { "Area", new double[] { 50, 80, 10 } },
                }).Result);
            }

            var parameter = new AnalyzedAreaParameter();
            parameter.ObjectCenterParameter.IsLimitMaxNumAreas = true;
            parameter.ObjectCenterParameter.LimitMaxNumAreasCount = 2;
            var next = Plate(new Field { X = 0, Y = 0 }).Wells;
            int count;
            using (var db = FeatureDB.Open(path))
            {
                var features = TargetAreaMaker.GetTargetFeatures(db, parameter, new[] { "Nucleus" });
                var targets = TargetAreaMaker.CollectTargets(Plate(new Field { X = 1000, Y = 500 }), db, features, 400, 300, 1);
                // The second pass images at twice the magnification: 200 x 150 um fields.
                count = TargetAreaMaker.MakeAreas(next, targets, parameter, 200, 150, null);
            }

            // Largest first, at most two: the 80 um2 nucleus, not the 50 one whose field would cross
            // it, then the 10 one. The image's top left is (-200, +150) um from the field centre, and
            // down in the image is -Y on the stage.
            Assert.Equal(2, count);
            var fields = next[0].Areas.Select(area => area.Fields.Single()).ToList();
            Assert.Equal(new[] { (810m, 630m), (1190m, 360m) }, fields.Select(f => (f.X, f.Y)));
            Assert.False(next[0].IsIgnore);
            Assert.Empty(next[1].Areas);
            Assert.True(next[1].IsIgnore);
        }

        [Fact]
        public void Validation_APassFeedingAnAnalyzedAreaPassNeedsAnAnalysisAndOneTimePoint()
        {
            var first = new MeasurementJobSetting();
            var second = new MeasurementJobSetting { UpdateProtocolOption = new UpdateProtocolOption { Mode = ProtocolUpdateMode.AnalyzedArea } };
            string path = Path.Combine(folder, "Pass1.xml");
            var lens = ObjectiveLens.GenDefault_UPLSAPO10X2();
            var imaging = Plate(new Field());
            imaging.ObjectiveList.Add(lens);
            imaging.ChannelList.Add(new Channel { Number = 1, LightSource = new LightSourceParameter { Name = "405" }, Emission = new EmissionFilterSetting { Name = "BP447/60" } });
            imaging.TimelapsSetting.Iteration = 3;
            new MeasurementProtocol { ImagingProtocol = imaging }.Save(path);
            first.ProtocolPath = MeasurementJobSetting.GetPathData(path);

            var provider = new TargetSearchProtocolProvider(null);
            provider.SetProtocol(new TargetSearchProtocol { MeasurementJobSettingList = { first, second } });
            var result = provider.ValidateAllError();

            Assert.Equal(new[] { ValidationCode.Invaliddata_ProhibitedMultiTimepoint, ValidationCode.AvailableAnalysisProtocolNotSet }, result[0].Item2.OrderBy(code => code).ToArray());
            Assert.Equal(new[] { ValidationCode.ProtocolPathNotFound }, result[1].Item2.ToArray());
        }

        [Fact]
        public void TargetSearchProtocol_IsSavedAndLoadedBackWithItsPasses()
        {
            var protocol = TargetSearchProtocol.GenDefault();
            var second = protocol.MeasurementJobSettingList[1];
            second.ProtocolPath = new PathData { Name = "Fine", Target = ETargetFolder.User, Value = "Fine.xml" };
            second.SaveMeasurementDataParameter.PlateName = "P01";
            second.UpdateProtocolOption.AnalyzedAreaParameter.AreaDeterminationMethod = AreaDeterminationMethod.GridPattern;
            second.UpdateProtocolOption.AnalyzedAreaParameter.GridPatternParameter.MaxFieldNumber = 4;
            string path = Path.Combine(folder, "Search.tpr");
            protocol.Save(path);

            var loaded = TargetSearchProtocol.Load(path);
            Assert.Equal("Search", loaded.ProtocolInformation.Name);
            var loadedSecond = loaded.MeasurementJobSettingList[1];
            Assert.Equal(ProtocolUpdateMode.AnalyzedArea, loadedSecond.UpdateProtocolOption.Mode);
            Assert.Equal("Fine.xml", loadedSecond.ProtocolPath.Value);
            Assert.Equal("P01", loadedSecond.SaveMeasurementDataParameter.PlateName);
            Assert.Equal(AreaDeterminationMethod.GridPattern, loadedSecond.UpdateProtocolOption.AnalyzedAreaParameter.AreaDeterminationMethod);
            Assert.Equal(4, loadedSecond.UpdateProtocolOption.AnalyzedAreaParameter.GridPatternParameter.MaxFieldNumber);
            Assert.Equal(ProtocolUpdateMode.FixedArea, loaded.MeasurementJobSettingList[0].UpdateProtocolOption.Mode);
        }
    }
}
