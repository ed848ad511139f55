/*
 * Acts as the application's central model: a process-wide current instance loads the settings and
 * equipment files, builds default measurement protocols and channel lists, and reconnects the
 * experiment's current protocol to the measurement context whenever a new protocol is applied.
 * PostProcessSettingProvider wraps one measurement protocol and finds its CVPP, CellPathfinder and
 * cell search post-process entries, optionally creating any that are missing, then raises an event
 * after each change. LoadSettingFromFile creates SettingProvider and EquipmentProvider and pushes
 * motor resolutions into static wrapper fields. The default-protocol, channel-list and experiment
 * methods read those providers, so they depend on it having run first. OnMeasurementSettingUpdated
 * and both GetObject overloads read Experiment, which CreateDefaultExperiment or the setter must
 * supply.
 */
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace Welbetor.LS.ICM.Model.Models
{
    public class PostProcessSettingProvider
    {
        private MeasurementProtocol source;
        public MeasurementProtocol Source
        {
            get { return source; }
            set { source = value; }
        }

        /// <summary>
        /// Returns null while no protocol is set. The private setter writes into the protocol and
        /// silently does nothing when there is none.
        /// </summary>
        public PostProcessList PostProcessList
        {
            get
            {
                if (source == null)
                    return null;
                return source.PostProcessList;
            }
            private set
            {
                if (source != null)
                    source.PostProcessList = value;
            }
        }

        /// <summary>
        /// Assigned only in InitializePostProcessList. It stays null when there is no protocol, or
        /// when the protocol has no CVPP entry and defaults are not requested.
        /// </summary>
        private CVPPPostProcess cVPPPostProcess;

        public CVPPPostProcess CVPPPostProcess
        {
            get { return cVPPPostProcess; }
        }        

        /// <summary> The protocol's CellPathfinder analysis after recording </summary>
        public CellPathfinderPostProcess CellPathfinderPostProcess { get; private set; }

        /// <summary> The protocol's cell search </summary>
        public CellSearchPostProcess CellSearchPostProcess { get; private set; }

        /// <summary>
        /// Starts with an empty delegate, so invoking it with no subscribers does not throw.
        /// </summary>
        public event Action UpdatePostprocessEvent = () => { };
        /// <summary>
        /// Replaces the protocol, then re-resolves all three post-process properties before
        /// notifying subscribers. Passing null clears all three. If createDefaultPostProcess is
        /// false, any entry the protocol lacks leaves its property null.
        /// </summary>
        public void SetProtocol(MeasurementProtocol protocol, bool createDefaultPostProcess)
        {
            Source = protocol;
            InitializePostProcessList(createDefaultPostProcess);
            UpdatePostprocessEvent();
        }

        private void InitializePostProcessList(bool createDefaultPostProcess)
        {
            // Any of these calls may create the list when it is missing and defaults are
            // requested. The first such call creates it and the later ones reuse it.
            cVPPPostProcess = InitializeCVPostProcess(createDefaultPostProcess);
            CellPathfinderPostProcess = InitializePostProcess(createDefaultPostProcess, CellPathfinderPostProcess.GenDefault);
            CellSearchPostProcess = InitializePostProcess(createDefaultPostProcess, CellSearchPostProcess.GenDefault);
        }

        /// <summary>
        /// The protocol's one entry of type T (matched exactly), created and stored when it is
        /// missing and createDefaultPostProcess is set, as for the CVPPPostProcess.
        /// </summary>
        private T InitializePostProcess<T>(bool createDefaultPostProcess, Func<T> genDefault) where T : PostProcess
        {
            if (source == null)
                return null;
            if (PostProcessList == null && createDefaultPostProcess)
            {
                PostProcessList = new PostProcessList();
            }
            // Matches GetType() exactly, so subclasses of T are ignored. SingleOrDefault throws
            // InvalidOperationException if the list holds two entries of exactly T.
            var postProcess = PostProcessList?.SingleOrDefault<PostProcess>(item => item.GetType() == typeof(T)) as T;
            if (postProcess == null && createDefaultPostProcess)
            {
                postProcess = genDefault();
                // The list is non-null here: a missing list was created above whenever
                // createDefaultPostProcess is true, and that is the only case that reaches this
                // line.
                source.PostProcessList.Add(postProcess);
            }
            return postProcess;
        }
        /// <summary>
        /// Does the same lookup-or-create as InitializePostProcess, written out for CVPPPostProcess
        /// with CVPPPostProcess.GenDefault as the default.
        /// </summary>
        private CVPPPostProcess InitializeCVPostProcess(bool createDefaultPostProcess)
        {
            CVPPPostProcess cvppPostProcess = null;
            if (source == null)
                return cvppPostProcess;

            if (PostProcessList == null && createDefaultPostProcess)
            {
                PostProcessList = new PostProcessList();
            }

            cvppPostProcess = PostProcessList?.SingleOrDefault<PostProcess>(item => item.GetType() == typeof(CVPPPostProcess)) as CVPPPostProcess;

            if (cvppPostProcess == null && createDefaultPostProcess)
            {
                cvppPostProcess = CVPPPostProcess.GenDefault();
                source.PostProcessList.Add(cvppPostProcess);
            }
            return cvppPostProcess;
        }
    }

    public class AppModel : ITargetObjectProvider<ProtocolProvider>, ITargetObjectProvider<ImagingProtocol>
    {
        /// <summary>
        /// Each constructor call overwrites this, so it refers to the most recently constructed
        /// AppModel unless it is set directly.
        /// </summary>
        private static AppModel currentInstance;
        public static AppModel CurrentInstance
        {
            get { return currentInstance; }
            set { currentInstance = value; }
        }

        private MeasurementContextViewModel measurementContextViewModel = new MeasurementContextViewModel(new MeasurementContext());
        private Experiment experiment;

        public AppModel()
        {
            CurrentInstance = this;
            // The target search provider receives this model as its owner.
            this.TargetSearchMeasurementProvider = new TargetSearchProvider(this);

            // The auto focus and soft focus read these Z positions [motor origin] for the lens on
            // the revolver and the selected container: Z 0 (the observation origin, or the field's
            // AF origin once found), the AF search's top (the lens tip at the container's underside)
            // and the lens's top (the Z range's upper limit).
            var context = this.measurementContextViewModel;
            // The calculator is shared by the closures below. Each closure reads the current
            // objective lens, attachment and selected container when it is called, not when it is
            // constructed.
            var lensRange = new LensMovingRangeCalculator();
            context.GetZ0PosMOrg = () => ZPosition.Zero.GetMotorOrgValue();
            // The two out values of the calculation are discarded; only the returned limit is
            // used.
            context.GetAfSerchTopLimitMOrg = () => lensRange.GetAFTopLimMOrg(ZPositionMotorWrap.CurrentObjectiveLensDevice, context.AttachmentProvider, context.SelectedSampleContainer, out _, out _);
            // The lens top limit is the lens's observation origin plus the lens's moving range for
            // the current attachment and container.
            context.GetLensTopLimitMOrg = () => new Position(ZPositionMotorWrap.CurrentObjectiveLensDevice.ObserveOrignAbs_mm)
                + lensRange.GetRange(ZPositionMotorWrap.CurrentObjectiveLensDevice, context.AttachmentProvider, context.SelectedSampleContainer, false);
        }

        /// <summary>The target search (sequential measurement) of this model</summary>
        public TargetSearchProvider TargetSearchMeasurementProvider { get; }

        public SettingProvider SettingProvider { get; set; }
        public EquipmentProvider EquipmentProvider { get; set; }

        public string SystemSettingPath
        {
            // These paths are rebuilt from the folder utility on every read.
            get { return Path.Combine(FolderUtil.GetSystemSettingFolder(true), "SystemSetting.xml"); }
        }

        public string UserSettingPath
        {
            get { return Path.Combine(FolderUtil.GetUserSettingFolder(), "UserSetting.xml"); }
        }

        public string FlatFieldCalibrationParameterPath
        {
            get { return Path.Combine(FolderUtil.GetCalibrationSettingFolder(), "FlatFieldCalibrationParameter.xml"); }
        }

        public string EquipmentConfigPath
        {
            get { return Path.Combine(FolderUtil.GetSystemSettingFolder(true), "EquipmentConfiguration.xml"); }
        }

        /// <summary>
        /// Needs EquipmentProvider to be loaded. First() throws if the configuration has no
        /// objective lens, or no pinhole disk when a selector unit is present. The pinhole speed
        /// defaults to 3600; CV1000 machines use 5000 and their own focus default instead. The
        /// timelapse runs once, with an interval of 10 × 60 = 600 seconds.
        /// </summary>
        public MeasurementProtocol FillDefaultMeasurementSetting()
        {
            var equipmentConfig = this.EquipmentProvider.Config;
            var imagingProtocol = new ImagingProtocol();
            imagingProtocol.ChannelList = CreateDefaultChannelList(this.EquipmentProvider);
            imagingProtocol.ObjectiveList.Add(equipmentConfig.ObjectiveLenses.First());
            imagingProtocol.PinholeDiskSetting = new PinholeDiskSetting()
            {
                Speed = 3600,
                PinholeDisk = EquipmentProvider.OptionUnits.IsPinholeDiskSelecterUnit ? equipmentConfig.PinholeDisks.First() : null
            };

            if (EquipmentProvider.MachineType == EMachineType.CV1000)
            {
                imagingProtocol.PinholeDiskSetting.Speed = 5000;
                imagingProtocol.FocusSetting = FocusSetting.GenDefault_CV1000();
            }

            imagingProtocol.TimelapsSetting.Interval = TimeSpan.FromSeconds(10.0 * 60);
            imagingProtocol.TimelapsSetting.Iteration = 1;
            var environmentSetting = new EnvironmentSetting()
            {
                XYStageControlParameter = new XYStageControlParameter() { MoveMode = XYStageControlParameter.EXYStageMoveMode.none },
                TemperatureControlParameter = new TemperatureControlParameter()
                {
                    DoControl = true,
                    TargetValue = 37.0M
                },
                Co2ControlParameter = new Co2ControlParameter()
                {
                    DoCo2Control = true,
                    IsFlowControlEnabled = true,
                    GasflowValue = 180.0M,
                    TargetCO2Value = 5.0M,
                    TargetOValue = 0.0M
                }
            };
            var analysisChannels = AnalysisProtocolProvider.GetCanUseChannel(imagingProtocol);
            // Uses the first usable analysis channel's number, or 1 when no channel is usable. The
            // default analysis protocol is built for that channel.
            var firstChannelNumber = analysisChannels.Count > 0 ? analysisChannels.First().Number : 1;
            return new MeasurementProtocol()
            {
                MeasurementTarget = new MeasurementTarget()
                {
                    EnvironmentSetting = environmentSetting
                },
                ImagingProtocol = imagingProtocol,
                AnalysisProtocol = AnalysisProtocolProvider.GetDefaultAnalysisProtocol(firstChannelNumber),
                GateAnalysisProtocol = new GateAnalysisProtocol(),
                PostProcessList = new PostProcessList(),
                IsValid = true,
            };

        }

        /// <summary>
        /// Pairs the light source and the emission filter that share an index, creating at most
        /// four channels. Example: 6 light sources and 5 filters give channels 1–4; indices 5 and 6
        /// are skipped by the check below.
        /// </summary>
        public ChannelList CreateDefaultChannelList(EquipmentProvider equipmentProvider)
        {
            ChannelList channelList = new ChannelList() { DoShutterManagement = false };

            var config = equipmentProvider.Config;
            // Lamp channels use SD on CV8000 machines and Widefield on every other machine;
            // channels with other light sources get MethodType.None.
            MethodType method = equipmentProvider.MachineType == EMachineType.CV8000 ? MethodType.SD : MethodType.Widefield;

            for (int i = 1; i <= config.LightSourceList.Count; i++)
            {
                if (!(i <= config.EmissionFilters.Count && i <= 4))
                {
                    continue;
                }
                var lightsource = config.LightSourceList[i - 1];
                var emFilter = config.EmissionFilters[i - 1];

                Channel channel = new Channel()
                {
                    Number = i,
                    Method = lightsource is Lamp ? method : MethodType.None,
                    LightSource = lightsource.ToLightSourceParameter(),
                    Emission = emFilter.ToEmissionFilterSetting(),
                    ObjectiveIndex = 0,
                    ZParameter = new ZParameter()
                    {
                        ZStackMode = EChannelZStackMode.Center1,
                        ZSliceNumber = 3,
                        ZOffset = 0.0M,
                    },
                    ViewSetting = new ViewSetting()
                    {
                        Color = SelectSpecialColor(emFilter.WaveLength),
                        IsAuto = true,
                        IsVisible = true,
                        MinContrast = 1200,
                        MaxContrast = (int)Math.Pow(2, 15),
                    },
                };
                if (lightsource is Lamp)
                {
                    // A lamp channel's emission is replaced by the filter named like the default
                    // through filter, falling back to its paired filter when there is none.
                    // SingleOrDefault throws if two filters share that name.
                    channel.Emission = (config.EmissionFilters.Where(f => f.Name == EmissionFilter.GenDefault_Through().Name).SingleOrDefault() ?? emFilter).ToEmissionFilterSetting();
                }
                // The gain defaults to selection index 0; CV1000 machines take a direct gain value
                // of 20 instead.
                IGainParameter gainParam = new GainSelectParameter() { Index = 0 };
                if (equipmentProvider.MachineType == EMachineType.CV1000)
                {
                    gainParam = new GainValueParameter() { Value = 20 };
                }
                channel.CameraSetting = new CameraSetting()
                {
                    Number = 1,
                    Name = "",
                    Caption = "",
                    Binning = 1,
                    Gain = gainParam,
                    Key = config.CameraPortInfos.First().CameraParameterKey,
                };
                channel.Name = channel.ToString();

                channelList.Add(channel);
            }
            return channelList;
        }

        /// <summary>
        /// Maps 447 to cyan, 685 to magenta and 0 to white. Any other wavelength, for example 520,
        /// is converted by WaveLengthToColor.GetColorFromWavelength(520).
        /// </summary>
        public Color SelectSpecialColor(int emissionWaveLength)
        {
            switch (emissionWaveLength)
            {
                case 447:
                    return Colors.Cyan;
                case 685:
                    return Colors.Magenta;
                case 0:
                    return Colors.White;
                default:
                    return WaveLengthToColor.GetColorFromWavelength(emissionWaveLength);
            }
        }

        /// <summary>
        /// Returns null both when the file is missing and when loading throws; each case is logged.
        /// The loader applies ProtocolUpdater.Execution during the load.
        /// </summary>
        public MeasurementProtocol LoadMeasurementSetting(string path)
        {
            MeasurementProtocol obj = null;
            if (!File.Exists(path))
            {
                FrameWorkService.Provider.Current.WriteLog(new OperationLog() { Information = "Default MeasurementSetting.xml has not been saved. in [" + path + "]" });
                return obj;
            }

            try
            {
                obj = MeasurementProtocol.Load(path, ProtocolUpdater.Execution);
            }
            catch (Exception ex)
            {
                FrameWorkService.Provider.Current.WriteLog(new HandledException() { InnerException = ex, Information = "MeasurementProtocolのdeSerializeに失敗, " + path });
                return obj;
            }

            return obj;
        }

        public void OnMeasurementSettingUpdated(MeasurementProtocol protocol)
        {
            //delete attached event handler
            if (Experiment.CurrentProtocol != null)
            {
                // Removing the current provider's handlers before they are added again at the end
                // keeps each handler subscribed once across repeated updates.
                MeasurementContextViewModel.AttachmentAttached -= Experiment.CurrentProtocol.MeasurementContextViewModel_AttachmentAttached;
                MeasurementContextViewModel.AdditionalAttachmentAttached -= Experiment.CurrentProtocol.MeasurementContextViewModel_AdditionalAttachmentAttached;
                MeasurementContextViewModel.SampleContainerSelected -= Experiment.CurrentProtocol.MeasurementContextViewModel_SampleContainerSelected;
            }

            //protocol set and attached
            Experiment.CurrentProtocol.SetProtocol(protocol, EquipmentProvider.Config);

            // Holds the same provider as Experiment.CurrentProtocol; the selected-channel lookup
            // below goes through it.
            ProtocolProvider current = Experiment.CurrentProtocol;

            // The current attachment, additional attachment and sample container are pushed into
            // the protocol first; the event subscriptions then keep them in step with later
            // changes.
            this.Experiment.CurrentProtocol.SetAttachment(this.MeasurementContextViewModel.AttachmentProvider.Attachment);
            this.Experiment.CurrentProtocol.SetAdditionalAttachment(this.MeasurementContextViewModel.AttachmentProvider.AdditionalAttachment);
            this.Experiment.CurrentProtocol.SetSampleContainer(this.MeasurementContextViewModel.SelectedSampleContainer);
            this.MeasurementContextViewModel.AttachmentAttached += Experiment.CurrentProtocol.MeasurementContextViewModel_AttachmentAttached;
            this.MeasurementContextViewModel.AdditionalAttachmentAttached += Experiment.CurrentProtocol.MeasurementContextViewModel_AdditionalAttachmentAttached;
            this.MeasurementContextViewModel.SampleContainerSelected += Experiment.CurrentProtocol.MeasurementContextViewModel_SampleContainerSelected;

            Channel channel = current.Imaging.SelectedChannel;
            // Maps the selected channel by Number onto the current channel list. With no selection
            // or no match, the first channel is used, and First() throws if the list is empty.
            if (channel != null)
                channel = this.Experiment.CurrentProtocol.Imaging.Protocol.ChannelList.SingleOrDefault<Channel>(ch => ch.Number == current.Imaging.SelectedChannel.Number);
            this.Experiment.CurrentProtocol.Imaging.SelectedChannel = channel == null ? Experiment.CurrentProtocol.Imaging.Protocol.ChannelList.First() : channel;

            // Cameras are assigned to the channels only while the equipment reports Connected;
            // otherwise every channel is marked as unassigned.
            if (measurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected)
            {
                CameraAssignManager.Current.AssignCameraToEachChannel();
            }
            else
            {
                CameraAssignManager.Current.SetNotAssignedCameraToEachChannel();
            }

            // Z設定をステージ処理部分に反映させるグローバル変数をセット
            FieldStageWrap.ZSetting = Experiment.CurrentProtocol.Imaging.Protocol.ZSetting;
        }

        /// <summary>
        /// The argument only selects this overload, and indicator is ignored. Experiment must be
        /// set before this is called.
        /// </summary>
        public ProtocolProvider GetObject(ProtocolProvider type, object indicator)
        {
            return this.experiment.CurrentProtocol;
        }

        /// <summary>
        /// Returns the imaging protocol of the experiment's current protocol provider; indicator is
        /// ignored.
        /// </summary>
        public ImagingProtocol GetObject(ImagingProtocol type, object indicator)
        {
            return this.experiment.CurrentProtocol.Imaging.Protocol;
        }

        public void LoadSettingFromFile()
        {
            SystemSetting systemSetting = ICMSchemaUtil.ReadAndCreateDefaultFile<SystemSetting>(SystemSettingPath, true);
            UserSetting userSetting = ICMSchemaUtil.ReadAndCreateDefaultFile<UserSetting>(UserSettingPath, true);
            FlatFieldCalibrationParameter calibrationParameter = ICMSchemaUtil.ReadAndCreateDefaultFile<FlatFieldCalibrationParameter>(FlatFieldCalibrationParameterPath, true);

            // SettingProvider is built before the equipment load because that load reads the
            // user's UseDummyCamera flag and the system Z positions.
            SettingProvider = new SettingProvider() { System = systemSetting, User = userSetting, FlatFieldCalibrationParameter = calibrationParameter };

            EquipmentProvider = new EquipmentProvider();
            // Default files are not created for the equipment files, unlike for the three settings
            // files above.
            EquipmentProvider.LoadEquipmentFiles(EquipmentConfigPath,
                 FolderUtil.GetSystemConfigurationAttachment(),
                 FolderUtil.GetSystemConfigurationContainer(true),
                 FolderUtil.GetUserConfigurationContainer(),
                 Path.Combine(FolderUtil.GetCalibrationFolder(), "ObjectiveLensCalibrationList.xml"),
                 Path.Combine(FolderUtil.GetSystemCondition(), "AutoFocusParameterList.xml"),
                 Path.Combine(FolderUtil.GetSystemCondition(), "LaserCalibrationList.xml"),
                 SettingProvider.User.DebugParameter.UseDummyCamera,
                 SettingProvider.System.ZPositions,
                 doCreateDefaultFile: false);
            // Runs last because it reads the configuration that the equipment load has just
            // produced.
            InjectWrapperObjectsDependencyItems();
        }

        public void CreateDefaultExperiment(string experimentFolderPath)
        {
            // The new experiment shares this model's SettingProvider reference, so it needs
            // LoadSettingFromFile to have run first.
            Experiment = new Experiment() { SettingProvider = this.SettingProvider, ExperimentFolderPath = experimentFolderPath };
        }

        private PostprocessProvider postprocessProvider = new PostprocessProvider();
        public PostprocessProvider PostprocessProvider
        {
            get => postprocessProvider;
            set => postprocessProvider = value;
        }

        public Experiment Experiment
        {
            get { return experiment; }
            set { experiment = value; }
        }

        public MeasurementContextViewModel MeasurementContextViewModel
        {
            get { return measurementContextViewModel; }
            set { measurementContextViewModel = value; }
        }

        /// <summary>
        /// Copies the XY and Z motor resolutions, the equipment configuration and the dish bottom
        /// offset into static fields that are shared process-wide. The correction-collar resolution
        /// is copied only when the configuration has one; otherwise the static field keeps its
        /// previous value.
        /// </summary>
        private void InjectWrapperObjectsDependencyItems()
        {
            FieldStageWrap.MicronParPulse = this.EquipmentProvider.Config.MotorsSpecification.XYStageResolution;
            ZPositionMotorWrap.MicronParPulse = this.EquipmentProvider.Config.MotorsSpecification.ZMotorResolution;
            if (this.EquipmentProvider.Config.MotorsSpecification.MSCorrectionCollarResolution.HasValue)
            {
                CorrectionCollarMotorWrap.DegreeParPulse = this.EquipmentProvider.Config.MotorsSpecification.MSCorrectionCollarResolution.Value;
            }
            ChannelCamportInfoWrap.EquipmentConfiguration = this.EquipmentProvider.Config;
            Dish.GeneralDishesBottomOffset_mm = SettingProvider.System.ZPositions.ObsOrgCorrentedDishBottomOffset;
        }
    }
}
