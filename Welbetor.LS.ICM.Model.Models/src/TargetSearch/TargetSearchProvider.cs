using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Loads a measurement protocol into the main window as the protocol the next measurement
    /// runs with (the main window's menu commands).
    /// </summary>
    public interface ILoadMeasurementProtocol
    {
        void LoadMeasurementProtocolFromInstance(MeasurementProtocol loadedMeasurementProtocol, bool suppressMessageWindow, bool changeOperationMode);
    }

    /// <summary>How the last target search ended</summary>
    public class TargetSearchResult
    {
        /// <summary>Every pass ran to its end</summary>
        public bool IsCompleted { get; internal set; }

        /// <summary>Why it did not (empty when completed)</summary>
        public string Message { get; internal set; } = "";
    }

    /// <summary>
    /// Runs a target search (a sequential measurement): each pass of the protocol in turn is loaded
    /// as the current protocol and measured through the program's recording command; a pass in
    /// AnalyzedArea mode first gets its areas placed on the targets the previous pass's analysis
    /// found (a pass with no target is passed over). Pause takes effect when the running pass
    /// ends; a later start goes on from the next pass. Stop ends the running measurement.
    /// </summary>
    public class TargetSearchProvider
    {
        /// <summary>What the recording command is started with (it then starts between passes too)</summary>
        public const string Recording_Parameter = "TargetSearchMode";

        private const string Status_Text = "Target Search";

        private readonly AppModel appModel;
        private SynchronizationContext context;
        private MeasurementContextViewModel measurementContext;
        private Timer incubationTimer;
        private int jobIndex;
        private bool isRunning;
        private bool isRecording;
        private bool pauseRequested;
        private bool stopRequested;
        private bool hasPausedJob;

        public TargetSearchProvider(AppModel appModel)
        {
            this.appModel = appModel;
            this.ProtocolProvider = new TargetSearchProtocolProvider(appModel);
        }

        public event Action<string> BeginSequentialMeasurementEvent = status => { };

        /// <summary>(forceUpdate, completed passes, passes, status, sub status, job message visibility)</summary>
        public event Action<bool, int, int, string, string, bool?> ProgressChangeEvent = (forceUpdate, completedJob, maxJobCount, status, subStatus, jobMessageVisibility) => { };

        public event Action PausedSequentialMeasurementEvent = () => { };

        public event Action EndSequentialMeasurementEvent = () => { };

        public TargetSearchProtocolProvider ProtocolProvider { get; }

        /// <summary>Loads a pass's protocol as the current one (the main window hands it in)</summary>
        public ILoadMeasurementProtocol ProtocolLoader { get; set; }

        /// <summary>The program's recording start and stop (the main window hands them in)</summary>
        public ICommand StartRecordingCommand { get; set; }

        public ICommand StopRecordingCommand { get; set; }

        /// <summary>No pass is running (also when paused between passes)</summary>
        public bool IsIdle => !this.isRunning;

        /// <summary>A pause is asked for and waits for the running pass to end</summary>
        public bool IsPaused => this.isRunning && this.pauseRequested;

        public TargetSearchResult ResultAtLast { get; private set; } = new TargetSearchResult();

        /// <summary>Starts the search, or goes on from the pass after a pause.</summary>
        public void StartSequentialMeasurement()
        {
            if (this.isRunning)
            {
                return;
            }
            this.context = SynchronizationContext.Current;
            this.measurementContext = this.appModel.MeasurementContextViewModel;
            if (!this.hasPausedJob)
            {
                this.jobIndex = 0;
                this.ProtocolProvider.MeasurementJobItems.ForEach(job => job.ResetResult());
            }
            this.hasPausedJob = false;
            this.pauseRequested = false;
            this.stopRequested = false;
            this.isRunning = true;
            this.ResultAtLast = new TargetSearchResult();
            this.measurementContext.MeasurementStatus.SatusChanged += this.MeasurementStatus_SatusChanged;
            Provider.Current.WriteLog(new OperationLog { Information = "Target search started at pass " + (this.jobIndex + 1) });
            this.BeginSequentialMeasurementEvent(Status_Text);
            this.RunJob();
        }

        /// <summary>Asks for a pause when the running pass ends.</summary>
        public void PauseSequentialMeasurement()
        {
            if (!this.isRunning || this.pauseRequested)
            {
                return;
            }
            this.pauseRequested = true;
            if (this.CancelIncubation())
            {
                this.RunJob();
            }
        }

        /// <summary>Stops the search: the running measurement is stopped and no pass follows.</summary>
        public void StopSequentialMeasurement()
        {
            if (!this.isRunning)
            {
                this.hasPausedJob = false;
                return;
            }
            this.stopRequested = true;
            if (this.isRecording)
            {
                if (this.StopRecordingCommand != null && this.StopRecordingCommand.CanExecute(null))
                {
                    this.StopRecordingCommand.Execute(null);
                }
            }
            else if (this.CancelIncubation())
            {
                this.RunJob();
            }
        }

        /// <summary>The measurement folders of the passes' last runs, joined</summary>
        public string GetLastMeasurementFolderPath(string separator)
        {
            return string.Join(separator, this.ProtocolProvider.MeasurementJobItems.Select(job => job.MeasurementFolderPath ?? ""));
        }

        /// <summary>
        /// The attachment and sample container a pass's protocol names (read from the equipment's
        /// definitions; the loaded ones where it names none).
        /// </summary>
        public AttachmentProvider GetAttachmentProvider(MeasurementJobItems measurementJobItems, out SampleContainer sampleContainerInfo)
        {
            sampleContainerInfo = null;
            var loaded = this.appModel.MeasurementContextViewModel.AttachmentProvider;
            var provider = new AttachmentProvider();
            var target = measurementJobItems?.MeasurementProtocol?.MeasurementTarget;
            var equipment = this.appModel.EquipmentProvider;
            Attachment attachment = null;
            AdditionalAttachment additionalAttachment = null;
            if (target != null && equipment != null)
            {
                string folder = Path.GetDirectoryName(MeasurementJobSetting.GetPath(measurementJobItems.Setting.ProtocolPath));
                attachment = target.AttachmentPath == null ? null : equipment.AttachmentsInformation.GetAttachment(target.AttachmentPath, folder);
                additionalAttachment = target.AdditionalAttachmentPath == null ? null : equipment.AttachmentsInformation.GetAdditionalAttachment(target.AdditionalAttachmentPath, folder);
                sampleContainerInfo = target.ContainerPath == null ? null : equipment.ContainersInformation.GetSampleContainer(target.ContainerPath, folder);
            }
            provider.SetAttachment(attachment ?? loaded?.Attachment, additionalAttachment ?? loaded?.AdditionalAttachment);
            return provider;
        }

        /// <summary>
        /// The protocol a pass runs with: its own, or a copy with the previous pass's wells
        /// (Inherit) or with areas on the previous pass's targets (AnalyzedArea; null when there is
        /// no target).
        /// </summary>
        public MeasurementProtocol MakeRunProtocol(MeasurementJobItems job)
        {
            if (job.MeasurementProtocol == null)
            {
                throw new InvalidOperationException("The measurement protocol of pass " + job.Setting.ProtocolPath?.Name + " was not found.");
            }
            var protocol = (MeasurementProtocol)job.MeasurementProtocol.Clone();
            var previous = job.PreviousMeasurementJobItems;
            var option = job.Setting.UpdateProtocolOption;
            if (previous == null || option.Mode == ProtocolUpdateMode.FixedArea)
            {
                return protocol;
            }
            var previousImaging = previous.MeasurementProtocol.ImagingProtocol;
            if (option.Mode == ProtocolUpdateMode.Inherit)
            {
                protocol.ImagingProtocol.Wells = (Wells)previousImaging.Wells.Clone();
                return protocol;
            }

            if (previous.FeatureDBPath == null || !File.Exists(previous.FeatureDBPath))
            {
                throw new InvalidOperationException("The previous pass left no analysis result.");
            }
            decimal ratio = GetMagnification(previousImaging) / GetMagnification(protocol.ImagingProtocol);
            int count;
            using (var featureDB = FeatureDB.Open(previous.FeatureDBPath))
            {
                var features = TargetAreaMaker.GetTargetFeatures(featureDB, option.AnalyzedAreaParameter, GetTargetObjectNames(previous));
                if (features == null)
                {
                    throw new InvalidOperationException("The analysis of the previous pass gives no target positions.");
                }
                var targets = TargetAreaMaker.CollectTargets(previous.RunImagingProtocol ?? previousImaging, featureDB, features, previous.FieldWidth_um, previous.FieldHeight_um, previousImaging.TimelapsSetting.SelectedIteration);
                this.GetAttachmentProvider(job, out var container);
                count = TargetAreaMaker.MakeAreas(protocol.ImagingProtocol.Wells, targets, option.AnalyzedAreaParameter, previous.FieldWidth_um * ratio, previous.FieldHeight_um * ratio, container);
            }
            return count == 0 ? null : protocol;
        }

        /// <summary>
        /// The objects a pass's analysis names as its targets, the likeliest first: the cell
        /// search's link, CellPathfinder's links and objects, the own analysis's link and objects.
        /// </summary>
        private static IList<string> GetTargetObjectNames(MeasurementJobItems job)
        {
            var names = new List<string>();
            if (job.CellPathfinderPostProcess is CellSearchPostProcess cellSearch)
            {
                names.Add(cellSearch.LinkName);
            }
            var analysis = job.AnalysisProtocol?.ImagingAnalysisProtocol;
            if (analysis != null)
            {
                names.AddRange(analysis.ObjectLinkSettingList.Select(link => link.Name));
                names.AddRange(analysis.ObjectDetectSettingList.Select(detect => detect.Name));
            }
            var own = job.MeasurementProtocol?.AnalysisProtocol;
            if (own != null)
            {
                names.Add(own.ObjectLinkSetting?.Name);
                names.AddRange(own.ObjectDetectSettingList.Select(detect => detect.Name));
            }
            return names.Where(name => !string.IsNullOrEmpty(name)).ToList();
        }

        /// <summary>
        /// The feature database of a measured pass: the newest CellPathfinder analysis in its
        /// folder, else the program's own analysis (null without one).
        /// </summary>
        private string GetFeatureDBPath(Measurement measurement, string measurementFolder)
        {
            var setting = this.appModel.SettingProvider.System.CellPathfinderSetting;
            string parent = setting == null ? null : Path.Combine(measurementFolder, setting.ParentFolder);
            string cellPathfinder = parent != null && Directory.Exists(parent)
                ? Directory.GetDirectories(parent, "*" + setting.AnslysisText + "*").OrderByDescending(dir => dir)
                    .Select(dir => Path.Combine(dir, setting.DatabaseName)).FirstOrDefault(File.Exists)
                : null;
            return cellPathfinder ?? measurement.RecordingItems.FeatureDataBase?.FeatureDBPath;
        }

        private static decimal GetMagnification(ImagingProtocol imaging)
        {
            var channel = imaging.EnabledChannels.First();
            return imaging.ObjectiveList[channel.ObjectiveIndex].Magnification;
        }

        private void RunJob()
        {
            var jobs = this.ProtocolProvider.MeasurementJobItems;
            if (this.stopRequested)
            {
                this.Finish(false, "The target search was stopped.");
                return;
            }
            if (this.pauseRequested)
            {
                this.isRunning = false;
                this.pauseRequested = false;
                this.hasPausedJob = true;
                this.measurementContext.MeasurementStatus.SatusChanged -= this.MeasurementStatus_SatusChanged;
                this.SetIdle();
                Provider.Current.WriteLog(new OperationLog { Information = "Target search paused before pass " + (this.jobIndex + 1) });
                this.PausedSequentialMeasurementEvent();
                return;
            }
            if (this.jobIndex >= jobs.Count)
            {
                this.Finish(true, "");
                return;
            }

            var job = jobs[this.jobIndex];
            this.ProgressChangeEvent(true, this.jobIndex, jobs.Count, Status_Text, "Pass " + (this.jobIndex + 1) + " / " + jobs.Count, true);
            MeasurementProtocol protocol;
            try
            {
                protocol = this.MakeRunProtocol(job);
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException { Information = "Target search pass " + (this.jobIndex + 1), InnerException = ex });
                this.Finish(false, ex.Message);
                return;
            }
            if (protocol == null)
            {
                Provider.Current.WriteLog(new OperationLog { Information = "Target search pass " + (this.jobIndex + 1) + ": no target, passed over" });
                job.MeasurementFolderPath = "";
                job.IsCompleted = true;
                this.jobIndex++;
                this.RunJob();
                return;
            }

            var save = job.Setting.SaveMeasurementDataParameter;
            var experiment = this.appModel.Experiment;
            if (!string.IsNullOrEmpty(save.SaveFolder))
            {
                experiment.ExperimentFolderPath = save.SaveFolder;
            }
            experiment.UserFolderName = save.SaveFolderSuffix ?? "";
            this.ProtocolLoader?.LoadMeasurementProtocolFromInstance(protocol, true, false);
            experiment.CurrentMeasurement.PlateID = string.IsNullOrEmpty(save.PlateName) ? "NoPlateID" : save.PlateName;
            if (job.Setting.UpdateProtocolOption.Mode == ProtocolUpdateMode.AnalyzedArea && this.appModel.SettingProvider.User.TargetSearchParameter.AutoSaveSetting.SaveSecondPassMeasurementProtocol)
            {
                this.SaveRunProtocol(protocol);
            }

            if (save.IsEnabledPreIncubationTime && save.PreIncubationTime > 0)
            {
                this.ProgressChangeEvent(true, this.jobIndex, jobs.Count, Status_Text, "Incubating " + save.PreIncubationTime + " min before pass " + (this.jobIndex + 1), true);
                this.incubationTimer = new Timer(state => this.Post(this.StartRecording), null, TimeSpan.FromMinutes((double)save.PreIncubationTime), Timeout.InfiniteTimeSpan);
            }
            else
            {
                this.StartRecording();
            }
        }

        /// <summary>Saves the protocol a pass runs with into the user protocol folder.</summary>
        private void SaveRunProtocol(MeasurementProtocol protocol)
        {
            string name = (string.IsNullOrEmpty(this.ProtocolProvider.Source.ProtocolInformation?.Name) ? "TargetSearch" : this.ProtocolProvider.Source.ProtocolInformation.Name)
                + "_Pass" + (this.jobIndex + 1) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var saved = (MeasurementProtocol)protocol.Clone();
            saved.ProtocolInformation = saved.ProtocolInformation ?? new FileInformation { Version = MeasurementProtocol.Struct_Version, CreateTime = DateTimeOffset.Now, CreateUser = Environment.UserName };
            saved.ProtocolInformation.Name = name;
            saved.Save(Path.Combine(FolderUtil.GetUserProtocol(), name + ".xml"));
        }

        private void StartRecording()
        {
            this.incubationTimer?.Dispose();
            this.incubationTimer = null;
            if (this.stopRequested || this.pauseRequested)
            {
                this.RunJob();
                return;
            }
            if (this.StartRecordingCommand == null || !this.StartRecordingCommand.CanExecute(Recording_Parameter))
            {
                this.Finish(false, "The measurement of pass " + (this.jobIndex + 1) + " cannot be started.");
                return;
            }
            this.isRecording = true;
            this.StartRecordingCommand.Execute(Recording_Parameter);
            if (this.isRecording && this.measurementContext.MeasurementStatus.Status != EMeasurementStatus.Recording)
            {
                this.isRecording = false;
                this.Finish(false, "The measurement of pass " + (this.jobIndex + 1) + " did not start.");
            }
        }

        /// <summary>A pass ends when its measurement leaves recording (waiting for the next pass, or idle).</summary>
        private void MeasurementStatus_SatusChanged(object sender, SatusChangedEventArg<EMeasurementStatus> e)
        {
            if (this.isRecording && (e.NewValue == EMeasurementStatus.OnRetryWaiting || e.NewValue == EMeasurementStatus.Idle || e.NewValue == EMeasurementStatus.Error))
            {
                this.isRecording = false;
                this.Post(this.EndJob);
            }
        }

        private void EndJob()
        {
            var job = this.ProtocolProvider.MeasurementJobItems[this.jobIndex];
            var measurement = this.appModel.Experiment.CurrentMeasurement;
            job.MeasurementFolderPath = measurement.RecordingItemsFolderName;
            job.FeatureDBPath = this.GetFeatureDBPath(measurement, job.MeasurementFolderPath);
            var imaging = this.appModel.Experiment.CurrentProtocol.Imaging.Protocol;
            job.RunImagingProtocol = imaging;
            var channel = imaging.EnabledChannels.FirstOrDefault();
            var camera = channel?.CameraSetting.Camera;
            if (camera != null)
            {
                decimal magnification = imaging.ObjectiveList[channel.ObjectiveIndex].Magnification;
                job.FieldWidth_um = camera.EffectiveHorizontalPixels_pixel * camera.HorizonalCellSize_um / magnification;
                job.FieldHeight_um = camera.EffectiveVerticalPixels_pixel * camera.VerticalCellSize_um / magnification;
            }
            job.IsCompleted = this.measurementContext.HasCompleted == true && this.measurementContext.HasStopedRecording != true;
            if (!job.IsCompleted)
            {
                this.Finish(false, this.stopRequested ? "The target search was stopped." : "The measurement of pass " + (this.jobIndex + 1) + " did not complete.");
                return;
            }
            this.jobIndex++;
            this.RunJob();
        }

        private void Finish(bool isCompleted, string message)
        {
            var jobs = this.ProtocolProvider.MeasurementJobItems;
            this.isRunning = false;
            this.isRecording = false;
            this.pauseRequested = false;
            this.stopRequested = false;
            this.hasPausedJob = false;
            this.measurementContext.MeasurementStatus.SatusChanged -= this.MeasurementStatus_SatusChanged;
            this.SetIdle();
            this.ResultAtLast = new TargetSearchResult { IsCompleted = isCompleted, Message = message };
            Provider.Current.WriteLog(new OperationLog { Information = "Target search ended: " + (isCompleted ? "completed" : message) });
            this.ProgressChangeEvent(true, jobs.Count(job => job.IsCompleted), jobs.Count, Status_Text, isCompleted ? "Completed" : message, false);
            this.EndSequentialMeasurementEvent();
        }

        /// <summary>Between passes the measurement waits (OnRetryWaiting); outside a search it is idle.</summary>
        private void SetIdle()
        {
            if (this.measurementContext.MeasurementStatus.Status == EMeasurementStatus.OnRetryWaiting)
            {
                this.measurementContext.MeasurementStatus.Status = EMeasurementStatus.Idle;
            }
        }

        /// <summary>Cancels the wait before a pass; true when one was waiting.</summary>
        private bool CancelIncubation()
        {
            if (this.incubationTimer == null)
            {
                return false;
            }
            this.incubationTimer.Dispose();
            this.incubationTimer = null;
            return true;
        }

        /// <summary>Runs on the thread the search was started from (the window's).</summary>
        private void Post(Action action)
        {
            if (this.context == null)
            {
                action();
            }
            else
            {
                this.context.Post(state => action(), null);
            }
        }
    }
}
