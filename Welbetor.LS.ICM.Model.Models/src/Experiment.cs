/*
 * Holds the state of one experiment folder: the current measurement and its protocol, the selected
 * past measurement, the list of past measurements found on disk, and the map bookkeeping in
 * MapDirData, MapDataBase and MapDirectoryDataBase. Static checks validate a candidate experiment
 * folder, plate ID and folder suffix, and DependExperimentFolder falls back to a default folder
 * when the requested one cannot be created. Assigning ExperimentFolderPath first copies the map
 * data of an existing Preview folder to the new folder and deletes the old one, and only then
 * switches the path. MakeRecordingItems and the ChangeRecordingItems methods build timestamped
 * measurement and analysis folders under that path. LookUpMeasurementFolder rebuilds
 * MeasurementResults from subfolders holding ImagingResult.xml and then raises
 * OnLookUpMeasurementFoler.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Text;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.WindowsAPI;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// XmlIgnore keeps the current measurement, the past-measurement list and the map stores out of
    /// XML serialization of an Experiment.
    /// </summary>
    [Serializable()]
    public class Experiment
    {
        /// <summary>実験フォルダパスの最大長</summary>
        public const int Max_Experiment_Folder_Length = 100;

        /// <summary>Each map image the writer enters in the map database (empty at first) adds its Preview folder to MapDirData.</summary>
        public Experiment()
        {
            this.mapDirectoryDataBase.Initialize();
            // Each image the directory store reports calls AddMapDir with that image's well and
            // Mip flag. That records the current Preview folder and the calibrated lens
            // magnification in MapDirData.
            this.mapDirectoryDataBase.SendMapIndex = image => this.AddMapDir(image.Description.WellNumber, image.Description.Mip);
        }

        #region property

        /// <summary>
        /// Starts as a new Measurement. CurrentProtocol and CurrentImagingProtocol read through it,
        /// and UpdateExperimentFolderPath rebinds its GetExperimentFolderPath on every folder
        /// change.
        /// </summary>
        private Measurement currentMeasurement = new Measurement();
        /// <summary>現在の測定</summary>
        [XmlIgnore]
        public Measurement CurrentMeasurement
        {
            get { return this.currentMeasurement; }
            set { this.currentMeasurement = value; }
        }

        /// <summary>現在のプロトコル</summary>
        [XmlIgnore]
        public ProtocolProvider CurrentProtocol
        {
            // Reads and writes the protocol of CurrentMeasurement, so replacing CurrentMeasurement
            // also changes what this returns.
            get { return this.CurrentMeasurement.Protocol; }
            set { this.CurrentMeasurement.Protocol = value; }
        }

        /// <summary>現在のイメージングプロトコル</summary>
        [XmlIgnore]
        public ImagingProtocol CurrentImagingProtocol
        {
            get { return this.CurrentMeasurement.Protocol.Imaging.Protocol; }
        }

        public SettingProvider SettingProvider { get; set; }

        /// <summary>
        /// Used by ChangeRecordingItems_PastAnalysis and
        /// ReadRecordingItems_PastMeasurementSelected, and by ChangeRecordingItems_PreAnalysis when
        /// isPastViewer is true. Those methods read it without a null check, so it has to be set
        /// before they run.
        /// </summary>
        private Measurement selectedPastMeasurement;

        /// <summary>選択された過去測定</summary>
        public Measurement SelectedPastMeasurement
        {
            get { return this.selectedPastMeasurement; }
            set { this.selectedPastMeasurement = value; }
        }

        #region event
        /// <summary>マップ情報変更通知用イベント</summary>
        public event EventHandler OnLookUpMeasurementFoler;
        #endregion event

        /// <summary>
        /// Rebuilt by LookUpMeasurementFolder. UpdateAnalysis and UpdateReportFolder find entries
        /// in it by RecordingItems.FolderName.
        /// </summary>
        private ObservableCollection<Measurement> measurementResults = new ObservableCollection<Measurement>();

        /// <summary>過去測定一覧</summary>
        [XmlIgnore]
        public ObservableCollection<Measurement> MeasurementResults
        {
            get { return this.measurementResults; }
            set { this.measurementResults = value; }
        }

        /// <summary>
        /// Receives an entry from AddMapDir for each map image, and WriteMapPreDirIndex saves it
        /// next to the current recording.
        /// </summary>
        private MapDirData mapDirData = new MapDirData();

        /// <summary>マップ情報格納用</summary>
        [XmlIgnore]
        public MapDirData MapDirData
        {
            get { return this.mapDirData; }
            set { this.mapDirData = value; }
        }

        private MapDataBase mapDataBase = new MapDataBase();

        /// <summary>画像情報 forマップ</summary>
        [XmlIgnore]
        public MapDataBase MapDataBase
        {
            get { return this.mapDataBase; }
            set { this.mapDataBase = value; }
        }

        /// <summary>
        /// Copies map directories when the Preview folder moves, and saves the map index in
        /// CopyMapFolder. For Map and CurrentArea previews its CurrentSaveImageFolder is set to a
        /// timestamp.
        /// </summary>
        private MapDirectoryDataBase mapDirectoryDataBase = new MapDirectoryDataBase();

        /// <summary>マップ情報入出力用</summary>
        [XmlIgnore]
        public MapDirectoryDataBase MapDirectoryDataBase
        {
            get { return this.mapDirectoryDataBase; }
            set { this.mapDirectoryDataBase = value; }
        }

        string experimentFolderPath = "";

        public string ExperimentFolderPath
        {
            get { return this.experimentFolderPath; }
            // Assignment goes through UpdateExperimentFolderPath, so the backing field changes
            // only after any Preview copy has finished. The initial empty value makes the first
            // assignment skip the copy.
            set { UpdateExperimentFolderPath(value); }
        }

        /// <summary>
        /// Inserted after the timestamp in measurement folder names when the imaging protocol uses
        /// fast time-lapse.
        /// </summary>
        string fastTimeLapsePrefix = "F";

        public string FastTimeLapsePrefix
        {
            get { return this.fastTimeLapsePrefix; }
            set { this.fastTimeLapsePrefix = value; }
        }

        /// <summary>
        /// Appended at the end of measurement folder names built by MakeRecordingItems_Rec, after
        /// the timestamp and the optional fast prefix.
        /// </summary>
        string userFolderName = "";
        public string UserFolderName
        {
            get { return userFolderName; }
            set { this.userFolderName = value; }
        }

        /// <summary>
        /// Appended after the timestamp in past-analysis folder names built by
        /// ChangeRecordingItems_PastAnalysis.
        /// </summary>
        string analysisFolderSuffix = "";
        public string AnalysisFolderSuffix
        {
            get { return analysisFolderSuffix; }
            set { this.analysisFolderSuffix = value; }
        }

        /// <summary>
        /// The default runner just calls the action on the calling thread and ignores the title and
        /// the background flag. A host can replace it to show a busy indicator while the Preview
        /// map is copied.
        /// </summary>
        public Action<Action, string, bool> runBusyProcessAction = (Action act, string title, bool isBackgroundShow) =>
        {
            act();
        };

        public Action<Action, string, bool> RunBusyProcessAction
        {
            get
            {
                return runBusyProcessAction;
            }
            set
            {
                this.runBusyProcessAction = value;
            }
        }
        #endregion property


        #region method

        #region Folder
        /// <summary>
        /// Accepts a folder only if all of these hold: it is at most 100 UTF-8 bytes; it is not a
        /// drive root; neither it nor any existing ancestor below the root contains
        /// ImagingResult.xml (so it is not inside a measurement folder); and the deepest folder on
        /// the path that already exists passes FolderUtil.CheckAccessFolder.
        /// </summary>
        public static bool CanSelectExperimentFolder(string path, out string message)
        {
            // The limit counts bytes, not characters. A 40-character path made of three-byte
            // characters is 120 bytes and is rejected.
            if (path != null && Encoding.UTF8.GetByteCount(path) > Max_Experiment_Folder_Length)
            {
                message = "Folder name is too long.";
                return false;
            }


            var directoryInfo = string.IsNullOrEmpty(path) ? null : new DirectoryInfo(path);
            // Null, empty and drive-root paths are rejected; a root such as C:\ has no Parent.
            if (path == null || path == "" || directoryInfo.Parent == null)
            {
                var isNoneValue = path == null ? "none" : path;
                message = "[" + isNoneValue + "] is not valid directory.";
                return false;
            }
            var isExistFolderCheckAccess = false;

            // Walks from the path up to, but not including, the root. Folders that do not exist
            // yet are skipped, so a path that will be created later is judged by its existing
            // ancestors.
            for (; directoryInfo.Parent != null; directoryInfo = directoryInfo.Parent)
            {
                if (directoryInfo.Exists == false)
                {
                    continue;
                }
                if (File.Exists(Path.Combine(directoryInfo.FullName, "ImagingResult.xml")))
                {
                    message = "[" + path + "] is not valid directory.";
                    return false;
                }
                // Only the deepest existing folder is access-checked, but higher ancestors are
                // still searched for ImagingResult.xml.
                if (isExistFolderCheckAccess == true) continue;
                if (FolderUtil.CheckAccessFolder(directoryInfo.FullName,out message))
                {
                    isExistFolderCheckAccess = true;
                    continue;
                }
                message = "[" + path + "] is not valid directory.";
                return false;
            }
            // If no folder below the root exists, directoryInfo now points at the root, and the
            // root is access-checked instead.
            if (isExistFolderCheckAccess == false)
            {
                if (FolderUtil.CheckAccessFolder(directoryInfo.FullName, out message))
                {
                    isExistFolderCheckAccess = true;
                }
                else
                {
                    message = "[" + path + "] is not valid directory.";
                    return false;
                }
            }

            // Overwrites whatever CheckAccessFolder left in message, so a true result always comes
            // with a null message.
            message = null;
            return true;
        }

        /// <summary>プレートＩＤとして使用可能ならtrueを返す
        /// </summary>
        public static bool CanSetPlateID(string plateID, out string message)
        {
            bool isOk = true;
            message = null;
            // Any difference from the FileUtil.RemoveInvalidCharAndCheckLength result with limit
            // 39 is reported with the invalid-character message. The trim check runs only after
            // that passes, so a value with both problems gets only the first message.
            if (plateID != FileUtil.RemoveInvalidCharAndCheckLength(plateID, 39))
            {
                message = "plateID : " + plateID + " contains characters that cannot be used in the file name.";
                isOk = false;
            }
            else if (plateID != plateID.Trim())
            {
                message = "Spaces cannot be used before and after plateID.";
                isOk = false;
            }
            return isOk;
        }
        public static bool CanSetFolderSuffix(string folderSuffix, out string message)
        {
            bool isOk = true;
            message = null;
            // Same rules and limit of 39 as CanSetPlateID, applied to the analysis folder suffix.
            if (folderSuffix != FileUtil.RemoveInvalidCharAndCheckLength(folderSuffix, 39))
            {
                message = "folderSuffix : " + folderSuffix + "  contains characters that cannot be used in the file name.";
                isOk = false;
            }
            else if (folderSuffix != folderSuffix.Trim())
            {
                message = "Spaces cannot be used before and after Folder Suffix.";
                isOk = false;
            }
            return isOk;
        }
        #endregion  Folder

        #region Preview

        /// <summary>プレビュー画像の保存先フォルダパスを取得します。
        /// 
        /// </summary>
        public string GetPreviewFolder()
        {
            return GetPreviewFolder(experimentFolderPath);
        }

        /// <summary>プレビュー画像の保存先フォルダパスを取得します。
        /// targetFolderがnullのときはnullを返す
        /// </summary>
        public string GetPreviewFolder(string targetFolder)
        {
            // A null folder gives null, so GetPreviewFolder() returns null while
            // ExperimentFolderPath is null. An empty folder gives the relative path Preview.
            if (targetFolder == null) return null;
            return Path.Combine(targetFolder, "Preview");
        }

        /// <summary>ドライブの空きサイズをギガバイト単位で返す。
        /// 取得できなかったら null を返す。
        /// </summary>
        public double? GetDiskFreeGB()
        {
            var free = DriveUtil.GetDriveFreeBytes(this.ExperimentFolderPath);
            // Divides by 10^9, i.e. decimal gigabytes rather than 2^30: 250,000,000,000 free bytes
            // gives 250.0.
            return free == null ? null : (double?)free.Value / 1000000000;
        }

        /// <summary>ドライブの空きサイズをバイト単位で返す。
        /// 取得できなかったら null を返す。
        /// </summary>
        public double? GetDiskFreeByte()
        {
            var free = DriveUtil.GetDriveFreeBytes(this.ExperimentFolderPath);
            return free == null ? null : (double?)free.Value;
        }
        #endregion  Preview

        #region MeasurementResult

        /// <summary>測定フォルダが書き込み可能かを調べて調べたフォルダが存在するかを返す。存在しなければアラーム発行
        /// </summary>
        /// <param name="isCreate">ture:ディレクトリを作成する
        /// false: GUIですでに作っているので作成しない</param>
        /// <returns>フォルダが存在する ture</returns>
        public bool IsMeasurementFolderReady(bool isCreate = false)
        {
            // A creation failure is only logged. The Directory.Exists check below then decides the
            // result.
            if (isCreate)
            {
                try
                {
                    FolderUtil.CheakDirectory(this.ExperimentFolderPath); 
                }
                catch (Exception e)
                {
                    Provider.Current.WriteLog(new HandledException() { InnerException = e });
                }
            }
            // Checked whether or not creation was attempted, so the alarm is raised every time the
            // folder is absent at this point.
            bool isDirectoryExists = Directory.Exists(this.ExperimentFolderPath);
            if (isDirectoryExists == false)
            {
                Provider.Current.RaiseAlarm(AlarmDefines.File_CannotFindExperimentFolder);
            }

            return isDirectoryExists;
        }

        /// <summary>過去測定一覧を更新する。
        /// 測定結果取得
        /// </summary>
        /// <returns>測定結果件数</returns>
        public int LookUpMeasurementFolder()
        {
            // A null or missing experiment folder returns 0 before MeasurementResults is cleared,
            // so the previous list stays as it was.
            if (this.ExperimentFolderPath == null) return 0;
            if (!Directory.Exists(this.ExperimentFolderPath)) return 0;

            var exDI = new DirectoryInfo(this.ExperimentFolderPath);
            if (exDI == null) return 0;

            MeasurementResults.Clear();


            // The query runs in parallel, but orderby yields names in descending order. With
            // timestamp-first folder names, the newest measurement comes first.
            foreach (var di in
                from di in exDI.EnumerateDirectories().AsParallel()
                orderby di.Name descending
                select di)
            {
                try
                {
                    // Only subfolders holding ImagingResult.xml count as measurements; Preview and
                    // analysis-free folders are skipped.
                    if (!File.Exists(Path.Combine(di.FullName, "ImagingResult.xml"))) continue;

                    var mes = new Measurement();
                    // The lambda reads ExperimentFolderPath when it is called, so each loaded
                    // measurement follows later folder changes.
                    mes.GetExperimentFolderPath = () => { return this.ExperimentFolderPath; };
                    mes.RecordingItems.FolderName = di.Name;
                    mes.LoadDescription();
                    mes.MeasurementContext = new MeasurementContext();

                    MeasurementResults.Add(mes);
                }
                catch (UnauthorizedAccessException r)
                {
                    // An access error shows a message box and skips only that folder. Other
                    // exceptions are not caught here and leave the loop.
                    System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, r.Message, "Experiment Folder", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }


            // Raised with null EventArgs after every rebuild, including one that finds nothing.
            if (OnLookUpMeasurementFoler != null)
            {
                // マップ全体の情報変更動作
                OnLookUpMeasurementFoler(this, null);
            }

            int count = MeasurementResults.Count;
            return count;
        }

        /// <summary>過去測定の解析一覧を更新します。</summary>
        /// <param name="measurementFolderName">更新する過去測定</param>
        public void UpdateAnalysis(string measurementFolderName)
        {
            // SingleOrDefault gives null when no folder matches, and then nothing happens. Two
            // entries with the same FolderName would throw InvalidOperationException.
            var target = MeasurementResults
                .Where(item => item.RecordingItems.FolderName == measurementFolderName)
                .SingleOrDefault();
            if (target != null)
            {
                target.Analyses.CheckAnalysisFolder();
            }
        }

        /// <summary>レポートフォルダ情報を更新します
        /// 
        /// 1. 過去測定レポートフォルダ
        /// </summary>
        /// <param name="mes">更新用情報</param>
        public void UpdateReportFolder(Measurement mes)
        {
            // Does nothing unless the report folder is set and exists on disk.
            if (mes.RecordingItems.ReportFolder == null || Directory.Exists(mes.RecordingItems.ReportFolder) == false) return;

            var target = MeasurementResults
                .Where(item => item.RecordingItems.FolderName == mes.RecordingItems.FolderName)
                .SingleOrDefault();

            // If the folder equals the measurement's own report folder, that report is refreshed.
            // Any other folder is passed on as an analysis report folder of the same measurement.
            if (mes.RecordingItems.ReportFolder == target.MeasurementReportFolder)
            {
                // 過去測定レポート更新
                target.OnUpdateReportFolder();
            }
            else
            {
                // 解析レポート更新
                target.Analyses.UpdateReportFolder(mes.RecordingItems.ReportFolder);
            }

        }
        #endregion  MeasurementResult

        #region public

        /// <summary>実験フォルダを更新する。
        /// Preview画像の移動
        /// </summary>
        /// <param name="changeFolder">実験フォルダ</param>
        private void UpdateExperimentFolderPath(string changeFolder)
        {

            // The path switch is deferred into a callback because
            // InitializeRecordingItemsForPreview still needs the old experimentFolderPath to
            // locate the old Preview folder. The copy may also run inside runBusyProcessAction.
            Action callBack = () =>
            {
                // 実験フォルダを更新する。
                experimentFolderPath = changeFolder;
                // The lambda reads the field, so the current measurement sees each later folder as
                // soon as it is assigned.
                currentMeasurement.GetExperimentFolderPath = () => { return experimentFolderPath; };


            };

            // With no previous folder (null or empty) there is nothing to copy, so the path is set
            // at once. Otherwise preview preparation runs first and then calls back.
            if (this.experimentFolderPath != null && this.experimentFolderPath != "")
            {
                this.InitializeRecordingItemsForPreview(changeFolder, callBack);
            }
            else
            {
                callBack();
            }

        }
        /// <summary>プレビュー機能の準備を行います。
        /// ここでは、Preview記録条件の設定と、この時点’Preview'で作成された既存情報の待避を行います。
        /// </summary>
        /// <param name="changeFolder"></param>
        /// <param name="callBackMapCopyAction"></param>
        public void InitializeRecordingItemsForPreview(string changeFolder = null, Action callBackMapCopyAction = null)
        {
            // 記録設定の初期化、必要なディレクトリの作成、ImageDatabaseの作成
            this.CurrentMeasurement.ChangeRecordingItems(ERecordingMode.Undetermined);

            // 特殊対応 PreviewのImageDBを開放しておく
            if (this.CurrentMeasurement.RecordingItems.FeatureDataBase != null)
                this.CurrentMeasurement.RecordingItems.FeatureDataBase.Dispose();

            // Still built from the old experimentFolderPath, because UpdateExperimentFolderPath
            // has not yet assigned changeFolder.
            var previewPath = this.GetPreviewFolder();

            // 書き込みたいフォルダが、前のフォルダと異なるか、初めて新しい書き込みフォルダにImageDatabaseを作ったとき
            if (experimentFolderPath != changeFolder
                && Directory.Exists(previewPath))
            {
                var newPreviewFolder = this.GetPreviewFolder(changeFolder);

                // The map store decides, from both Preview paths and the limit of 100, whether the
                // copy goes through runBusyProcessAction or runs directly.
                var isBusy = MapDirectoryDataBase.IsBusyCopyMapDirectory(previewPath, newPreviewFolder, Max_Experiment_Folder_Length);
                Action callBack = () =>
                {
                    DeletePreviewFolder(previewPath, newPreviewFolder);
                    callBackMapCopyAction?.Invoke();
                };
                if (isBusy)
                {
                    this.runBusyProcessAction(callBack, "Change the save folder ", true);
                }
                else
                {
                    callBack();
                }
                // Returning here makes callBackMapCopyAction run once, inside the copy callback,
                // and not again below.
                return;
            }
            // Reached when the folder is unchanged or no old Preview folder exists; only the
            // callback runs.
            callBackMapCopyAction?.Invoke();
        }

        /// <summary>Previewフォルダの削除を行います。
        /// 
        /// </summary>
        /// <param name="previewPath">変更前のPreviewフォルダ名</param>
        /// <param name="newPreviewFolder">変更後のPreviewフォルダ名</param>
        private void DeletePreviewFolder(string previewPath, string newPreviewFolder)
        {

            // MapDirectoryDataBase内の画像用フォルダ名変更
            MapDirectoryDataBase.CopyMapDirecotry(previewPath, newPreviewFolder);

            try
            {
                // Runs after the map copy. A failed delete is logged and the old Preview folder
                // stays, without stopping the folder change.
                Directory.Delete(previewPath, true);
            }
            catch (Exception exception)
            {
                Provider.Current.WriteLog(new TraceLog { Information = exception.ToString() });
            }
        }


        /// <summary>測定パスを作成します。記録アイテム・パスを作成します。
        /// 
        /// 測定日時は この情報フォルダを作る時に取りましょう。そして記録開始・終了に使いましょう。
        /// 
        /// </summary>
        public void MakeRecordingItems(ERecordingMode deliveryMode)
        {
            // Recording items are switched first. Start and end times are then both set to one
            // shared moment, which MakeRecordingItems_Rec also uses to name the folder.
            this.CurrentMeasurement.ChangeRecordingItems(deliveryMode);
            this.CurrentMeasurement.SetSourceImageInfoDic(out var ex);
            var time = DateTime.Now;
            this.CurrentMeasurement.MeasurementContext.MeasurementStartedTime = time;
            this.CurrentMeasurement.MeasurementContext.MeasurementEndTime = time;
            this.CurrentMeasurement.MeasurementContext.ResetAnalysisInfo();
            // Only Rec creates a new timestamped measurement folder; every other mode records into
            // Preview.
            if (deliveryMode == ERecordingMode.Rec)
            {
                MakeRecordingItems_Rec(time);
            }
            else
            {
                MakeRecordingItems_Preview(deliveryMode);
            }
        }


        private void MakeRecordingItems_Rec(DateTime time)
        {
            // 解析パスを削除
            this.CurrentMeasurement.RecordingItems.ResetAnalysisItem();

            // Eight-digit date. The full name is date, T, six-digit time, an underscore, an
            // optional fast prefix with underscore, then UserFolderName; at 14:05:09 the time part
            // is 140509. An empty UserFolderName leaves a trailing underscore.
            var date = time.ToString("yyyy") + time.ToString("MM") + time.ToString("dd"); // d8
            var isFastTimeLapse = this.CurrentMeasurement.Protocol.Imaging.Protocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Fast;
            var measurementFolderName = date + "T" + time.ToString("HH") + time.ToString("mm") + time.ToString("ss") + "_" + (isFastTimeLapse ? this.FastTimeLapsePrefix + "_" : string.Empty) + this.UserFolderName;
            var measurementFolderPath = Path.Combine(this.ExperimentFolderPath, measurementFolderName);
            // The image layout follows the user's FolderDividingMethod setting.
            this.CurrentMeasurement.RecordingItems.SetImagingItems(this.ExperimentFolderPath, measurementFolderName, this.SettingProvider.User.OtherUserParameters.FolderDividingMethod);

            //// 解析パスを作成
            if (this.CurrentMeasurement.Protocol.MeasurementProtocol.AnalysisProtocol != null &&
                this.CurrentMeasurement.Protocol.MeasurementProtocol.AnalysisProtocol.DoAnalyze)
            {
                // The analysis folder sits under the measurement folder as Analyses\Analysis_ plus
                // the measurement folder name, and is passed as a relative path.
                var analysisFolderName = @"Analysis_" + measurementFolderName;
                var analysisFullFolderPath = Path.Combine("Analyses", analysisFolderName);
                // CalcIniFile 作成はMeasurementWindsorViewmodel
                // DBの作成はCurrentMeasurement.Protocol.AnalysisProtocol初期化時
                this.CurrentMeasurement.RecordingItems.SetAnalysisItems(measurementFolderPath, analysisFullFolderPath, usingReportFolder: true);

                // Analysis times copy the measurement times set in MakeRecordingItems, so all four
                // start equal.
                this.CurrentMeasurement.MeasurementContext.AnalysisStartedTime = this.CurrentMeasurement.MeasurementContext.MeasurementStartedTime;
                this.CurrentMeasurement.MeasurementContext.AnalysisEndTime = this.CurrentMeasurement.MeasurementContext.MeasurementEndTime;

            }
            else
            {
                // Null analysis times mark a recording without analysis.
                this.CurrentMeasurement.MeasurementContext.AnalysisStartedTime = null;
                this.CurrentMeasurement.MeasurementContext.AnalysisEndTime = null;
            }
        }

        private void MakeRecordingItems_Preview(ERecordingMode mode)
        {
            string previewPath = this.GetPreviewFolder();
            this.CurrentMeasurement.RecordingItems.ResetAnalysisItem();
            // Existing Preview contents are cleared except the Map subfolder, so earlier map
            // images survive a new preview.
            if (Directory.Exists(previewPath))
            {
                DeletePreviewFolderExceptMapFolder();
            }
            CurrentMeasurement.RecordingItems.SetImagingItems(this.ExperimentFolderPath, "Preview", this.SettingProvider.User.OtherUserParameters.FolderDividingMethod);

            // Map and CurrentArea previews get a yyyyMMddTHHmmss name as the map store's current
            // save folder; at 14:05:09 it ends in T140509.
            if (mode == ERecordingMode.Map || mode == ERecordingMode.CurrentArea)
            {
                var now = DateTime.Now;
                var date = now.ToString("yyyy") + now.ToString("MM") + now.ToString("dd"); // d8
                var timeAndMeasurementFolderName = date + "T" + now.ToString("HH") + now.ToString("mm") + now.ToString("ss");
                this.MapDirectoryDataBase.CurrentSaveImageFolder = timeAndMeasurementFolderName;
            }

            // Preview recordings carry no report folder.
            CurrentMeasurement.RecordingItems.ReportFolder = null;


        }


        /// <summary>
        /// ExperimentFolderPath/Preview内の、Map以外を削除する
        /// </summary>
        private void DeletePreviewFolderExceptMapFolder()
        {
            string previewFolder = this.GetPreviewFolder();
            // All top-level files are deleted. Among subfolders only one named exactly Map is
            // kept, using a case-sensitive comparison.
            string[] files = Directory.GetFiles(previewFolder);
            string[] dirs = Directory.GetDirectories(previewFolder);
            foreach (string file in files)
            {
                File.Delete(file);
            }
            foreach (string dir in dirs)
            {
                if (Path.GetFileName(dir) != "Map")
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        /// <summary>
        /// 実験開始前にPreviewフォルダを作るために一度、ENDに戻すために使用します
        /// </summary>
        /// <param name="deliveryMode"></param>
        public void ChangeCurrentMeasurementRecordingItems(ERecordingMode deliveryMode)
        {
            this.CurrentMeasurement.ChangeRecordingItems(deliveryMode);
        }

        /// <summary>測定パスを作成します。記録アイテム・パスを作成します。
        /// 
        /// 測定日時は この情報フォルダを作る時に取りましょう。そして記録開始・終了に使いましょう。
        /// 
        /// </summary>
        public void ChangeRecordingItems_Analysis(EAnalysisMode analysisMode, bool isPastViewer)
        {
            // OneFieldAnalyze and PreRecAnalyze reuse a fixed PreviewAnalysis folder, and
            // PastAnalyze makes a new timestamped one. Any other mode changes nothing.
            if (analysisMode == EAnalysisMode.OneFieldAnalyze || analysisMode == EAnalysisMode.PreRecAnalyze) ChangeRecordingItems_PreAnalysis(isPastViewer);
            else if (analysisMode == EAnalysisMode.PastAnalyze) ChangeRecordingItems_PastAnalysis();
        }

        /// <summary>測定パスを作成します。記録アイテム・パスを作成します。
        /// Preフォルダや解析を上書きできるモードの場合
        /// </summary>
        /// <param name="isPastViewer">解析対象が「解析設定表示」で選択されている過去測定かどうか</param>
        public void ChangeRecordingItems_PreAnalysis(bool isPastViewer)
        {
            // Works on the selected past measurement for the viewer, and otherwise on the current
            // one.
            Measurement target = (isPastViewer == true) ? SelectedPastMeasurement : CurrentMeasurement;
            target.RecordingItems.ResetAnalysisItem();
            var measurementFolderPath = Path.Combine(this.ExperimentFolderPath, target.RecordingItems.FolderName);
            var analysisFullFolderPath = Path.Combine("Analyses", "PreviewAnalysis");


            var analysisFolderPath = Path.Combine(measurementFolderPath, analysisFullFolderPath);
            // If the old PreviewAnalysis folder exists and cannot be deleted, a name with the
            // current time such as PreviewAnalysis_yyyyMMdd_HHmmss is used instead, so the
            // analysis writes to a fresh folder.
            if (Directory.Exists(analysisFolderPath) && FolderUtil.DeleteFolder(analysisFolderPath, out var ex) == false)
            {
                analysisFullFolderPath = Path.Combine("Analyses", "PreviewAnalysis_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                analysisFolderPath = Path.Combine(measurementFolderPath, analysisFullFolderPath);

            }
            // usingReportFolder false: preview analyses get no report folder.
            target.RecordingItems.SetAnalysisItems(measurementFolderPath, analysisFullFolderPath, usingReportFolder: false);

        }

        /// <summary>測定パスを作成します。記録アイテム・パスを作成します。
        /// 過去測定用の解析用
        /// </summary>
        private void ChangeRecordingItems_PastAnalysis()
        {
            var time = DateTime.Now;
            var date = time.ToString("yyyy") + time.ToString("MM") + time.ToString("dd"); // d8
            // The name is the timestamp plus AnalysisFolderSuffix, stored as Analyses\Analysis_
            // plus that name under the selected past measurement.
            var analysisFolderName = date + "T" + time.ToString("HH") + time.ToString("mm") + time.ToString("ss") + "_" + this.AnalysisFolderSuffix;

            var measurementFolderPath = Path.Combine(this.ExperimentFolderPath, this.SelectedPastMeasurement.RecordingItems.FolderName);
            var analysisFullFolderPath = Path.Combine("Analyses", "Analysis_" + analysisFolderName);
            this.SelectedPastMeasurement.RecordingItems.SetAnalysisItems(measurementFolderPath, analysisFullFolderPath, usingReportFolder: true);
        }


        /// <summary>過去測定選択直後に記録パスを再作成します。
        /// 特にViewer用
        /// </summary>
        public void ReadRecordingItems_PastMeasurementSelected(string measurementFolderPath, string analysisFullFolder, EFolderDividingMethod? analysisFolderDividingMethod, ImageIndex imageIndex)
        {
            var mes = this.SelectedPastMeasurement;

            // ファイナライザが解放するため、メモリリーク用のImageDBを解放しておく。実験中に過去測定・解析参照する上で必要。
            if (mes.RecordingItems.FeatureDataBase != null)
                mes.RecordingItems.FeatureDataBase.Dispose();

            // Opens a fresh viewer-mode image database on the selected measurement's folder at the
            // given image index.
            mes.RecordingItems.ImageDatabase = new ImageDatabase(measurementFolderPath);
            mes.RecordingItems.ImageDatabase.OpenViewerMode(imageIndex);

            // With an analysis folder, its absolute path is made relative to the measurement
            // folder, and analysisFolderDividingMethod must then have a value because .Value is
            // read. Without one, analysis items are reset and the report folder points to the
            // measurement's own report directory.
            if (analysisFullFolder != null)
            {
                var analysisFullFolderPath = FileUtil.GetRelativePath(measurementFolderPath, analysisFullFolder);
                mes.RecordingItems.SetAnalysisItems(measurementFolderPath, analysisFullFolderPath, "Feature.fdb", analysisFolderDividingMethod.Value, true);
            }
            else
            {
                mes.RecordingItems.ResetAnalysisItem();

                mes.RecordingItems.ReportFolder = Path.Combine(measurementFolderPath, ReportMaker.REPORT_DIRECTORY_NAME);
            }
        }

        /// <summary>
        /// 測定マップ用フォルダをプレビュー用フォルダからリンクでコピーする
        /// </summary>
        public void CopyMapFolder()
        {
            // Copies the Preview map into the current measurement's map folder. Hard links only
            // work within one volume, so when the path roots differ no files are copied, but the
            // index is still saved.
            string orgMapFolder = Path.Combine(GetPreviewFolder(), "Map");
            string destMapFolder = CurrentMeasurement.RecordingItems.MapFolder;
            if (Directory.Exists(orgMapFolder) == false) return;

            // 同じドライブの時だけ、ハードリンク
            string orgRoot = Path.GetPathRoot(orgMapFolder);
            string destRoot = Path.GetPathRoot(destMapFolder);
            if (orgRoot == destRoot)
            {
                // ディレクトリ下のファイルのパスをすべて取得するには、Directory.GetFilesメソッドか、Directory.GetFileSystemEntriesメソッドを使う。 
                foreach (var orgFilePath in Directory.GetFiles(orgMapFolder, "*", SearchOption.AllDirectories))
                {
                    // The destination swaps the source folder prefix for MapFolder, so
                    // Preview\Map\a\b under the experiment folder becomes MapFolder\a\b.
                    string destFilePath = orgFilePath.Replace(orgMapFolder, destMapFolder);

                    WinAPI.HardLink(orgFilePath, destFilePath);
                }
            }

            // The map index is saved into the measurement's map folder, and only then is MapFolder
            // repointed to the Preview Map folder.
            this.MapDirectoryDataBase.Save(CurrentMeasurement.RecordingItems.MapFolder);
            CurrentMeasurement.RecordingItems.MapFolder = orgMapFolder;
        }

        /// <summary>Map用のPreフォルダ情報を追加
        /// 
        /// </summary>
        /// <param name="isMip">Mip画像かどうか</param>
        public void AddMapDir(bool isMip)
        {
            // Uses the well currently selected in the imaging protocol. The overload below takes
            // the well number from the caller, as the map store callback does.
            string s;
            decimal mag;
            AddMapDirBase(isMip, out s, out mag);

            this.MapDirData.AddMapDir(
                CurrentImagingProtocol.CurrentWell.Number,
                isMip,
                mag,
                s
                );
        }


        /// <summary>Map用のPreフォルダ情報を追加
        /// wellNumberを指定
        /// </summary>
        /// <param name="isMip">Mip画像かどうか</param>
        public void AddMapDir(int wellNumber, bool isMip)
        {
            string s;
            decimal mag;
            AddMapDirBase(isMip, out s, out mag);

            this.MapDirData.AddMapDir(
                wellNumber,
                isMip,
                mag,
                s
                );
        }

        private void AddMapDirBase(bool isMip, out string s, out decimal mag)
        {
            // The location is stored relative as Preview\ plus the current folder name.
            // Magnification is the lens nominal value times its calibration coefficient: a 10x
            // lens with coefficient 1.02 gives 10.2.
            s = @"Preview\" + CurrentMeasurement.RecordingItems.FolderName;
            ObjectiveLens objLens = CurrentProtocol.Imaging.SelectedObjectiveLens; ;
            string objLensID = objLens.ID;
            string productName = objLens.ProductInformation.Name;

            var lensMagCoefficient = AppModel.CurrentInstance.EquipmentProvider.ObjectiveLensCalibrationList.GetMagnificationRatio(objLensID, productName);
            mag = objLens.Magnification * lensMagCoefficient.Coefficient;
        }

        /// <summary>マップ撮影用情報ファイルを書き込む
        /// </summary>
        public void WriteMapPreDirIndex()
        {
            var preFolder = Path.Combine(ExperimentFolderPath, "Preview");
            var measureFolder = Path.Combine(ExperimentFolderPath, CurrentMeasurement.RecordingItems.FolderName);

            // Saves the index under the current recording folder name, together with the image
            // database's source folder, so ImageDatabase has to be set by then.
            this.MapDirData.SaveMapDirIndex(
                      this.CurrentMeasurement.RecordingItems.FolderName,
                      CurrentMeasurement.RecordingItems.ImageDatabase.SourceFolder);
        }
        #endregion
        #endregion method

        /// <summary>
        /// Returns the path if it exists on a drive IsOnTheValidDrive accepts. Otherwise it tries
        /// to create it, and on an IO or access error falls back to the default experiment folder,
        /// then to one under the system root. CreateDirectory succeeds for an existing folder, so
        /// an existing folder on a rejected drive also comes back unchanged.
        /// </summary>
        public static string DependExperimentFolder(string experimentFolderPath)
        {
            //　ドライブがなかったらリモートデスクトップ対策
            if (Directory.Exists(experimentFolderPath) && DriveUtil.IsOnTheValidDrive(experimentFolderPath))
                return experimentFolderPath;   //　そのまま返す
                                               //　なかったら作る
            try
            {
                Directory.CreateDirectory(experimentFolderPath);
                return experimentFolderPath;   //　そのまま返す
            }
            catch (IOException)   //　ドライブやフォルダーの問題なら、　IO Exceptionになるはず
            {
                return ErrorHandling(ref experimentFolderPath);

            }
            catch (UnauthorizedAccessException) //　Cドライブの場合フォルダー作成に権限ないときがある
            {
                return ErrorHandling(ref experimentFolderPath);
            }
        }

        /// <summary>
        ///  初期状態の実験フォルダに設定してみる。 Cドライブなら作れないはずだが、一応やっとく。
        /// </summary>
        private static string ErrorHandling(ref string experimentFolderPath)
        {
            // A default folder on a drive IsOnTheValidDrive rejects goes straight to the system
            // drive. On an accepted drive the default is used if it exists and is created
            // otherwise.
            experimentFolderPath = UserFolderInfo.GetDefaultExperimentFolder();

            if (!DriveUtil.IsOnTheValidDrive(experimentFolderPath))  //　取り外し可能ドライブだったら 
            {
                experimentFolderPath = SetupOnTheSystemDrive(experimentFolderPath);
                return experimentFolderPath;
            }
            else
            {
                if (Directory.Exists(experimentFolderPath))  //　フォルダーも存在したらOKなのでフォルダパスを返す
                {
                    return experimentFolderPath;
                }
            }

            try
            {
                // Only IOException is caught here; an UnauthorizedAccessException goes back to the
                // caller of DependExperimentFolder.
                Directory.CreateDirectory(experimentFolderPath);   //　というかここでこける
                return experimentFolderPath;   //　そのまま返すが作れないので根本のドライブに書く
            }
            catch (IOException)
            {
                experimentFolderPath = SetupOnTheSystemDrive(experimentFolderPath);
            }
            return experimentFolderPath;
        }

        private static string SetupOnTheSystemDrive(string experimentFolderPath)
        {
            // Builds the default folder under FolderUtil.GetSystemRootFolder and creates it;
            // errors here are not caught.
            experimentFolderPath = UserFolderInfo.GetDefaultExperimentFolder(FolderUtil.GetSystemRootFolder());
            Directory.CreateDirectory(experimentFolderPath);
            return experimentFolderPath;
        }
    }
}
