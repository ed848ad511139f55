using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using ICM.Tests.FrameWorkService;
using Welbetor.LS.ICM.ActionList.ActionComponents;
using Welbetor.LS.ICM.ActionList.ActionListMaker;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.ImageLib.CaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Model.Models.Report.ICEFormat;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Tasks;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Utility.CV8kMetadataCreator;
using Xunit;

namespace ICM.Tests.ActionList
{
    /// <summary>
    /// One recording as the program runs it: the models, loaded and joined as the start loads them
    /// (AppModel.LoadSettingFromFile, from the settings folders named after this test assembly, as
    /// AppModelSettingsTests does), the device set on the emulated controller board and the dummy
    /// camera joined as the loader joins them, the protocol's action list made
    /// by ActionListMaker in the mode the recording command hands it (one well, one area of two
    /// fields, two channels, a Z stack of three) and executed, the images handed through ImageAcquisition to the image writer, then read back
    /// from the measurement folder through the image store.
    /// </summary>
    [Collection("Provider")]
    public class MeasurementTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));
        private readonly Assembly savedMainAssembly = VersionInfoCollecter.MainAssembly;
        private readonly AppModel appModel;
        private readonly ConnectionManager connection;
        private readonly ImageAcquisition acquisition;
        private readonly ActionListMaker maker;

        public MeasurementTests(ProviderFixture fixture)
        {
            Directory.CreateDirectory(this.folder);
            VersionInfoCollecter.MainAssembly = typeof(MeasurementTests).Assembly;
            Directory.Delete(FolderUtil.GetSystemSettingFolder(true), true);
            Directory.Delete(FolderUtil.GetUserSettingFolder(), true);
            this.appModel = new AppModel();
            this.LoadEquipment();
            var config = this.appModel.EquipmentProvider.Config;

            this.appModel.CreateDefaultExperiment(this.folder);
            MeasurementProtocol protocol = this.Protocol();
            this.appModel.SettingProvider.StitchParameter = protocol.ImagingProtocol.Wells.StitchParameter;
            this.appModel.OnMeasurementSettingUpdated(protocol);
            this.appModel.Experiment.CurrentMeasurement.MeasurementContext = this.appModel.MeasurementContextViewModel.Source;
            this.appModel.MeasurementContextViewModel.AttachmentProvider.SetAttachment(this.appModel.EquipmentProvider.AttachmentsInformation.AttachmentList.First(), null);
            CameraAssignManager.Current.GetCurrentMeasurementSettingDelig = () => this.appModel.Experiment.CurrentImagingProtocol;
            CameraAssignManager.Current.AssignCameraToEachChannel();

            var manager = DeviceManagerFactory.Create(this.appModel.EquipmentProvider, this.appModel.SettingProvider);
            manager.InitDeviceModelObjects(config);
            manager.InitDeviceModelStage(config, this.appModel.SettingProvider.System.AutoFocusRetryParameter);
            this.connection = new ConnectionManager(manager);
            this.connection.InitMeasurementSite(TestSiteEmulatedSerialPort.ICM_MiscDeviceName, GasMixerParameter.BaudRateICM, true);

            this.maker = new ActionListMaker(manager,
                new AliasObject<ProtocolProvider> { TargetObjectProvider = this.appModel },
                new AliasObject<Channel> { TargetObjectProvider = manager.SelectedChannelModel },
                this.appModel.SettingProvider, this.appModel.MeasurementContextViewModel, this.appModel.EquipmentProvider);
            this.acquisition = new ImageAcquisition(this.appModel.MeasurementContextViewModel, this.appModel.Experiment, this.appModel.SettingProvider);
            this.maker.ImageAquisition = this.acquisition;
            this.maker.MakeChangeObjectiveLens(config.ObjectiveLenses.First(), false).Exec();
        }

        public void Dispose()
        {
            this.acquisition.Dispose();
            this.connection.DisconnectOtherDevices();
            this.connection.PortClose();
            CameraAssignManager.Current.CloseAllCamera();
            VersionInfoCollecter.MainAssembly = this.savedMainAssembly;
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// The settings and equipment of the first start with the user's dummy camera on, as the start
        /// loads and joins them: two lasers with their filters, no AF unit, the dummy camera at 64 x 48.
        /// </summary>
        private void LoadEquipment()
        {
            UserSetting user = UserSetting.GenDefault();
            user.DebugParameter.UseDummyCamera = true;
            user.Save(this.appModel.UserSettingPath);
            this.appModel.LoadSettingFromFile();
            EquipmentProvider provider = this.appModel.EquipmentProvider;
            provider.Config.OptionUnitsICM.IsAutoFocusUnit = false;
            provider.Config.EmissionFilters.Add(EmissionFilter.GenDefault_BP525_50());

            var camera = CameraParameterFactory.CreateDummyCameraParameter(this.folder, "DummyCamera.xml");
            CameraProvider.Instace.GetCamera(camera).IFunction.Close();
            var file = XElement.Load(camera.Camera.CamIniFile);
            var spec = file.Element(ICMSchemaUtil.NS + "CameraBaseSpecification");
            spec.SetAttributeValue(ICMSchemaUtil.NS + "EffectiveHorizontalPixels_pixel", 64);
            spec.SetAttributeValue(ICMSchemaUtil.NS + "EffectiveVerticalPixels_pixel", 48);
            file.Save(camera.Camera.CamIniFile);
            provider.Config.CameraPortInfos[0].CameraParameter = camera;
        }

        /// <summary>Well 1, one area of two fields, the first two channels over a Z stack of three slices 2 um apart.</summary>
        private MeasurementProtocol Protocol()
        {
            MeasurementProtocol protocol = this.appModel.FillDefaultMeasurementSetting();
            ImagingProtocol imaging = protocol.ImagingProtocol;
            imaging.ZSetting = new ZSetting { Slices = 3, Range = 4, StepHeight_um = 2 };
            foreach (Channel ch in imaging.ChannelList)
            {
                ch.IsEnabled = ch.Number <= 2;
                ch.ZParameter.ZStackMode = EChannelZStackMode.All;
                ch.LightSource.Exposure = 2;
            }
            var area = new Area { Fields = { new Field { X = -100 }, new Field { X = 100 } } };
            imaging.Wells.Add(new Well { Number = 1, Row = 1, Column = 1, CenterCoord = new Coord(), Areas = { area } });
            return protocol;
        }

        /// <summary>Starts a recording as the recording command does, runs the list and waits for the writer.</summary>
        private ExecResult Record(Func<bool> isCancelledPending, Action saveStartFiles = null, Action beforeWriterStops = null)
        {
            var context = this.appModel.MeasurementContextViewModel;
            context.RecordingMode.Status = ERecordingMode.Rec;
            this.appModel.Experiment.MakeRecordingItems(ERecordingMode.Rec);
            context.FootPrintCursor.W_Count = 1;
            context.FootPrintCursor.Z_Count = 3;
            context.FootPrintCursor.C_Count = 2;
            this.acquisition.ResetSequentialAcquisitionSetting();
            this.acquisition.Deliverer.IsDelivarableToImageWriter = true;
            saveStartFiles?.Invoke();

            ActionComposite list = this.maker.MakeSequenceZFirstPriority(StartRecordingCommand.SequenceMode, true, false, null, isCancelledPending);
            ExecResult result = list.Exec();
            this.acquisition.WaitTaskCompletion();
            beforeWriterStops?.Invoke();
            this.acquisition.Deliverer.IsDelivarableToImageWriter = false;
            return result;
        }

        /// <summary>
        /// The live images' path as the loader joins it (IsDelivarableToLiveImage): DeliverToLiveImage hands each shown image to
        /// DeliverToLiveImageMainthread on the WPF dispatcher, and that method ends with the viewer's update there, so Mono can
        /// compile neither. Its lines before that update run here as there (no flat-field correction; of the soft focus only its
        /// last slice turning the context's cursor's soft focus off): the place's stacks cleared, each channel's stacks filled
        /// with the image kinds the deliverer's SaveImgeInfo names, then its projections, analysis and map handed on by the
        /// deliverer's own methods.
        /// </summary>
        private void JoinTheLiveImagesPath(ImageDeliverer deliverer)
        {
            Func<string, object, object> call = (name, arg) => typeof(ImageDeliverer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(deliverer, new[] { arg });
            var place = (W: 0, T: 0, F: 0);
            Action<object, ImageDelivererEventArgs> live = (sender, e) =>
            {
                FootPrintCursor fp = e.FootPrintCursor;
                if (fp.IsSoftFocus && fp.Z == this.appModel.Experiment.CurrentImagingProtocol.FocusSetting.SFParameter.SFSlices)
                {
                    this.appModel.MeasurementContextViewModel.FootPrintCursor.IsSoftFocus = false;
                }
                var data = this.appModel.MeasurementContextViewModel.MeasurementPrevirewData;
                int ch = fp.CurrentChannel.Number;
                if (place != (fp.W, fp.T, fp.F))
                {
                    place = (fp.W, fp.T, fp.F);
                    data.ClearChannelImageStacks();
                }
                if (!data.ChannelImageStacks.ContainsKey(ch))
                {
                    int dark = fp.CurrentChannel.CameraSetting.Camera.DarkCharge_ADU;
                    data.ChannelImageStacks[ch] = new ImageStackProjection { DarkOffsetValue = dark };
                    data.ChannelOriginalImageStacks[ch] = new ImageStackProjection { DarkOffsetValue = dark };
                }
                data.ChannelImageStacks[ch].DarkImage = e.ImageForViewer.DarkImage;
                data.ChannelOriginalImageStacks[ch].DarkImage = e.ImageForWriter.DarkImage;
                data.ChannelImageStacks[ch].Add(e.ImageForViewer.Image, deliverer.SaveImgeInfo.ExistsMIP, deliverer.SaveImgeInfo.ExistsSUM);
                data.ChannelOriginalImageStacks[ch].Add(e.ImageForWriter.Image, deliverer.SaveImgeInfo.ExistsMIP, deliverer.SaveImgeInfo.ExistsSUM);
                if ((bool)call("CheakSaveMipImage", fp))
                {
                    if (deliverer.SaveImgeInfo.ExistsMIP) call("SaveMipImage", fp);
                    if (deliverer.SaveImgeInfo.ExistsSUM) call("SaveSUMImage", fp);
                }
                if ((bool)call("CheakAnalysisImage", fp)) call("AnalysisImages", data);
                if (deliverer.CheackSaveMapImage(fp)) call("SaveMapImage", fp);
            };
            EventInfo ui = typeof(ImageDeliverer).GetEvent("deliverEventUI", BindingFlags.NonPublic | BindingFlags.Instance);
            ui.GetAddMethod(true).Invoke(deliverer, new object[] { Delegate.CreateDelegate(ui.EventHandlerType, live.Target, live.Method) });
        }

        private ImageDatabase Images => this.appModel.Experiment.CurrentMeasurement.RecordingItems.ImageDatabase;

        [Fact]
        public void ARecording_WritesEveryFieldChannelAndSlice_AndTheImageStoreReadsThemBack()
        {
            ExecResult result = this.Record(() => false);

            Assert.Equal(EResult.OK, result.Result);
            var images = this.Images.GetImage(new ImageCursor { WellIndex = 1, TimePointIndex = 1 });
            Assert.Equal(12, images.Count);
            Assert.All(images, image => Assert.Equal((64, 48), (image.Width, image.Height)));
            var expected = from f in new[] { 1, 2 } from z in new[] { 1, 2, 3 } from c in new[] { 1, 2 } select (f, z, c);
            Assert.Equal(expected, images.Select(i => (i.Description.F, i.Description.Z, i.Description.ChannelNumber)));
            Assert.Equal(2, this.Images.GetImage(new ImageCursor { WellIndex = 1, FieldIndex = 2, TimePointIndex = 1, Zindex = 3 }).Count);
        }

        [Fact]
        public void ARecordingsStack_StartsAtTheProtocolsZBottom()
        {
            this.appModel.Experiment.CurrentImagingProtocol.ZSetting.BottomAbs_um = -20M;
            this.Record(() => false);

            var images = this.Images.GetImage(new ImageCursor { WellIndex = 1, FieldIndex = 2, TimePointIndex = 1, ChannelNumber = 1 });
            Assert.Equal(new[] { -20M, -18M, -16M }, images.Select(image => YCVImageLoader.LoadFromTiffFileOrg(image.Description.FileNameFullPath).Description.PositionZ));
        }

        [Fact]
        public void AMapsImages_LandInThePreviewMapFolder_AreListedByFolder_AndGoWithTheNextRecordingAndExperimentFolder()
        {
            var context = this.appModel.MeasurementContextViewModel;
            Experiment experiment = this.appModel.Experiment;
            ImageDeliverer deliverer = this.acquisition.Deliverer;
            // Joined as the loader joins the deliveries, and as StartMapAcquisionCommand starts a map of two fields (one slice, one channel).
            deliverer.IsDelivarableToBroadRangePreviewImages = true;
            context.RecordingMode.Status = ERecordingMode.Map;
            context.MeasurementPrevirewData.BroadRangePreviewArea = new Area { Fields = { new Field { X = -50 }, new Field { X = 50 } } };
            this.acquisition.ResetSequentialAcquisitionSetting();
            experiment.MakeRecordingItems(ERecordingMode.Map);
            deliverer.IsDelivarableToImageWriter = true;
            this.JoinTheLiveImagesPath(deliverer);
            Assert.Equal(EResult.OK, this.maker.MakeSequenceZFirstPriority(ERecordingMode.PreviewImage, false, true, SnapMode.Center, () => false).Exec().Result);
            this.acquisition.WaitTaskCompletion();
            deliverer.IsDelivarableToImageWriter = false;
            context.RecordingMode.Status = ERecordingMode.Undetermined;

            // Each map's images go to a folder of the Preview folder's Map folder named after the map's start, listed once.
            Func<string, string[]> images = map => Directory.GetFiles(map, "*.tif", SearchOption.AllDirectories).Select(file => file.Substring(map.Length + 1)).OrderBy(file => file).ToArray();
            string mapFolder = experiment.CurrentMeasurement.RecordingItems.MapFolder;
            string saved = experiment.MapDirectoryDataBase.CurrentSaveImageFolder;
            Assert.Equal(Path.Combine(experiment.ExperimentFolderPath, "Preview", "Map"), mapFolder);
            string[] files = images(mapFolder);
            Assert.Equal(new[] { "F0001", "F0002" }, files.Select(file => Path.GetFileName(file).Substring(5, 5)));
            Assert.All(files, file => Assert.Equal(saved, Path.GetDirectoryName(file)));
            MapRecord record = Assert.Single(experiment.MapDirectoryDataBase.MapDirectory);
            Assert.Equal((saved, 1), (record.FolderPath, record.Well));

            // The next recording's end links the map and its list into its own Map folder (MeasurementResultsWriter's CopyMapFolder).
            this.Record(() => false);
            string recordingMap = experiment.CurrentMeasurement.RecordingItems.MapFolder;
            experiment.CopyMapFolder();
            Assert.Equal(files, images(recordingMap));
            Assert.Equal(saved, XElement.Load(Path.Combine(recordingMap, "MapDirectory.xml")).Element("MapRecord").Attribute("FolderPath").Value);
            // Another experiment folder takes the map along (MapDirectoryDataBase.CopyMapDirecotry).
            string next = Directory.CreateDirectory(Path.Combine(this.folder, "Next")).FullName;
            experiment.ExperimentFolderPath = next;
            Assert.Equal(files, images(Path.Combine(next, "Preview", "Map")));
        }

        [Fact]
        public void ACurrentAreaInAllColours_TakesEveryEnabledChannelIntoTheMapFolder_InOneColourOnlyTheSelectedAndNoMap()
        {
            var context = this.appModel.MeasurementContextViewModel;
            Experiment experiment = this.appModel.Experiment;
            ImageDeliverer deliverer = this.acquisition.Deliverer;
            ImagingProtocol protocol = experiment.CurrentImagingProtocol;
            deliverer.IsDelivarableToBroadRangePreviewImages = true;
            var command = new StartCurrentAreaAcquisionCommand();
            Func<string, object[], object> call = (name, args) => typeof(StartCurrentAreaAcquisionCommand).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(command, args);
            this.JoinTheLiveImagesPath(deliverer);
            var channels = new SortedSet<int>();
            context.MeasurementPrevirewData.MapImageUpdated += cursor => channels.Add(cursor.CurrentChannel.Number);
            // The map's first current-area button (no parameter), then its second (MapView's btnStartCurrentArea2), started as the
            // command's Execute starts them (it reads MainViewModel, which Mono cannot load).
            foreach (string parameter in new[] { null, "SamePlaceColor" })
            {
                channels.Clear();
                bool isMultiColor = (bool)call("IsMultiColor", new object[] { parameter, protocol });
                context.RecordingMode.Status = ERecordingMode.CurrentArea;
                call("PrepareFootPrintCursor", new object[] { context.FootPrintCursor, protocol, parameter });
                context.LaserMode = isMultiColor ? LaserMode.Multicolor : LaserMode.Monochromatic;
                if (isMultiColor)
                {
                    experiment.MakeRecordingItems(ERecordingMode.CurrentArea);
                    deliverer.IsDelivarableToImageWriter = true;
                }
                this.acquisition.ResetSequentialAcquisitionSetting();
                Assert.Equal(EResult.OK, this.maker.MakeSequenceZFirstPriority(ERecordingMode.Snap, isMultiColor, false, null, () => false).Exec().Result);
                this.acquisition.WaitTaskCompletion();
                deliverer.IsDelivarableToImageWriter = false;
                context.RecordingMode.Status = ERecordingMode.Undetermined;
                if (parameter == null)
                {
                    Assert.Equal(new[] { 1 }, channels);
                    Assert.Empty(experiment.MapDirectoryDataBase.MapDirectory);
                }
            }

            // All colours: both enabled channels, each field's MIP of each in the map's folder of the Preview folder's Map folder.
            Assert.Equal(new[] { 1, 2 }, channels);
            string saved = Path.Combine(experiment.CurrentMeasurement.RecordingItems.MapFolder, experiment.MapDirectoryDataBase.CurrentSaveImageFolder);
            Assert.Equal(new[] { "F0001T0001Z000C1", "F0001T0001Z000C2", "F0002T0001Z000C1", "F0002T0001Z000C2" },
                Directory.GetFiles(saved).Select(file => Path.GetFileNameWithoutExtension(file).Substring(5)).OrderBy(name => name));
            Assert.Single(experiment.MapDirectoryDataBase.MapDirectory);
        }

        [DllImport("libc")]
        private static extern int symlink(string target, string linkPath);

        [Fact]
        public void TheICEExport_OfARecordingsPastAnalysis_FindsItsImagesAndNamesFilesThatExist()
        {
            SettingProvider setting = this.appModel.SettingProvider;
            setting.User.OtherUserParameters.FolderDividingMethod = EFolderDividingMethod.WellSeparate;
            Experiment experiment = this.appModel.Experiment;
            Measurement measurement = experiment.CurrentMeasurement;
            measurement.MeasurementContext.SelectedSampleContainer = this.appModel.EquipmentProvider.ContainersInformation.WellPlates.First();
            this.Record(() => false, () => new MeasurementResultsWriter().SaveFilesOfMeasurementStart(experiment, measurement, this.appModel.EquipmentProvider, setting,
                new EnvironmentController(EnvironmentControlParameter.GenDefault()), this.acquisition));
            string folder = Path.Combine(experiment.ExperimentFolderPath, measurement.RecordingItems.FolderName);
            new MeasurementResultMaker().SaveImagingResult(folder, measurement.PlateID, true, measurement, this.appModel.EquipmentProvider, setting, null, null, this.acquisition);
            // Opened as a past measurement (the acquired-data list's opener sets both past measurements and has read its analyses: none) and analysed again,
            // a second or more after the recording began: both analysis folders are named after the second they start in.
            Thread.Sleep(1000);
            experiment.SelectedPastMeasurement = measurement;
            measurement.Analyses = new Analyses();
            // The dummy camera's gradient over 140 is four bands a field.
            AnalysisProtocol analysis = measurement.Protocol.MeasurementProtocol.AnalysisProtocol;
            ((ValueData<decimal>)analysis.ObjectDetectSettingList[0].ImagingAlgorithm[0].ParameterList.Single(p => p.Name == "Threshold")).Value = 140;
            new AnalysisListMaker { SelectedPastMeasurement = measurement }.MakeAnalysisSequence(EAnalysisMode.PastAnalyze, measurement, () => false).Exec();
            if (Path.DirectorySeparatorChar == '/')
            {
                // Under Mono the reader's Windows relative folders (..\..\Image) are one name each: link them to the folders they name.
                foreach (string name in new[] { ICMReader.DIR_MEASUREMENTDATA_REL, ICMReader.DIR_IMAGE_REL, ICMReader.DIR_PROJECTION_IMAGE_REL })
                {
                    symlink(name.Replace('\\', '/'), Path.Combine(folder, measurement.RecordingItems.AnalysisRelativePath, name));
                }
            }

            // The parameters MakeICECommandModel builds (all wells, all time points); the masks and their image references need WPF.
            var parameter = new ICEXParameter
            {
                ExperimentFolderPath = measurement.ExperimentFolderPath,
                RecordingItems = measurement.RecordingItems,
                OutputFolderPath = measurement.RecordingItems.ReportFolder,
                SubFolderPrefix = EFeatureTableRange.All + "_" + EFeatureTimepointSelection.Total,
                SelectedProjectionPrefix = "_SelectedProjection",
                WholePlateFilePrefix = "[" + measurement.RecordingItems.FolderName + "]",
            };
            parameter.AddTargetWell(1, 1);
            Directory.CreateDirectory(parameter.OutputFolderPath);
            ICEXporter.Run(parameter, CancellationToken.None, null);

            string document = Directory.GetFiles(parameter.OutputFolderPath, "*DataDirectoryFile*", SearchOption.AllDirectories).Single();
            List<string> references = XElement.Load(document).Descendants(ICEWriter.NS + ICEWriter.TAG_URL)
                .Select(url => ((string)url.Attribute(ICEWriter.ATTR_URL) ?? url.Value).Replace("file://", "")).ToList();
            // Both recorded fields are exported (W0001F0001T0001Object1.celldata, ...), and every file the document names exists.
            Assert.Equal(new[] { "F0001", "F0002" }, references.Select(reference => Path.GetFileName(reference).Substring(5, 5)).Distinct().OrderBy(field => field));
            Assert.All(references, reference => Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(document), reference)), reference));
            // The analysis's series lie where the export's reader looks for them (its Z series goes with the masks), "all" the empty list it reads as all.
            var names = new XmlNamespaceManager(new NameTable());
            names.AddNamespace(ICMReader.XMLNS_PREFIX, ICMReader.XMLNS_URI);
            Assert.Equal(new[] { "Z=", "T=" }, XElement.Load(Path.Combine(folder, measurement.RecordingItems.AnalysisRelativePath, ICMReader.XML_MEASUREMENT_PROTOCOL)).XPathSelectElements(ICMReader.XPATH_SERIESSETTING, names)
                .Select(series => (string)series.Attribute(ICMReader.NS + ICMReader.ATTR_SERIES_NAME) + "=" + (string)series.Attribute(ICMReader.NS + ICMReader.ATTR_SERIES_ITEMS)));
            // The export's masks find field 2's objects by their number among its region file's labels (1, 2, ...), each label the region of that object.
            Assert.Equal(measurement.RecordingItems.RegionDataBase.GetYRegions(new ImageCursor { WellNumber = 1, FieldIndex = 2, TimePointIndex = 1 }, analysis.ObjectDetectSettingList).Single().Select(r => r.Label + ":" + r.ObjectDataID),
                measurement.RecordingItems.FeatureDataBase.SelectObjectInField("Object1", 1, 1, 1, 2, 1, null).OrderBy(o => o.ID).Select(o => o.ObjectNumber + ":" + o.ID));
        }

        /// <summary>
        /// The acquired-data list's custom export (MeasurementListViewModel.MakeCustomExport) of a recording of slices
        /// and MIPs, with the settings window's Slices unchecked. Its folder dialog, the window and the completion
        /// (Application.Current) need WPF: the options go to the exporter as the list hands them. The recording's MIPs
        /// are made on the viewer's dispatcher path, and the export's folder copy (CopyDirectory, whose error path shows a
        /// message box) cannot load under Mono: each stack's MIP goes to the projection writer as SaveMipImage hands it,
        /// and the recording's Calibration folder is removed.
        /// </summary>
        [Fact]
        public void ACustomExportWithMIPOnly_WritesTheRecordingsMIPsAndNoSlices()
        {
            SettingProvider setting = this.appModel.SettingProvider;
            Experiment experiment = this.appModel.Experiment;
            Measurement measurement = experiment.CurrentMeasurement;
            measurement.MeasurementContext.SelectedSampleContainer = this.appModel.EquipmentProvider.ContainersInformation.WellPlates.First();
            experiment.CurrentImagingProtocol.ImageFileInfo.ExistsMIP = true;
            ImageDeliverer deliverer = this.acquisition.Deliverer;
            this.Record(() => false, () => new MeasurementResultsWriter().SaveFilesOfMeasurementStart(experiment, measurement, this.appModel.EquipmentProvider, setting,
                new EnvironmentController(EnvironmentControlParameter.GenDefault()), this.acquisition), () =>
                {
                    var raiseProjection = (Delegate)typeof(ImageDeliverer).GetField("deliverEventProjection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(deliverer);
                    foreach (var stack in this.Images.GetImage(new ImageCursor { WellIndex = 1, TimePointIndex = 1 }).GroupBy(image => (image.Description.F, image.Description.ChannelNumber)))
                    {
                        var projection = new ImageStackProjection();
                        stack.ToList().ForEach(slice => projection.Add(slice, true, false));
                        // The stack's last slice described as the MIP (FillImageDescriptionDelig's MIP marks).
                        projection.MipImage.Description.Mip = true;
                        projection.MipImage.Description.Z = 0;
                        var package = new DelivererDataPackage(0) { Image = projection.MipImage };
                        raiseProjection.DynamicInvoke(deliverer, new ImageDelivererEventArgs { FootPrintCursor = this.appModel.MeasurementContextViewModel.FootPrintCursor, ImageForViewer = package, ImageForWriter = package });
                    }
                    this.acquisition.WaitTaskCompletion();
                });
            string folder = Path.Combine(experiment.ExperimentFolderPath, measurement.RecordingItems.FolderName);
            new MeasurementResultMaker().SaveImagingResult(folder, measurement.PlateID, true, measurement, this.appModel.EquipmentProvider, setting, null, null, this.acquisition);
            Directory.Delete(Path.Combine(folder, "Calibration"), true);

            var files = new MeasurementFiles { Measurement = measurement };
            files.OpenMeasurementData(new DirectoryInfo(folder));
            SaveImageFileInfo saved = files.OutputImageInfo.ImageFileInfo;
            var option = new MeasurementCustomExportSettingViewModel { Exist3D = saved.ExistsSlice, ExistMIP = saved.ExistsMIP, ExistSUM = saved.ExistsSUM, ImageCompressParameter = setting.User.ImageCompressParameter };
            option.IsSlices = false;
            var exporter = new MeasurementCustomExporter { SettingProvider = setting };
            string destination = Path.Combine(this.folder, "Export");
            // The completion goes to the thread pool, not to the test's context, where it would stop at Application.Current.
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            exporter.ExportAsync(new List<MeasurementExportInfo> { new MeasurementExportInfo { Source = folder, Destination = destination, StartTIndex = 1, MeasurementFiles = files } }, option);
            SynchronizationContext.SetSynchronizationContext(context);
            while (exporter.IsProcessing)
            {
                Thread.Sleep(10);
            }

            Assert.Equal(new[] { "F0001T0001Z000C1", "F0001T0001Z000C2", "F0002T0001Z000C1", "F0002T0001Z000C2" },
                Directory.GetFiles(destination, "*.tif", SearchOption.AllDirectories).Select(file => Path.GetFileNameWithoutExtension(file).Substring(5)).OrderBy(name => name));
            Assert.False(OutputImageInfo.Load(Path.Combine(destination, "OutputImageInfo.xml")).ImageFileInfo.ExistsSlice);
        }

        [Fact]
        public void TheAutoFocus_SearchesFromBelowZ0UpToTheContainersUnderside_AndTheLensStopsShortOfIt()
        {
            var context = this.appModel.MeasurementContextViewModel;
            Dish dish = this.appModel.EquipmentProvider.ContainersInformation.Dishes.First();
            // The Z offsets that selecting the dish in the window sets (its setter needs WPF); no AF origin yet.
            context.Source.SelectedSampleContainer = dish;
            ZPositionMotorWrap.SampleContainerOffsetFromGeneral_mm = dish.OffsetFromObservOrigin_mm;
            ZPositionMotorWrap.AttachmentBottomDifferenceFrom1Dish_mm = 0;
            ZPositionMotorWrap.CurrentFieldsAFZeroPosition_mm = null;
            ObjectiveLens lens = ZPositionMotorWrap.CurrentObjectiveLensDevice;
            lens.ObserveOrignAbs_mm = 10m;
            lens.WorkingDistance = 2m;
            decimal micronParPulse = this.appModel.EquipmentProvider.Config.MotorsSpecification.ZMotorResolution;
            var actions = (IList<ActionComponent>)typeof(ActionComposite).GetProperty("Actions", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(this.maker.MakeActionItemAutoFocusCurrentField(false));
            ActionItemAutoFocusCurrentField autoFocus = actions.OfType<ActionItemAutoFocusCurrentField>().Single();

            decimal z0 = lens.ObserveOrignAbs_mm + dish.OffsetFromObservOrigin_mm;
            Assert.Equal(new Position(z0 - this.appModel.SettingProvider.System.ZPositions.AfStartOffset).GetPulse(micronParPulse), autoFocus.AfStartingPos_pulse);
            decimal underside = lens.ObserveOrignAbs_mm + lens.WorkingDistance + dish.OffsetFromObservOrigin_mm - dish.SampleThickness_mm;
            Assert.Equal(new Position(underside).GetPulse(micronParPulse), autoFocus.AfSerchTopLimit_pulse);
            Assert.Equal(Math.Min(lens.ObserveOrignAbs_mm + lens.WorkingDistance, underside - 0.5m), context.GetLensTopLimitMOrg().Milli);
        }

        [Fact]
        public void CenterOfAreaAsTheAFMode_FocusesTheRecordingOnceAtTheAreasCentre()
        {
            // The AF unit fitted, a plate chosen and Center of Area picked in the image tab's AF
            // mode box, which writes the protocol's LaserAFType (AutofocusConditionViewModel).
            this.appModel.EquipmentProvider.Config.OptionUnitsICM.IsAutoFocusUnit = true;
            this.appModel.Experiment.CurrentMeasurement.MeasurementContext.SelectedSampleContainer = this.appModel.EquipmentProvider.ContainersInformation.WellPlates.First();
            this.appModel.Experiment.CurrentImagingProtocol.FocusSetting.LaserAFType = LaserAFType.UseNeighbor;
            var actions = typeof(ActionComposite).GetProperty("Actions", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<ActionComponent, IEnumerable<ActionComponent>> items = null;
            items = a => new[] { a }.Concat(a is ActionComposite c ? ((IEnumerable<ActionComponent>)actions.GetValue(c)).SelectMany(items) : Enumerable.Empty<ActionComponent>());

            var list = this.maker.MakeSequenceZFirstPriority(StartRecordingCommand.SequenceMode, true, false, null, () => false);

            Assert.Equal(new[] { typeof(ActionItemCenterAreaMove), typeof(ActionItemAutoFocusCurrentField) },
                items(list).Where(a => a is ActionItemCenterAreaMove || a is ActionItemAutoFocusCurrentField).Select(a => a.GetType()));
        }

        [Fact]
        public void CenterOfAreaAsTheImageAFMode_FocusesTheImageOnceAtTheAreasCentre()
        {
            // Image AF on and Center of Area picked in the image tab (AutofocusConditionViewModel
            // writes the protocol's IsSoftFocusEnabled and SFParameter.ImageAFType).
            this.appModel.EquipmentProvider.Config.OptionUnitsICM.IsAutoFocusUnit = true;
            this.appModel.Experiment.CurrentMeasurement.MeasurementContext.SelectedSampleContainer = this.appModel.EquipmentProvider.ContainersInformation.WellPlates.First();
            this.appModel.Experiment.CurrentImagingProtocol.FocusSetting.IsSoftFocusEnabled = true;
            this.appModel.Experiment.CurrentImagingProtocol.FocusSetting.SFParameter.ImageAFType = ImageAFType.useneighbor;
            var actions = typeof(ActionComposite).GetProperty("Actions", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<ActionComponent, IEnumerable<ActionComponent>> items = null;
            items = a => new[] { a }.Concat(a is ActionComposite c ? ((IEnumerable<ActionComponent>)actions.GetValue(c)).SelectMany(items) : Enumerable.Empty<ActionComponent>());

            var list = this.maker.MakeSequenceZFirstPriority(StartRecordingCommand.SequenceMode, true, false, null, () => false);

            // At the area's centre the laser AF, then the image AF; the laser AF (Every Field) again at each field.
            Assert.Equal(new[] { typeof(ActionItemCenterAreaMove), typeof(ActionItemAutoFocusCurrentField), typeof(ActionItemSoftFocus), typeof(ActionItemAutoFocusCurrentField) },
                items(list).Where(a => a is ActionItemCenterAreaMove || a is ActionItemAutoFocusCurrentField || a is ActionItemSoftFocus).Select(a => a.GetType()));
        }

        [Fact]
        public void CenterOfAreaImageAF_ScansAndImagesEachAreaFromItsOwnBottom()
        {
            // A Z stack of 15 um from -30 um; a second area with its own bottom of -80 um (as a target
            // search's area carries one); image AF on ch2 over 30 um in 7 slices at each area's centre
            // (the laser AF at Center of Area too, which no container leaves out; so does the lens's top, at Z0).
            this.appModel.EquipmentProvider.Config.OptionUnitsICM.IsAutoFocusUnit = true;
            ImagingProtocol protocol = this.appModel.Experiment.CurrentImagingProtocol;
            protocol.ZSetting = new ZSetting { Slices = 3, Range = 15, StepHeight_um = 7.5M, BottomAbs_um = -30M };
            protocol.Wells.First().Areas.Add(new Area { BottomAbs_um = -80M, Fields = { new Field { X = -100, Y = 300 }, new Field { X = 100, Y = 300 } } });
            FocusSetting focus = protocol.FocusSetting;
            focus.SFParameter.TargetCh = 2;
            focus.SFParameter.SFRange = 30;
            focus.SFParameter.SFSlices = 7;
            focus.SFParameter.ImageAFType = ImageAFType.useneighbor;
            focus.LaserAFType = LaserAFType.UseNeighbor;
            this.JoinTheLiveImagesPath(this.acquisition.Deliverer);
            focus.IsSoftFocusEnabled = true;
            // The first recording after the start has no well on the cursor; it leaves area 2 as the cursor's area.
            Assert.Equal(EResult.OK, this.Record(() => false).Result);

            Assert.Equal(EResult.OK, this.Record(() => false).Result);

            // The Dummy camera's frames do not change with Z: each answer is its scan's first slice
            // (the area's bottom + 7.5 - 15), less a tenth of the stack's range.
            Func<int, IEnumerable<decimal>> z = f => this.Images.GetImage(new ImageCursor { WellIndex = 1, FieldIndex = f, TimePointIndex = 1, ChannelNumber = 1 })
                .Select(image => YCVImageLoader.LoadFromTiffFileOrg(image.Description.FileNameFullPath).Description.PositionZ);
            Assert.Equal(new[] { -39M, -31.5M, -24M }, z(2));
            Assert.Equal(new[] { -89M, -81.5M, -74M }, z(3));
        }

        [Fact]
        public void TheImageAFTickedOnTheProtocolTheStartFills_FocusesTheRecordingsFields()
        {
            // Image AF ticked in the image tab; its channel box selects the first channel (ZSoftwareFocusViewModel.UpdateChannel);
            // its range and slices left as the start's protocol holds them.
            this.appModel.EquipmentProvider.Config.OptionUnitsICM.IsAutoFocusUnit = true;
            FocusSetting focus = this.appModel.Experiment.CurrentImagingProtocol.FocusSetting;
            focus.IsSoftFocusEnabled = true;
            focus.SFParameter.TargetCh = 1;
            this.JoinTheLiveImagesPath(this.acquisition.Deliverer);

            Assert.Equal(EResult.OK, this.Record(() => false).Result);
        }

        [Fact]
        public void ARecording_AddsEachLasersTimeUnderEmission_ToTheTotalsTheSelfDiagnosisReads()
        {
            var emission = Welbetor.LS.ICM.FrameWorkService.Provider.Current.LaserTotalEmissionTimeDic;
            var lights = this.appModel.Experiment.CurrentImagingProtocol.ChannelList.Where(c => c.IsEnabled).Select(c => c.LightSource).ToList();
            lights.ForEach(l => l.Exposure = 20);
            var before = lights.ToDictionary(l => l.LightSourceIndex, l => emission[l.LightSourceIndex]);

            this.Record(() => false);

            // Each laser is on from its exciter's on to its off around each of its six 20 ms exposures.
            Assert.All(before, kv => Assert.InRange(emission[kv.Key] - kv.Value, 6 * 20, 60000));
        }

        [Fact]
        public void MeasuringTheCoverGlass_GivesTheThicknessBetweenItsTwoAFPeaks()
        {
            this.appModel.MeasurementContextViewModel.Source.SelectedSampleContainer = this.appModel.EquipmentProvider.ContainersInformation.WellPlates.First();
            var emulator = (EmurateParamsViewModel)((TestSiteEmulatedSerialPort)this.maker.MeasurementManager.RemoteDevice.SerialClient.PortObj).EmurateParams;
            int[] position = { 170000, 171116 }, intensity = { 7000, 9000 };
            emulator.GetAFPeakPosition = n => n <= 2 ? position[n - 1] : 0;
            emulator.GetAFPeakIntensity = n => n <= 2 ? intensity[n - 1] : 0;
            decimal? thickness = null;

            this.maker.MakeActionItemMeasureCoverGlassThickness(t => thickness = t).Exec();

            // The glass's two surfaces 1116 pulses apart, optical distance times the plate's index 1.523.
            Assert.Equal(1116 * ZPositionMotorWrap.MicronParPulse * 1.523m / 1000, thickness);
        }

        [Fact]
        public void ACancelInTheMiddle_StopsTheListAndReportsTheAbort()
        {
            ExecResult result = this.Record(() => this.appModel.MeasurementContextViewModel.FootPrintCursor.F == 2);

            Assert.Equal(EResult.AbortSequence, result.Result);
            Assert.Equal(6, this.Images.GetImage(new ImageCursor { WellIndex = 1 }).Count);
        }

        [Fact]
        public void ABackDistanceSetAsANegativeNumber_StillStepsBackOnTheMinusSideBeforeEachField()
        {
            BacklashSetting backlash = this.appModel.SettingProvider.System.BacklashSetting;
            backlash.DoXYBacklash = true;
            backlash.DoEveryTimeXYBacklash = true;
            backlash.XYBackDistance = -300;

            this.Record(() => false);

            StageModel stage = this.maker.MeasurementManager.StageModel;
            Assert.Equal((stage.CurrentX_Pulse - 300, stage.CurrentY_Pulse - 300), (stage.OldX_Pulse, stage.OldY_Pulse));
        }

        [Fact]
        public void TheResultsWriter_DescribesTheRecordingInItsResultFiles()
        {
            SettingProvider setting = this.appModel.SettingProvider;
            setting.User.CV8kMetadataParameter.IsOutput = true;
            setting.System.CVMetadataSystemParameter.OutputTarget = CVMetadataOutputTarget.Measurement;
            this.appModel.Experiment.CurrentMeasurement.MeasurementContext.SelectedSampleContainer = this.appModel.EquipmentProvider.ContainersInformation.WellPlates.First();
            Experiment experiment = this.appModel.Experiment;
            Measurement measurement = experiment.CurrentMeasurement;
            measurement.PlateID = "Plate1";
            var writer = new MeasurementResultsWriter();

            ExecResult result = this.Record(() => false, () => writer.SaveFilesOfMeasurementStart(experiment, measurement, this.appModel.EquipmentProvider, setting,
                new EnvironmentController(EnvironmentControlParameter.GenDefault()), this.acquisition));
            string folder = Path.Combine(experiment.ExperimentFolderPath, measurement.RecordingItems.FolderName);
            Assert.Equal(EMeasurementResult.UnexpectedAbort, ImagingResult.Load(Path.Combine(folder, "ImagingResult.xml")).ResultInfo.Result);
            // The end save (SaveFilesOfMeasurementEnd) also saves the description, whose error path
            // shows a WPF message box, which Mono cannot load: its result and metadata steps run here.
            new MeasurementResultMaker().SaveImagingResult(folder, measurement.PlateID, true, measurement, this.appModel.EquipmentProvider, setting, null, null, this.acquisition);
            ImagingResult imaging = ImagingResult.Load(Path.Combine(folder, "ImagingResult.xml"));
            measurement.CV8kMetaDataManagerList.ForEach(manager => manager.SaveCV8kMetadataOfMeasurementEnd(measurement, imaging, this.acquisition));

            Assert.Equal(EResult.OK, result.Result);
            Assert.Equal((EMeasurementResult.Completed, "Plate1"), (imaging.ResultInfo.Result, imaging.ResultInfo.PlateID));
            Assert.Equal((2, 3), (imaging.ImageDataInfo.DimensionsInfo.F.Max, imaging.ImageDataInfo.DimensionsInfo.Z.Max));
            Assert.Equal(new int?[] { 64, 64 }, imaging.ChannelInfoList.Select(ch => ch.PixelWidth));
            // What the sum image maker and the custom export read: the version they accept, each channel's offset and
            // camera; a past measurement's cameras are found again by the channels' camera numbers.
            Assert.Equal("1.0", imaging.FileInformation.Version);
            Assert.Equal(new int?[] { 100, 100 }, imaging.CalibrationInfoList.Select(c => c.BaseIntensityOffset));
            Assert.Equal(imaging.ChannelInfoList.Select(ch => ch.CameraNumber).Distinct(), imaging.CameraApertureResults.Select(c => c.CameraNumber));
            Assert.Equal("12", XElement.Load(Path.Combine(folder, "MeasurementResult.xml")).Element("TotalImageCount").Value);
            using (var zip = Ionic.Zip.ZipFile.Read(Path.Combine(folder, CV8kMetadataManager.ImageMetaData_File_Name)))
            using (var entry = zip.First().OpenReader())
            {
                var records = XElement.Load(entry).Elements("Image").ToList();
                Assert.Equal(12, records.Count);
                Assert.Equal(new[] { "1", "2" }, records.Select(r => r.Attribute("Ch").Value).Distinct().OrderBy(c => c));
            }

            YCVImage image = this.Images.GetImage(new ImageCursor { WellIndex = 1, FieldIndex = 2, TimePointIndex = 1, Zindex = 3 }).First();
            string ome = new OMEImageDescriptionMaker(experiment, this.appModel.MeasurementContextViewModel, setting.System, true).GenOMEDescriptionForEachImage(image);
            XNamespace ns = OMEImageDescriptionMaker.OME_Namespace;
            XElement pixels = XElement.Parse(ome).Element(ns + "Image").Element(ns + "Pixels");
            Assert.Equal(("64", "48", "1"), (pixels.Attribute("SizeX").Value, pixels.Attribute("SizeY").Value, pixels.Attribute("SizeZ").Value));
            Assert.Equal("Image/" + Path.GetFileName(image.Description.FileNameFullPath), pixels.Element(ns + "TiffData").Element(ns + "UUID").Attribute("FileName").Value);

            new MeasurementResultMaker().MakeOMEFromCustomExport(folder, measurement, this.appModel.EquipmentProvider, setting, true, false, false);
            var exported = XElement.Load(Path.Combine(folder, MeasurementResultMaker.OME_Slice_File_Name)).Elements(ns + "Image").ToList();
            Assert.Equal(2, exported.Count);
            Assert.All(exported, field => Assert.Equal(6, field.Element(ns + "Pixels").Elements(ns + "TiffData").Count()));
        }
    }
}
