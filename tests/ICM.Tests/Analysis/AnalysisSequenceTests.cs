using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.ActionList.ActionListMaker;
using Welbetor.LS.ICM.CoreEngine.ThreadWorker;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Analysis;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Xunit;

namespace ICM.Tests.Analysis
{
    /// <summary>
    /// The analysis of a recorded field as the analysis commands run it: a past measurement of one
    /// field (well B3), two channels, two Z slices, analysed on their MIP. Channel 1 shows a 3 x 3
    /// spot on the first slice and a 5 x 2 bar on the second; channel 2 is 300 everywhere and 700
    /// under the spot, which the second detection finds and the link ties to the spot.
    /// </summary>
    [Collection("Provider")]
    public class AnalysisSequenceTests : IDisposable
    {
        private const int Width = 40;
        private const int Height = 30;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));
        private readonly AppModel appModel = new AppModel { SettingProvider = new SettingProvider { System = SystemSetting.GenDefault(), User = UserSetting.GenDefault() } };
        private readonly Measurement measurement;

        public AnalysisSequenceTests()
        {
            // The image descriptions a recording writes with each image are not wanted here.
            ImageDatabase.EncodeImageDescriptionDeligate = null;
            ImageDatabase.EncodeImageDescriptionOriginalDeligate = null;
            this.appModel.CreateDefaultExperiment(this.folder);
            var analysis = AnalysisProtocolProvider.GetDefaultAnalysisProtocol(1);
            analysis.AnalysisSequenceSetting.ZTarget = ZTargetType.MIP;
            var spot = AnalysisProtocolProvider.GetDefaultObjectDetectSetting("Object2", "Bright", 2);
            spot.ImagingAlgorithm.RemoveAt(1);
            ((ValueData<decimal>)spot.ImagingAlgorithm[0].ParameterList.Single(p => p.Name == "Threshold")).Value = 500;
            analysis.ObjectDetectSettingList.Add(spot);
            var link = AnalysisProtocolProvider.GetDefaultSubLinkSetting(AnalysisProtocolNameManager.GetLinkName(analysis), spot);
            link.ParentNode = analysis.ObjectLinkSetting.Root.Name;
            analysis.ObjectLinkSetting.SubLinkList.Add(link);
            analysis.FeatureSetting.FeatureTargetList.Add(new FeatureTarget { TargetNode = "Object1", FeatureType = "Area" });
            analysis.FeatureSetting.FeatureTargetList.Add(new FeatureTarget { TargetNode = "Object1", FeatureType = ImageAnalyzer.MeanIntensity_Feature, TargetChannel = 2 });
            var imaging = new ImagingProtocol();
            imaging.Wells.Add(new Well { Number = 1, Row = 2, Column = 3, Areas = { new Area { Fields = { new Field() } } } });

            this.measurement = new Measurement { GetExperimentFolderPath = () => this.folder };
            this.measurement.Protocol.MeasurementProtocol = new MeasurementProtocol { ImagingProtocol = imaging, AnalysisProtocol = analysis, MeasurementTarget = new MeasurementTarget { EnvironmentSetting = new EnvironmentSetting() } };
            this.measurement.RecordingItems.SetImagingItems(this.folder, "M1", EFolderDividingMethod.None);
            // The measurement list has read the measurement's analyses: none yet.
            this.measurement.Analyses = new Analyses();
            // The target and context a past measurement has (its protocol file; the measurement list restores its attachment and container).
            this.measurement.MeasurementContext = new MeasurementContext { LoadedAttachment = new AttachmentProvider { Attachment = Attachment.GenDefault_1Dish() }, SelectedSampleContainer = Dish.GenDefault_81158() };
            // The measurement list's opener (MeasurementListViewModel.ReadMeasurementViewer) sets the
            // experiment's and the analysis list maker's past measurement; Mono cannot load that view
            // model (its GetMainPanel field is a Func of the WPF MainPanel), so the test sets them as it does.
            this.appModel.Experiment.SelectedPastMeasurement = this.measurement;

            Write(1, 1, (x, y) => x >= 4 && x <= 6 && y >= 4 && y <= 6 ? 1000 : 0);
            Write(2, 1, (x, y) => x >= 20 && x <= 24 && y >= 10 && y <= 11 ? 1000 : 0);
            Write(1, 2, (x, y) => x >= 4 && x <= 6 && y >= 4 && y <= 6 ? 700 : 300);
            Write(2, 2, (x, y) => 300);
        }

        public void Dispose()
        {
            this.measurement.RecordingItems.DisposeFeatureDB();
            Directory.Delete(this.folder, true);
        }

        private void Write(int z, int channel, Func<int, int, int> pixel)
        {
            var image = new YCVImage(Width, Height);
            for (int i = 0; i < image.data.Length; i++)
            {
                image.data[i] = (ushort)pixel(i % Width, i / Width);
            }
            image.Description = new ImageDescription { WellNumber = 1, F = 1, T = 1, Z = z, ChannelNumber = channel };
            string path = this.measurement.RecordingItems.ImageFileNameCreator.CreateFilePathRec(this.folder, "M1", image.Description, 1, out string fileName);
            image.Description.FileNameFullPath = Path.Combine(path, fileName);
            ImageDatabase.SaveTiffImage(image, TiffCompressOption.None);
        }

        [Fact]
        public void PastAnalysis_WritesTheSpotsTheirFeaturesLinksAndStatistics()
        {
            var progress = new List<int>();
            // The maker analyses only the past measurement the opener handed it: one with none refuses.
            Assert.Throws<InvalidOperationException>(() => new AnalysisListMaker().MakeAnalysisSequence(EAnalysisMode.PastAnalyze, this.measurement, () => false));
            var sequence = new AnalysisListMaker { SelectedPastMeasurement = this.measurement }.MakeAnalysisSequence(EAnalysisMode.PastAnalyze, this.measurement, () => false, (done, total) => progress.Add(done * 100 / total));
            sequence.Exec();

            var db = this.measurement.RecordingItems.FeatureDataBase;
            var objects = db.SelectObjectInField("Object1", 1, 3, 2, 1, 1, null).OrderBy(o => (double)o.DataDic["Area"]).ToList();
            Assert.Equal(new[] { 9.0, 10.0 }, objects.Select(o => (double)o.DataDic["Area"]));
            Assert.Equal(new[] { 700.0, 300.0 }, objects.Select(o => (double)o.DataDic["MeanIntensity_Ch2"]));
            long bright = db.SelectObjectInField("Object2", 1, 3, 2, 1, 1, null).Single().ID;

            // The link object of the spot holds the bright object, the bar's none.
            var links = db.SelectObjectInWell("Link_Object1", 1, 3, 2, 1, null, true).ToDictionary(l => (long)l.DataDic["Object1ID"]);
            Assert.Equal(bright, (long)links[objects[0].ID].DataDic["Object2ID"]);
            Assert.Equal(-1L, (long)links[objects[1].ID].DataDic["Object2ID"]);
            Assert.Equal(2.0, (double)links[objects[0].ID].DataDic["Count"]);

            Assert.Equal(2, Convert.ToInt32(db.SelectTimeSTAData(1, 3, 2).Single().DataDic["Object1_Count"]));
            Assert.Equal(new[] { 100 }, progress);
            var regions = this.measurement.RecordingItems.RegionDataBase.GetYRegions(new ImageCursor { WellNumber = 1, FieldIndex = 1, TimePointIndex = 1 }, this.measurement.Protocol.MeasurementProtocol.AnalysisProtocol.ObjectDetectSettingList.Take(1).ToList());
            Assert.Equal(objects.Select(o => (int)o.ID).OrderBy(id => id), regions.Single().Select(r => r.ObjectDataID.Value).OrderBy(id => id));
            // The link's nodes are named as the link editor names them (the shipped template's too), so the viewers' and the
            // scatter chart's region look-up (RegionsViewModel.GetRegionViewModels, WPF) takes the detection for no link node.
            Assert.DoesNotContain("Object1", regions.Single().LinkTrees.LinkNameToDetectNameDic.Keys);
            string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemApplication", "0008_ObjectCount.xml");
            Assert.Equal(AnalysisProtocolProvider.GetDefaultAnalysisProtocol(1).ObjectLinkSetting.Root.Name, MeasurementProtocol.Load(template, ProtocolUpdater.Execution).AnalysisProtocol.ObjectLinkSetting.Root.Name);
            Assert.Equal(this.measurement.RecordingItems.AnalysisRelativePath, Path.Combine("Analyses", this.measurement.Analyses.Single().Directory.Name));
        }

        [Fact]
        public void ADetectionEditedInTheEditor_IsTheOneThePastAnalysisRuns()
        {
            // The bar brighter, and a 2 x 2 dot as bright on the left edge.
            Write(2, 1, (x, y) => (x >= 20 && x <= 24 && y >= 10 && y <= 11) || (x <= 1 && y >= 20 && y <= 21) ? 1500 : 0);
            // The detections as ImageAnalysisViewModel makes them for the Analysis tab and opens them in the editor
            // (Mono cannot load it: its msgDlg is a WPF window); the method choice offers ExcludeEdge and And.
            var selectable = new[] { "ExcludeEdge", "And" }.Select(name => new ImagingMethodViewModel(ImagingMethodInfoProvider.GetImagingMethodInfo(name).ToImagingMethod())).ToArray();
            int index = 1;
            var detections = this.measurement.Protocol.MeasurementProtocol.AnalysisProtocol.ObjectDetectSettingList
                .Select(setting => new ObjectDetectSettingViewModel(setting, index++, this.measurement.Protocol.Imaging, Enumerable.Empty<WorkingDataViewModel>, selectable, () => { }, work => { })).ToList();
            foreach (var detection in detections)
            {
                detection.MakeMethodGroupToEditing();
                detection.IsEditingMode = true;
            }
            // The editor: the threshold's box, an And (of the previous output with itself), then ExcludeEdge chosen and added.
            var groups = detections[0].MethodGroups;
            ((NumericValueDataViewModel)groups.Single(g => g.AnalysisMethodTypes.Contains(AnalysisMethodType.ObjectDetect))[0].Parameters.Single()).Value = 1200;
            var merge = groups.Single(g => g.AnalysisMethodTypes.Contains(AnalysisMethodType.ObjectSynthesis));
            merge.AddCommand.Execute(merge.SelectableMethods.Single());
            var shown = new List<string>();
            merge[0].PropertyChanged += (s, e) => { if (e.PropertyName == "Input" && merge[0].UsableWorkingImages.Contains(merge[0].Input) || e.PropertyName == "Input2" && merge[0].UsableWorkingImages2.Contains(merge[0].Input2)) shown.Add(e.PropertyName); };
            var binarize = groups.Single(g => g.AnalysisMethodTypes.Contains(AnalysisMethodType.Binarize));
            binarize.SelectedImagingMethodViewModel = binarize.SelectableMethods.Single();
            binarize.AddCommand.Execute(binarize.SelectedImagingMethodViewModel);
            // The Add rebuilds every method's input choices: the And's held inputs are raised again from the refilled
            // lists, so the editor's one-way choices show them (blank before).
            Assert.Equal(new[] { "Input", "Input2" }, shown);
            // OK (OKClickCommand): every detection verified commits its editing copies.
            Assert.True(detections.All(detection => detection.Verified));
            detections.ForEach(detection => detection.CommitEditingToSource());

            new AnalysisListMaker { SelectedPastMeasurement = this.measurement }.MakeAnalysisSequence(EAnalysisMode.PastAnalyze, this.measurement, () => false).Exec();

            // Above 1200 the bar and the dot, the dot on the edge excluded (the spot and the bar at 1000 before).
            var objects = this.measurement.RecordingItems.FeatureDataBase.SelectObjectInField("Object1", 1, 3, 2, 1, 1, null);
            Assert.Equal(new[] { 10.0 }, objects.Select(o => (double)o.DataDic["Area"]));
        }

        [Fact]
        public void AChannelSourceAndAnEarlierDetectionsResult_AreInputChoicesThePastAnalysisRuns()
        {
            // The detections as ImageAnalysisViewModel makes and opens them, with its working images while editing
            // (GetGlovalWorkingImages: the methods' outputs, the detections' results, the channel sources).
            var detections = new List<ObjectDetectSettingViewModel>();
            var sources = new[] { 1, 2 }.Select(ch => new WorkingDataViewModel { AnalysisObjectType = EAnalysisObjectType.Virtual, WorkType = EWorkType.ChannelSource, SourceChannelNo = ch }).ToList();
            Func<IEnumerable<ImagingMethodViewModel>> methods = () => detections.SelectMany(d => d.MethodGroups).SelectMany(g => g);
            var and = new[] { new ImagingMethodViewModel(ImagingMethodInfoProvider.GetImagingMethodInfo("And").ToImagingMethod()) };
            foreach (var setting in this.measurement.Protocol.MeasurementProtocol.AnalysisProtocol.ObjectDetectSettingList)
            {
                detections.Add(new ObjectDetectSettingViewModel(setting, detections.Count + 1, this.measurement.Protocol.Imaging,
                    () => methods().Select(me => me.Output).Concat(detections.Select(d => d.ResultImageViewModel)).Concat(sources), and, () => methods().ToList().ForEach(me => me.UpdateGlovalWorkingImages()), work => { }));
            }
            detections.ForEach(detection => { detection.MakeMethodGroupToEditing(); detection.IsEditingMode = true; });
            // Object2 (channel 2 at 500): its threshold's input chosen as channel 1's source, then an And added, its Input2 Object1's result.
            var threshold = detections[1].MethodGroups.SelectMany(g => g).Single();
            threshold.Input = threshold.InputChoices.Single(w => w.Name == "SrcCh1");
            var merge = detections[1].MethodGroups.Single(g => g.AnalysisMethodTypes.Contains(AnalysisMethodType.ObjectSynthesis));
            merge.AddCommand.Execute(merge.SelectableMethods.Single());
            merge[0].Input2 = merge[0].Input2Choices.Single(w => w.Name == "Object1");
            detections.ForEach(detection => detection.CommitEditingToSource());

            new AnalysisListMaker { SelectedPastMeasurement = this.measurement }.MakeAnalysisSequence(EAnalysisMode.PastAnalyze, this.measurement, () => false).Exec();

            // Channel 1 above 500 inside Object1's spot and bar: both (channel 2's spot alone before).
            Assert.Equal(2, this.measurement.RecordingItems.FeatureDataBase.SelectObjectInField("Object2", 1, 3, 2, 1, 1, null).Count());
        }

        [Fact]
        public void MethodPreview_GivesEachMethodsOutput()
        {
            var outputs = new List<MethodPreviewCallbackInfo>();
            var job = new JobAnalysisOneField { JobNumber = 1, objName = "Object1", TIndex = 1, WellNumber = 1, FieldIndex = 1 };
            new AnalysisListMaker().MakeMethodPreviewSequence(this.measurement, job, default, (sender, method, name, percent) => { }, outputs.Add).Exec();

            Assert.Equal(new[] { "Threshold", "Labeling" }, outputs.Select(o => o.Method.MethodName));
            Assert.Equal(EImageType.Float, outputs[0].InputImage.Single().ImageType);
            Assert.Equal(19, outputs[0].OutputImage.Single().BinaryData.Count(value => value == 1));
            Assert.Equal(2, outputs[1].OutputImage.Single().LabelData.Count);
        }

        [Fact]
        public void AMethodTheImageProcessingLacks_StopsTheRecordingsAnalysisWithItsName()
        {
            var protocol = this.measurement.Protocol.MeasurementProtocol;
            protocol.AnalysisProtocol.ObjectDetectSettingList[0].ImagingAlgorithm.Insert(0, new ImagingMethod { MethodName = "Watershed" });
            var stacks = new ChannelImageStack<YCVImage>();
            foreach (var channel in this.measurement.RecordingItems.ImageDatabase.GetImage(new ImageCursor { WellNumber = 1, FieldIndex = 1, TimePointIndex = 1 }).GroupBy(i => i.Description.ChannelNumber))
            {
                var stack = new ImageStack<YCVImage>();
                foreach (var image in channel)
                {
                    stack.Add(image.Description.Z, image);
                }
                stacks.Add(channel.Key, stack);
            }
            var errors = new List<Exception>();
            var deliverer = new ImageDelivererForAnalysis();
            deliverer.ErrorOccurredImageAnalyzer += errors.Add;

            deliverer.StartAnalysisThread(protocol, null, null, null, null, null, null);
            deliverer.DelivertToAnalysis(stacks);
            deliverer.DelivertToAnalysis(stacks);
            deliverer.ExitAnalysisThread();

            // The first field's failure is told once; the field after it is not analysed.
            Assert.Contains("Watershed", Assert.IsType<NotSupportedException>(errors.Single()).Message);
            Assert.True(deliverer.UnhandledAbortFlag);
        }
    }
}
