/*
 * Holds the state of one recording inside an experiment folder and resolves the files that belong
 * to it. Most paths are built from the experiment folder, which the GetExperimentFolderPath
 * delegate supplies, and from the FolderName of the active RecordingItems. Analyses, cell samples
 * and report images are loaded lazily on first read and then cached. The description is edited in
 * memory and written to an XML file in the recording folder. Changes to the description raise
 * ChangeDescription, and a request to reload reports raises UpdateReportFolder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;

using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Analysis.ImageAnalyzing;
using Welbetor.LS.ICM.Correction;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models
{
    public class Measurement
    {
        /// <summary>
        /// Shared by all instances and incremented in the constructor, so serial numbers start at 1
        /// and go up by one for each new Measurement in the process.
        /// </summary>
        private static int totalInstanceNewCount = 0;
        private readonly System.Text.Encoding encording = Encoding.UTF8;
        private Guid measurementUUID;
        private MeasurementContext measurementContext;
        private Analyses analyses;
        private ObservableCollection<CellSampleData> cellSamples;

        /// <summary>細胞サンプリングの結果を置く、実験フォルダの下のフォルダの名前</summary>
        public const string CellSamplesFolderName = "CellSamples";
        private Func<string> getExperimentFolderPath;

        private MeasurementDescription description;
        public event System.Action ChangeDescription = () => { };
        public event System.Action UpdateReportFolder = () => { };

        private Dictionary<int, SourceImageInfo> sourceImageInfoDic;

        /// <summary>
        /// Two preallocated sets for the two recording modes; ChangeRecordingItems points
        /// RecordingItems at one of them, so each mode's settings survive switching back and forth.
        /// </summary>
        private RecordingItems RecordingItemsRec = new RecordingItems();
        private RecordingItems RecordingItemsPreview = new RecordingItems();

        public Measurement()
        {
            totalInstanceNewCount++;
            this.InstanceSerialNo = totalInstanceNewCount;
        }

        public int InstanceSerialNo { get; private set; }

        public Guid MeasurementUUID
        {
            get { return measurementUUID; }
            set { measurementUUID = value; }
        }

        public Guid MeasurementUUID_OmeSum
        { get; set; }

        public Guid MeasurementUUID_OmeMip
        { get; set; }

        private string plateID = "NoPlateID";
        public string PlateID
        {
            get { return this.plateID; }
            set { this.plateID = value; }
        }

        private ProtocolProvider protocol = new ProtocolProvider();
        public ProtocolProvider Protocol
        {
            get { return this.protocol; }
            set { this.protocol = value; }
        }

        public ImagingProtocolProvider ImagingProtocol
        {
            get { return this.protocol.Imaging; }
        }

        public MeasurementContext MeasurementContext
        {
            get { return this.measurementContext; }
            set { measurementContext = value; }
        }

        public Analyses Analyses
        {
            get
            {
                // The field is assigned before CheckAnalysisFolder runs, because that method reads
                // this property again; with the field still null the call would re-enter here
                // without end.
                if (analyses == null)
                {
                    this.analyses = new Analyses();
                    CheckAnalysisFolder();
                }
                return analyses;
            }
            set { analyses = value; }
        }

        /// <summary>
        /// この項目が、実験フォルダの下の細胞サンプリング結果のフォルダ(CellSamples)か
        /// </summary>
        public bool IsCellSamplesDirectory
        {
            get { return string.Equals(this.RecordingItems?.FolderName, CellSamplesFolderName, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// 細胞サンプリングの結果(CellSamples フォルダの下のフォルダごと、名前順)。他の項目では空。
        /// </summary>
        public ObservableCollection<CellSampleData> CellSamples
        {
            get
            {
                // Built once and then cached: a recording that is not the CellSamples folder, or
                // that has no experiment path delegate, gets a permanent empty collection.
                if (this.cellSamples == null)
                {
                    this.cellSamples = this.IsCellSamplesDirectory && this.GetExperimentFolderPath != null
                        ? new ObservableCollection<CellSampleData>(CellSampleData.GetCellSamples(Path.Combine(this.ExperimentFolderPath, this.RecordingItems.FolderName)))
                        : new ObservableCollection<CellSampleData>();
                }
                return this.cellSamples;
            }
        }

        public Func<string> GetExperimentFolderPath
        {
            get { return getExperimentFolderPath; }
            set { getExperimentFolderPath = value; }
        }

        public string ExperimentFolderPath
        {
            get
            {
                // Calls the delegate on every read, so the path follows whatever the owner
                // currently reports; GetExperimentFolderPath must be set before any path-building
                // member is used.
                return GetExperimentFolderPath();
            }
        }

        private RecordingItems recordingItems = new RecordingItems();
        public RecordingItems RecordingItems
        {
            get { return recordingItems; }
            set { recordingItems = value; }
        }

        public MeasurementDescription Description
        {
            get { return description; }
            set
            {
                description = value;
                ChangeDescription();
            }
        }

        public string CurerntDescription
        {
            get
            {
                // Only the last entry in DescriptionList is treated as current; a null description
                // or an empty list yields an empty string.
                if ((this.description == null) || (this.description.DescriptionList.Count == 0))
                {
                    return "";
                }
                Description last = description.DescriptionList[description.DescriptionList.Count - 1];
                return last.Text;
            }
            set
            {
                // When no description existed, EditDescription assigns one through the Description
                // setter, which already raises ChangeDescription, so the event fires twice in that
                // case.
                EditDescription(value);
                ChangeDescription();
            }
        }

        public List<string> Tags { get; set; }

        public Dictionary<int, SourceImageInfo> SourceImageInfoDic
        {
            get { return sourceImageInfoDic; }
            set { sourceImageInfoDic = value; }
        }

        private FlatFieldCorrection flatFieldCorrector = new FlatFieldCorrection();
        public FlatFieldCorrection FlatFieldCorrector
        {
            get { return flatFieldCorrector; }
            set
            {
                this.flatFieldCorrector = value;
            }
        }

        private List<CV8kMetadataManager> cv8kMetaDataManagerList = new List<CV8kMetadataManager>();
        public List<CV8kMetadataManager> CV8kMetaDataManagerList
        {
            get { return cv8kMetaDataManagerList; }
            set { this.cv8kMetaDataManagerList = value; }
        }

        private string lastMeasurementFolderPath = "";
        public string LastMeasurementFolderPath
        {
            get { return lastMeasurementFolderPath; }
            set { lastMeasurementFolderPath = value; }
        }

        public void ChangeRecordingItems(ERecordingMode recordingMode)
        {
            // Any mode other than Rec selects the preview set.
            if (recordingMode == ERecordingMode.Rec)
            {
                this.RecordingItems = this.RecordingItemsRec;
            }else
            {
                this.RecordingItems = this.RecordingItemsPreview;
            }
        }

        public void ResetDescription()
        {
            Description = null;
        }

        public void EditDescription(string description)
        {
            // Overwrites the last entry instead of appending one, stamping it with the current
            // time and the Windows user name; an empty list first gets a single blank entry.
            MeasurementDescription d = (Description == null) ? new MeasurementDescription() : Description;

            if (d.DescriptionList.Count == 0)
            {
                d.DescriptionList.Add(new Description());
            }
            Description last = d.DescriptionList[d.DescriptionList.Count - 1];
            last.Date = DateTimeOffset.Now;
            last.User = Environment.UserName;
            last.Text = description;

            // A new description is assigned only at the end, through the setter, so
            // ChangeDescription fires after the text is filled in rather than on an empty object.
            if (Description == null)
            {
                Description = d;
            }
        }

        public void LoadDescription()
        {
            string descriptionFile = Path.Combine(Path.Combine(this.ExperimentFolderPath,
                this.RecordingItems.FolderName),
                "MeasurementDescription.xml");

            // A missing file leaves the current description untouched, and so does a file that
            // fails to load, after the error is logged.
            if (!File.Exists(descriptionFile))
            {
                return;
            }

            try
            {
                MeasurementDescription d = MeasurementDescription.Load(descriptionFile);
                Description = d;
            }
            catch (Exception)
            {
                Provider.Current.WriteLog(new TraceLog()
                {
                    Information = "Measurement description read error." + descriptionFile,
                });
            }
        }

        public void SaveDescription()
        {
            // Guarantees that there is something to save: with no description, a single empty
            // entry stamped with the current user and time is created.
            if (Description == null)
            {
                EditDescription("");
            }

            string folderPath = Path.Combine(this.ExperimentFolderPath,
                this.RecordingItems.FolderName);

            // A missing recording folder skips the save silently; the file is never written to a
            // folder that does not exist.
            if (!Directory.Exists(folderPath))
            {
                return;
            }

            try
            {
                string saveFile = Path.Combine(folderPath, "MeasurementDescription.xml");
                Description.Save(saveFile);
            }
            catch (UnauthorizedAccessException e)
            {
                // Only access-denied errors are reported, in a dialog owned by the main window;
                // any other exception from Save propagates to the caller.
                MessageBox.Show(
                    Application.Current.MainWindow,
                    e.Message,
                    "Experiment Folder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// On success ex is null and the info comes from the flat-field corrector and protocol; on
        /// failure the dictionary falls back to protocol-only defaults, the error is logged, and ex
        /// wraps the original exception.
        /// </summary>
        public void SetSourceImageInfoDic(out Exception ex)
        {
            SourceImageInfoCreator sourceImageInfochecker = new SourceImageInfoCreator();

            ex = null;
            try
            {
                this.SourceImageInfoDic
                    = sourceImageInfochecker.Create(this.FlatFieldCorrector, this.Protocol);
            }
            catch (Exception e)
            {
                this.SourceImageInfoDic = sourceImageInfochecker.Create(this.Protocol);

                Provider.Current.WriteLog(new HandledException()
                {
                    Information = "Set imageInfomation error. Setted default value.",
                    InnerException = e,
                });

                ex = new Exception("Set imageInfomation error. Setted default value.", e);
            }
        }

        /// <summary>
        /// Same fallback pattern as the other overload, but the info is built from the recording
        /// folder and the imaging result.
        /// </summary>
        public void SetSourceImageInfoDic(ImagingResult imagingResult, out Exception ex)
        {
            SourceImageInfoCreator sourceImageInfochecker = new SourceImageInfoCreator();

            ex = null;
            try
            {
                string recordingFolderPath = Path.Combine(ExperimentFolderPath, this.RecordingItems.FolderName);
                this.SourceImageInfoDic
                    = sourceImageInfochecker.Create(recordingFolderPath, imagingResult, this.Protocol);
            }
            catch (Exception e)
            {
                this.SourceImageInfoDic = sourceImageInfochecker.Create(this.Protocol);

                Provider.Current.WriteLog(new HandledException()
                {
                    Information = "Set imageInfomation error. Setted default value.",
                    InnerException = e,
                });

                ex = new Exception("Set imageInfomation error. Setted default value.", e);
            }
        }

        public void CheckAnalysisFolder()
        {
            // Any missing piece of the path makes this a no-op, so Analyses keeps no directory
            // until the folder can be resolved.
            if (this.ExperimentFolderPath == null ||
                this.RecordingItems == null ||
                this.RecordingItems.FolderName == null)
            {
                return;
            }

            // The analyses live in an "Analyses" subfolder of the recording folder: experiment
            // folder, then recording FolderName, then "Analyses".
            DirectoryInfo analysisFolder = new DirectoryInfo(Path.Combine(
                this.ExperimentFolderPath,
                this.RecordingItems.FolderName,
                "Analyses"));

            this.Analyses.Directory = analysisFolder.FullName;
            this.Analyses.CheckAnalysisFolder();
        }

        public void AddAnalysisData(string path)
        {
            if (Directory.Exists(path))
            {
                this.Analyses.Insert(0, (new AnalysisData() { Directory = new DirectoryInfo(path) }));
            }
        }

        public string Date
        {
            // Both Date and DateT re-read the folder name through ParseDate on every access;
            // nothing is cached.
            get { return ParseDate().Item1; }
        }

        public DateTime? DateT
        {
            get { return ParseDate().Item2; }
        }

        private Tuple<string, DateTime?> ParseDate()
        {
            Tuple<string, DateTime?> result = new Tuple<string, DateTime?>("", null);

            DirectoryInfo directory = new DirectoryInfo(
                Path.Combine(this.ExperimentFolderPath, this.RecordingItems.FolderName));
            if (!directory.Exists)
            {
                return result;
            }

            // A name shorter than 15 characters cannot hold the timestamp, so an empty string and
            // null are returned, the same result as for a missing folder.
            if (directory.Name.Length < 15)
            {
                return result;
            }

            // Reads the first 15 characters as digit groups: characters 0–3, 4–5 and 6–7 form the
            // date and 9–10, 11–12 and 13–14 form the time, while character 8 is skipped. The
            // result has the form "dddd/dd/dd dd:dd:dd" and is parsed with DateTime.TryParse under
            // the current culture, so a name that does not parse gives the empty result.
            string datestring = directory.Name.Substring(0, 4) + "/"
                + directory.Name.Substring(4, 2) + "/" + directory.Name.Substring(6, 2) + " "
                + directory.Name.Substring(9, 2) + ":" + directory.Name.Substring(11, 2) + ":"
                + directory.Name.Substring(13, 2);
            DateTime datetime;
            if (DateTime.TryParse(datestring, out datetime))
            {
                result = new Tuple<string, DateTime?>(datestring, datetime);
            }

            return result;
        }

        public string UserDefineName
        {
            get { return this.ParseUserDefine(); }
        }

        private string ParseUserDefine()
        {
            DirectoryInfo directory = new DirectoryInfo(
                Path.Combine(this.ExperimentFolderPath, this.RecordingItems.FolderName));

            string userdefine = "";
            // Takes everything from index 16 on, so the character at index 15 is dropped; a name
            // of exactly 16 characters yields an empty string.
            if (directory.Name.Length > 15)
            {
                userdefine = directory.Name.Substring(16);
            }

            return userdefine;
        }

        public string RecordingItemsFolderName
        {
            get
            {
                string folderPath;
                // With an image database attached, its source folder wins over the path built from
                // the experiment folder and is also remembered in LastMeasurementFolderPath as a
                // side effect of this getter.
                if (this.RecordingItems.ImageDatabase == null)
                {
                    folderPath = Path.Combine(this.ExperimentFolderPath, this.RecordingItems.FolderName);
                }
                else
                {
                    folderPath = this.RecordingItems.ImageDatabase.SourceFolder;
                    this.lastMeasurementFolderPath = folderPath;
                }
                return folderPath;
            }
        }

        public override string ToString()
        {
            // Prefixes the serial number, so for example the third instance created prints as "#3,
            // " followed by the type name.
            return "#" + this.InstanceSerialNo.ToString() + ", " + base.ToString();
        }

        // For reports
        public string MeasurementReportFolder
        {
            get { return Path.Combine(ExperimentFolderPath, this.RecordingItems.FolderName, ReportMaker.REPORT_DIRECTORY_NAME); }
        }

        private bool doLoadingReportFolder = true;
        public bool DoLoadingReportFolder
        {
            get { return this.doLoadingReportFolder; }
            set { this.doLoadingReportFolder = value; }
        }

        private ObservableCollection<ReportImgInfo> measurementReportImages = new ObservableCollection<ReportImgInfo>();

        public ObservableCollection<ReportImgInfo> MeasurementReportImages
        {
            get
            {
                // The report folder is scanned only on the first read after the flag is set; later
                // reads return the cached collection until OnUpdateReportFolder sets the flag
                // again.
                if (this.doLoadingReportFolder)
                {
                    doLoadingReportFolder = false;
                    ReportLoader.LoadReportImages(MeasurementReportFolder, ref measurementReportImages);
                }
                return measurementReportImages;
            }
            set { this.measurementReportImages = value; }
        }

        /// <summary>
        /// 測定のレポート画像(名前に report を含むもの)
        /// </summary>
        public ObservableCollection<ReportImgInfo> MeasurementFilterdReportImage
        {
            get { return ReportLoader.FilterReportImages(this.MeasurementReportImages); }
        }

        public void LoadReportImages(string reportFolder, int maxItemCount)
        {
            // Fills the same collection that MeasurementReportImages returns, with a caller-chosen
            // folder and item limit, and does not touch the lazy-load flag.
            ReportLoader.LoadReportImages(reportFolder, maxItemCount, ref measurementReportImages);
        }

        public void OnUpdateReportFolder()
        {
            // The flag is set before the event is raised, so handlers that read
            // MeasurementReportImages get a fresh scan.
            this.doLoadingReportFolder = true;
            UpdateReportFolder();
        }

        /// <summary>
        /// The report images with the folder they are read from: the recording's report folder,
        /// or the report folder of the analysis the recording points at (null with no images).
        /// </summary>
        public ObservableCollection<ReportImgInfo> GetReportImages(out string folderName)
        {
            var reportImages = GetReportImages();
            // The folder name mirrors the branch that GetReportImages takes: null when there are
            // no images, the recording's own report folder when AnalysisRelativePath is empty, and
            // otherwise the report folder under that analysis subfolder.
            folderName = reportImages == null ? null
                : string.IsNullOrEmpty(recordingItems.AnalysisRelativePath) ? this.MeasurementReportFolder
                : Path.Combine(this.ExperimentFolderPath, recordingItems.FolderName, recordingItems.AnalysisRelativePath, ReportMaker.REPORT_DIRECTORY_NAME);
            return reportImages;
        }

        public ObservableCollection<ReportImgInfo> GetReportImages()
        {
            // An empty or null ReportFolder means the recording has no reports, and the method
            // returns null before checking anything else.
            if (recordingItems.ReportFolder == null || recordingItems.ReportFolder == "")
                return null;

            ObservableCollection<ReportImgInfo> reportImages = null;
            if (recordingItems.AnalysisRelativePath == null || recordingItems.AnalysisRelativePath == "")
            {
                reportImages = MeasurementReportImages;
            }
            else
            {
                string folderPath = Path.Combine(this.ExperimentFolderPath, recordingItems.FolderName);
                string analysisFolderPath = Path.Combine(folderPath, recordingItems.AnalysisRelativePath);
                // The analysis is matched by comparing its full directory path with the combined
                // path as a string, so both must be written the same way. SingleOrDefault gives
                // null when nothing matches and throws when more than one entry matches.
                AnalysisData analysisData =
                    this.Analyses != null ? this.Analyses.SingleOrDefault(item => item.Directory.FullName == analysisFolderPath)
                                   : null;
                reportImages = analysisData != null ? analysisData.ReportImages : null;
            }
            return reportImages;
        }
    }
}
