/*
 * Drives the target search across two measurement passes. The first well-plate pass records one
 * field per well. A CellPathfinder feature database is then written as if its analysis had found
 * nuclei, and the second pass's protocol is rebuilt with areas placed on those nuclei and loaded
 * through a stub main window. The stub acts as both the protocol loader and the start-recording
 * command, so the provider's calls land on a real AppModel. Other tests cover the validation of a
 * pass that feeds an analyzed-area pass, and the naming of a saved search protocol after its file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using Welbetor.LS.ICM.ActionList.ActionListMaker;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;
using static Welbetor.LS.ICM.Model.Models.TargetSearchProtocolValidator;

namespace ICM.Tests.Model
{
    /// <summary>
    /// Shares the Provider collection with tests that change static settings, so they do not run at
    /// the same time.
    /// </summary>
    [Collection("Provider")]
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

        /// <summary>
        /// Wells 1 and 2 sit in row 1. Well 2 gets clones of the fields, so the two wells never
        /// share Field instances.
        /// </summary>
        private static ImagingProtocol Plate(params Field[] fields)
        {
            var imaging = new ImagingProtocol();
            imaging.Wells.Add(new Well { Number = 1, Row = 1, Column = 1, Areas = { new Area { Fields = fields.ToList() } } });
            imaging.Wells.Add(new Well { Number = 2, Row = 1, Column = 2, Areas = { new Area { Fields = fields.Select(f => (Field)f.Clone()).ToList() } } });
            return imaging;
        }

        /// <summary>
        /// What the main window hands the search: loading a pass's protocol makes it the current
        /// one, its channels on the connected camera (1000 x 750 pixels of 4 um); the recording
        /// command starts the measurement, which the test then ends.
        /// </summary>
        private class MainWindow : ILoadMeasurementProtocol, ICommand
        {
            public AppModel Model;
            public readonly List<MeasurementProtocol> Loaded = new List<MeasurementProtocol>();

            public event EventHandler CanExecuteChanged = delegate { };

            public void LoadMeasurementProtocolFromInstance(MeasurementProtocol protocol, bool suppressMessageWindow, bool changeOperationMode)
            {
                this.Loaded.Add(protocol);
                this.Model.Experiment.CurrentProtocol.SetProtocol(protocol, null);
                // 1000 x 750 pixels of 4 um make a 4000 x 3000 um sensor. Through the 10x lens
                // that is a 400 x 300 um field, and through 20x a 200 x 150 um field.
                var camera = new CameraAccessor { EffectiveHorizontalPixels_pixel = 1000, EffectiveVerticalPixels_pixel = 750, HorizonalCellSize_um = 4, VerticalCellSize_um = 4 };
                protocol.ImagingProtocol.ChannelList.ForEach(ch => ch.CameraSetting.Camera = camera);
            }

            /// <summary>
            /// Only the recording parameter is accepted; any other parameter is refused.
            /// </summary>
            public bool CanExecute(object parameter) => parameter as string == TargetSearchProvider.Recording_Parameter;

            public void Execute(object parameter)
            {
                // Making recording items and setting the status to Recording starts the pass, and
                // the test later moves the status on to end it.
                this.Model.Experiment.MakeRecordingItems(ERecordingMode.Rec);
                this.Model.MeasurementContextViewModel.MeasurementStatus.Status = EMeasurementStatus.Recording;
            }
        }

        /// <summary>One well-plate pass: wells 1 and 2 with the fields given, one channel through the lens given, one time point.</summary>
        private string SavePass(string name, ObjectiveLens lens, params Field[] fields)
        {
            var imaging = Plate(fields);
            imaging.ObjectiveList.Add(lens);
            imaging.ChannelList.Add(new Channel { Number = 1, LightSource = new LightSourceParameter { Name = "405" }, Emission = new EmissionFilterSetting { Name = "BP447/60" } });
            imaging.TimelapsSetting.Iteration = 1;
            var analysis = new AnalysisProtocol();
            analysis.ObjectDetectSettingList.Add(new ObjectDetectSetting { Name = "Nucleus", Caption = "Nucleus" });
            // Each job setting refers to its protocol by path, so the pass is saved to a file.
            string path = Path.Combine(folder, name + ".xml");
            new MeasurementProtocol { ImagingProtocol = imaging, AnalysisProtocol = analysis }.Save(path);
            return path;
        }

        [Fact]
        public void SecondPass_AreasArePlacedOnTheFirstPassTargets_LargestFirst_AndAWellWithoutTargetIsLeftOut()
        {
            // First pass: one field at (1000, 500) in each well through the 10x lens (400 x 300 um);
            // the second through a 20x lens, with at most two areas a well.
            var lens20 = ObjectiveLens.GenDefault_UPLSAPO10X2();
            // A copy of the 10x default with magnification 20 halves the field to 200 x 150 um.
            lens20.Magnification = 20;
            var first = new MeasurementJobSetting { ProtocolPath = MeasurementJobSetting.GetPathData(SavePass("Pass1", ObjectiveLens.GenDefault_UPLSAPO10X2(), new Field { X = 1000, Y = 500 })) };
            var second = new MeasurementJobSetting
            {
                ProtocolPath = MeasurementJobSetting.GetPathData(SavePass("Pass2", lens20, new Field())),
                UpdateProtocolOption = new UpdateProtocolOption { Mode = ProtocolUpdateMode.AnalyzedArea },
            };
            // The second pass allows at most two areas in a well and raises each placed field's Z
            // bottom 5 um above its source field's.
            var parameter = second.UpdateProtocolOption.AnalyzedAreaParameter;
            parameter.ObjectCenterParameter.IsLimitMaxNumAreas = true;
            parameter.ObjectCenterParameter.LimitMaxNumAreasCount = 2;
            parameter.ObjectCenterParameter.IsOptimizedZCalculation = true;
            parameter.ObjectCenterParameter.ZBottomOffset = 5;

            // Default system and user settings are given in memory rather than loaded from files.
            var model = new AppModel { SettingProvider = new SettingProvider { System = SystemSetting.GenDefault(), User = UserSetting.GenDefault() } };
            model.CreateDefaultExperiment(folder);
            // The measurement shares the view model's context, whose status changes below move the
            // search from pass to pass.
            model.Experiment.CurrentMeasurement.MeasurementContext = model.MeasurementContextViewModel.Source;
            var window = new MainWindow { Model = model };
            var search = model.TargetSearchMeasurementProvider;
            search.ProtocolLoader = window;
            search.StartRecordingCommand = window;
            search.ProtocolProvider.SetProtocol(new TargetSearchProtocol { MeasurementJobSettingList = { first, second } });
            // The window's thread runs each step the search posts; here they run at once.
            SynchronizationContext.SetSynchronizationContext(null);
            // Loads and starts the first pass at once, so window.Loaded[0] is its protocol.
            search.StartSequentialMeasurement();
            // Its recording leaves the field at the Z bottom it was recorded at (-20 um).
            window.Loaded[0].ImagingProtocol.Wells[0].Areas[0].Fields[0].BottomOffset = new ZPosition { Value_um = -20 };

            // The first pass's CellPathfinder analysis found three nuclei in well 1 and none in well 2.
            var setting = model.SettingProvider.System.CellPathfinderSetting;
            // The analysis folder is built from the recording folder, the setting's parent folder,
            // and its analysis text with the suffix _1.
            string analysisFolder = Path.Combine(model.Experiment.CurrentMeasurement.RecordingItemsFolderName, setting.ParentFolder, setting.AnslysisText + "_1");
            Directory.CreateDirectory(analysisFolder);
            using (var db = FeatureDB.Create(Path.Combine(analysisFolder, setting.DatabaseName)))
            {
                var analysis = new AnalysisProtocol { FeatureSetting = new FeatureSetting() };
                analysis.ObjectDetectSettingList.Add(new ObjectDetectSetting { Name = "Nucleus", Caption = "Nucleus" });
                foreach (var feature in new[] { "CentroidX", "CentroidY", "Area" })
                {
                    analysis.FeatureSetting.FeatureTargetList.Add(new FeatureTarget { TargetNode = "Nucleus", FeatureType = feature });
                }
                // Initialize sets up the database for the Nucleus centroid and area features
                // before any wells or data are inserted.
                Assert.True(db.Initialize(analysis).Result);
                // Only well 1's row ID is kept, since all three nuclei go in it. Well 2 is
                // inserted with no data.
                int wellID = (int)db.InsertWellInfo(1, 1, 1, "A1", 0, "", null).AutoSetID.Value;
                db.InsertWellInfo(1, 1, 2, "A2", 0, "", null);
                var place = new Dictionary<string, object> { { "WellID", wellID }, { "TimePoint", 1 }, { "FieldIndex", 1 }, { "AreaIndex", 1 }, { "ZIndex", 1 } };
                Assert.True(db.InsertData("NucleusObjectData", place, new Dictionary<string, Array>
                {
                    { "CentroidX", new double[] { 200, 10, 390 } },
                    { "CentroidY", new double[] { 150, 20, 290 } },
                    { "Area", new double[] { 50, 80, 10 } },
                    { "ObjectNumber", new[] { 1, 2, 3 } },
                }).Result);
            }
            var context = model.MeasurementContextViewModel;
            // Marking the first pass complete and waiting is what makes the search read the
            // database and load the second pass, as the asserts below show.
            context.HasCompleted = true;
            context.MeasurementStatus.Status = EMeasurementStatus.OnRetryWaiting;

            // Largest first, at most two 200 x 150 um fields: the 80 um2 nucleus, not the 50 one
            // whose field would cross it, then the 10 one. The image's top left is (-200, +150) um
            // from the field centre, and down in the image is -Y on the stage.
            Assert.Equal(2, window.Loaded.Count);
            var next = window.Loaded[1].ImagingProtocol.Wells;
            var fields = next[0].Areas.Select(area => area.Fields.Single()).ToList();
            // Nucleus 2 at (10, 20) um in the image gives X = 1000 - 200 + 10 = 810 and Y = 500 +
            // 150 - 20 = 630. Nucleus 3 at (390, 290) gives (1190, 360).
            Assert.Equal(new[] { (810m, 630m), (1190m, 360m) }, fields.Select(f => (f.X, f.Y)));
            Assert.False(next[0].IsIgnore);
            // Well 2 had no nuclei, so it gets no areas and is marked to be ignored.
            Assert.Empty(next[1].Areas);
            Assert.True(next[1].IsIgnore);
            // The recording's field walk keeps the targets' Z bottom: the source field's (-20) plus
            // the optimized 5 um, not the second protocol's bottom (0).
            var list = (List<WAFSi>)typeof(ActionListMaker).GetMethod("MakeActionWAFSiListForRec", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { window.Loaded[1].ImagingProtocol });
            // The WAFSiManage is built only for its effect on the list's items, which the next
            // line checks.
            new WAFSiManage(list, window.Loaded[1].ImagingProtocol);
            // Every item in the walk has a bottom of -20 + 5 = -15 um.
            Assert.All(list, item => Assert.Equal(-15m, item.Field.BottomOffset.Value_um));

            // Returning to Idle after the last pass ends the search, so its final result task has
            // completed.
            context.MeasurementStatus.Status = EMeasurementStatus.Idle;
            Assert.True(search.ResultAtLast.IsCompleted);
        }

        [Fact]
        public void Validation_APassFeedingAnAnalyzedAreaPassNeedsAnAnalysisAndOneTimePoint_PostProcessesOffCountNot()
        {
            var first = new MeasurementJobSetting();
            var second = new MeasurementJobSetting { UpdateProtocolOption = new UpdateProtocolOption { Mode = ProtocolUpdateMode.AnalyzedArea } };
            string path = Path.Combine(folder, "Pass1.xml");
            var lens = ObjectiveLens.GenDefault_UPLSAPO10X2();
            var imaging = Plate(new Field());
            imaging.ObjectiveList.Add(lens);
            imaging.ChannelList.Add(new Channel { Number = 1, LightSource = new LightSourceParameter { Name = "405" }, Emission = new EmissionFilterSetting { Name = "BP447/60" } });
            // Three time points in the first pass break the one-time-point rule for a pass that
            // feeds an analyzed-area pass.
            imaging.TimelapsSetting.Iteration = 3;
            // The CellPathfinder and cell search post-processes every protocol holds, both off.
            var postProcesses = new PostProcessList { CellPathfinderPostProcess.GenDefault(), CellSearchPostProcess.GenDefault() };
            // No analysis protocol is saved with the first pass, which causes the other error
            // expected for it.
            new MeasurementProtocol { ImagingProtocol = imaging, PostProcessList = postProcesses }.Save(path);
            first.ProtocolPath = MeasurementJobSetting.GetPathData(path);

            var provider = new TargetSearchProtocolProvider(null);
            provider.SetProtocol(new TargetSearchProtocol { MeasurementJobSettingList = { first, second } });
            var result = provider.ValidateAllError();

            // The codes are sorted so the assert does not depend on the order they are reported
            // in. The post-processes that are switched off add no code.
            Assert.Equal(new[] { ValidationCode.Invaliddata_ProhibitedMultiTimepoint, ValidationCode.AvailableAnalysisProtocolNotSet }, result[0].Item2.OrderBy(code => code).ToArray());
            // The second pass has no protocol path set.
            Assert.Equal(new[] { ValidationCode.ProtocolPathNotFound }, result[1].Item2.ToArray());
        }

        [Fact]
        public void TargetSearchProtocol_IsNamedAfterTheFileItIsSavedTo()
        {
            string path = Path.Combine(folder, "Search.tpr");
            TargetSearchProtocol.GenDefault().Save(path);

            // Loading names the protocol after its file without the extension: Search.tpr gives
            // Search.
            Assert.Equal("Search", TargetSearchProtocol.Load(path).ProtocolInformation.Name);
        }
    }
}
