/*
 * Supplies the measurement result view. SetMeasurement stores a measurement and derives its folder
 * from the experiment folder and recording folder name. From that folder it fills the protocol
 * file path, the report images and the log message list, then enables the view. The protocol path
 * drives TempHtmlFilePath, which builds an HTML rendering of the protocol on each read. Log rows
 * come from MeasurementLog*.txt files in the measurement's Log folder, read record by record as
 * XML elements and converted through a table keyed by element name.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.Tasks;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 測定結果確認クラスのViewModel
    /// </summary>
    public class PropertyViewerViewModel : ViewModelBase
    {
        private Measurement measurement;
        private string measurementFolderPath;
        private bool isEnabled;
        private string protocolFileNameFullPath;
        private string description;
        /// <summary>
        /// Description as it was at the last BeginEdit, compared by Modified.
        /// </summary>
        string previous;
        private ObservableCollection<ReportImgInfo> reportImages;
        private bool canReportData;
        private string logFolderPath;
        private MessageListViewModel messageListViewModel = new MessageListViewModel();

        public PropertyViewerViewModel()
        {

        }

        /// <summary>
        /// 測定情報
        /// </summary>
        public Measurement Measurement
        {
            get { return measurement; }
            set
            {
                measurement = value;
                // The folder is cached here as the experiment folder plus the recording folder
                // name, for example Exp and M1 give Exp\M1, and is null without a measurement.
                // Description and MeasurementFolderPath are notified because both derive from the
                // measurement.
                measurementFolderPath = measurement != null ? Path.Combine(measurement.ExperimentFolderPath, Measurement.RecordingItems.FolderName) : null;
                RaisePropertyChanged("Measurement");
				RaisePropertyChanged("Description");
				RaisePropertyChanged("MeasurementFolderPath");
            }
        }
        /// <summary>
        /// 測定格納フォルダパス
        /// </summary>
        public string MeasurementFolderPath
        {
            get
            {
                return measurementFolderPath;
            }
        }
        /// <summary>
        /// ビューの編集可状態
        /// </summary>
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }

        /// <summary>
        /// プロトコルファイル名のフルパス
        /// </summary>
        public string ProtocolFileNameFullPath
        {
            get { return protocolFileNameFullPath; }
            set
            {
                protocolFileNameFullPath = value;
                RaisePropertyChanged("ProtocolFileNameFullPath");
                // TempHtmlFilePath is computed from this path, so bindings are told to rebuild it.
                RaisePropertyChanged("TempHtmlFilePath");
            }
        }


        /// <summary>
        /// Protocolをブラウザで表示用のHTML変換完了したファイル名
        /// </summary>
        public string TempHtmlFilePath
        {
            get
            {
                // A new maker is built on every read, so each read runs CreateInfo again with the
                // current path and settings. The style sheet name comes from the
                // MeasurementProtocol type name, giving MeasurementProtocol.xslt.
                var infoMaker = new ProtocolInformationMaker()
                {
                    XMLpath = ProtocolFileNameFullPath,
                    XSLTName = typeof(MeasurementProtocol).Name + ".xslt",
                    TempFileExtension = ".html",
                    Arguments = new Dictionary<string, string>()
                };
                // The style sheet receives whether analysis is enabled as lowercase true or false,
                // plus the manufacturer from the deploy settings.
                infoMaker.Arguments.Add("IsAnalysisEnabled", MainViewModel.Current.MenuCommands.IsAnalysisEnabled.ToString().ToLower());
                infoMaker.Arguments.Add("Manufacturer", MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.Manufacturer);

                string fileName = infoMaker.CreateInfo();
                return fileName;
            }
        }



        /// <summary>
        /// 便箋(comment),概要(summary)
        /// </summary>
        public string Description
        {
            get
            {
                // Without a measurement the description reads as empty text.
                if (Measurement != null)                       // 測定情報がある
                {
                    return Measurement.CurerntDescription;
                }
                else
                {
                    return "";
                }
            }
            set
            {
                // Unlike the getter this has no null check, so it may only be set while
                // Measurement is assigned.
                Measurement.CurerntDescription = value;
                RaisePropertyChanged("Description");
            }
        }

		/// <summary>
		/// 編集開始時に内容を保管
		/// </summary>
		internal void BeginEdit()
		{
			// Must be called before Modified is meaningful; until then previous is null, so
			// Modified reports true even for an empty description.
			previous = Description;

		}

		/// <summary>
		/// 変更があったかをチェック
		/// </summary>
		/// <returns></returns>
		public bool Modified()
		{
			// Uses ordinal string comparison, so any difference, including case or whitespace,
			// counts as a modification.
			return previous != Description;
		}

        /// <summary>
        /// レポート表示時に取り込んだ全ファイルのパス
        /// </summary>
        public ObservableCollection<ReportImgInfo> ReportImages
        {
            get { return reportImages; }
            set
            {
                reportImages = value;
                RaisePropertyChanged("ReportImages");
            }
        }

        /// <summary>
        /// レポート表示時に取り込んだデータがあるか
        /// </summary>
        public bool CanReportData
        {
            get { return canReportData; }
            set
            {
                canReportData = value;
                RaisePropertyChanged("CanReportData");
            }
        }

        /// <summary>
        /// ログファイル表示フォルダパス
        /// </summary>
        public string LogFolderPath
        {
            get
            {
                return logFolderPath;
            }
            set
            {
                // Unlike the other properties this raises no change notification; SetMeasurement
                // sets it before reading the logs.
                logFolderPath = value;
            }
        }

        /// <summary>
        /// ログ表示
        /// </summary>
        public MessageListViewModel MessageListViewModel
        {
            get
            {
                return messageListViewModel;
            }
            set
            {
                messageListViewModel = value;
            }
        }

        /// <summary>
        /// MeasurementResultViewの無効化　測定IDが無い場合
        /// </summary>
        public void DisableMeasurementResultView()
        {
            // Going through the setters raises their notifications, and the empty protocol path
            // also makes TempHtmlFilePath re-read; LogFolderPath is left as it was.
            Measurement = null;
            ProtocolFileNameFullPath = "";
            ReportImages = null;
            CanReportData = false;
            MessageListViewModel.MessageList.Clear();
            IsEnabled = false;
        }

        /// <summary>
        /// 測定情報をセット
        /// </summary>
        /// <param name="measurement"></param>
        public void SetMeasurement(Measurement measurement)
        {
            // Order matters: Measurement must be set first because the protocol, report and log
            // steps use the folder path it derives, and LogFolderPath must be set before
            // UpdateLogViewer reads it. For example the folder Exp\M1 gives the log folder
            // Exp\M1\Log.
            Measurement = measurement;
            UpdateProtocolFile();
            UpdateReport();
            LogFolderPath = measurementFolderPath != null ? Path.Combine(measurementFolderPath, "Log") : null;
            UpdateLogViewer();

            // The view is enabled only when a measurement was given; with null, every step above
            // clears its part.
            IsEnabled = measurement != null;
        }

        private void UpdateProtocolFile()
        {
            if(measurement == null)
            {
                ProtocolFileNameFullPath = "";
                return;
            }
            // When the recording names an analysis subfolder, the protocol file is looked up
            // there: Exp\M1 with Analysis gives Exp\M1\Analysis\MeasurementProtocol.xml. Otherwise
            // the file sits directly in the measurement folder.
            string analysis = Measurement.RecordingItems.AnalysisRelativePath != null ? Path.Combine(measurementFolderPath, Measurement.RecordingItems.AnalysisRelativePath) : null;
            string folder = analysis != null ? analysis : measurementFolderPath;
            ProtocolFileNameFullPath = Path.Combine(folder, "MeasurementProtocol.xml");
        }

        private void UpdateReport()
        {
            if (measurement == null)
            {
                ReportImages = null;
                CanReportData = false;
                return;
            }
            // レポートフォルダからデータ取得
            ReportImages = measurement.GetReportImages();
            // Report data counts as available only for a non-null collection holding at least one
            // image.
            CanReportData = ReportImages != null && ReportImages.Count > 0;
        }

        private void UpdateLogViewer()
        {
            // Clearing first ensures rows from a previous measurement disappear even when this one
            // has no log folder.
            MessageListViewModel.MessageList.Clear();
            if(measurement == null)
            {
                return;
            }
            //OperationLog
            if (!Directory.Exists(LogFolderPath))
            {
                return;
            }
            // Only files matching MeasurementLog*.txt are read. ExtractMeasurementLog is lazy, so
            // each file is opened as the loop below reaches it, and rows are added in file and
            // line order.
            var measurementLogFiles = Directory.EnumerateFiles(LogFolderPath, "MeasurementLog*.txt");
            var messageList = ExtractMeasurementLog(measurementLogFiles);
            foreach (var mesage in messageList)
            {
                MessageListViewModel.MessageList.Add(mesage);
            }
        }

        //OperationLogの要素のXMLを、ルート要素のデータにする関数を格納するディクショナリ
        private static Dictionary<string, Func<XElement, MessageListRow>> lvDic =
            new Dictionary<string, Func<XElement, MessageListRow>>
            { 
                   {"OperationLog",  x => {
                            // OperationLog entries require a TimeStamp attribute. A missing Kind
                            // means Information, and a Kind not in LogKindToMessageDialogLevelDic
                            // throws KeyNotFoundException. That table is read when the lambda
                            // runs, so its later declaration does not matter.
                            string timestamp = x.Attribute("TimeStamp").Value;
                            XAttribute att = x.Attribute("Kind");
                            MessageDialogLevel level = att == null ? MessageDialogLevel.Information : LogKindToMessageDialogLevelDic[att.Value];
                            string message = x.Element("Information") == null ? "" : x.Element("Information").Value;
                            return new MessageListRow(){
                                TimeStamp = DateTime.Parse(timestamp),
                                Level = level,
                                Title = x.Name.LocalName,
                                Message = message};
                            }
                   },
                    {"HandledException",  x => {
                            string timestamp = x.Attribute("TimeStamp").Value;
                            // Handled exceptions are always shown at error level titled Internal
                            // error, with the inner exception text as detail.
                            string message = x.Element("Information") == null ? "Unhandled Exception" : x.Element("Information").Value;
                            string detail = x.Element("InnerException") == null ? "" : x.Element("InnerException").Value;
                            return new MessageListRow(){
                                TimeStamp = DateTime.Parse(timestamp),
                                Level = MessageDialogLevel.Error,
                                Title = "Internal error",
                                Message = message,
                                Detail = detail};
                            }
                    }, 
                   {"Alarm",  x => {
                            // Alarm, Caution and Error entries take TimeStamp if present and
                            // otherwise the Occurred attribute, and the element name becomes the
                            // title.
                            string timestamp = x.Attribute("TimeStamp") == null ? x.Attribute("Occurred").Value: x.Attribute("TimeStamp").Value;
                            string message = x.Element("Message") != null ? x.Element("Message").Value : "";
                            return new MessageListRow(){
                                TimeStamp = DateTime.Parse(timestamp),
                                Level = MessageDialogLevel.Worning,
                                Title = x.Name.LocalName,
                                Message = message};
                            }
                   },
                   {"Caution",  x => {
                            string timestamp = x.Attribute("TimeStamp") == null ? x.Attribute("Occurred").Value: x.Attribute("TimeStamp").Value;
                            string message = x.Element("Message") != null ? x.Element("Message").Value : "";
                            return new MessageListRow(){
                                TimeStamp = DateTime.Parse(timestamp),
                                Level = MessageDialogLevel.Worning,
                                Title = x.Name.LocalName,
                                Message = message};
                            }
                   },
                   {"Error",  x => {
                            // Error entries differ from Alarm and Caution only in being shown at
                            // Error level instead of Worning.
                            string timestamp = x.Attribute("TimeStamp") == null ? x.Attribute("Occurred").Value: x.Attribute("TimeStamp").Value;
                            string message = x.Element("Message") != null ? x.Element("Message").Value : "";
                            return new MessageListRow(){
                                TimeStamp = DateTime.Parse(timestamp),
                                Level = MessageDialogLevel.Error,
                                Title = x.Name.LocalName,
                                Message = message};
                            }
                   },
                   {"TraceLog", x => {
                            // TraceLog and ComLog records produce null instead of a message row.
                            return null;
                            }
                   },
                   {"ComLog", x => {
                            return null;
                            }
                   }
            };

        /// <summary>
        /// ログから情報を抽出する
        /// </summary>
        /// <param name="logFiles"></param>
        /// <returns></returns>
        private static IEnumerable<MessageListRow> ExtractMeasurementLog(IEnumerable<string> logFiles)
        {
            // Yields rows lazily, one XML record at a time, across the files in the order given.
            foreach (string logFile in logFiles)
            {
                using (FileStream stream = new FileStream(logFile, FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        while (!sr.EndOfStream)
                        {
                            // A record may span several lines, joined without separators until one
                            // ends with '>' and contains a closing tag or self-closing marker. For
                            // example, a single-line OperationLog element ending in /> completes
                            // at once, while a line ending inside an attribute pulls in the next
                            // line.
                            string line = sr.ReadLine();
                            StringBuilder sb = new StringBuilder(line);
                            //要素が終わるまで行を読み続ける
                            while (line != null && ((!line.Contains("</") && !line.Contains("/>")) || line.Last() != '>'))
                            {
                                line = sr.ReadLine();
                                sb.Append(line);
                            }
                            // Reaching the end of the file inside a record drops that partial
                            // record and stops reading this file.
                            if (line == null)
                            {
                                break;
                            }
                            XElement element = XElement.Parse(sb.ToString());
                            // The table is keyed by the element's local name; an unknown name
                            // throws KeyNotFoundException and ends the enumeration, as do
                            // malformed XML and an unparsable timestamp.
                            MessageListRow operationLogRecord = lvDic[element.Name.LocalName](element);
                            yield return operationLogRecord;
                        }
                    }
                }
            }
        }

        #region Kind属性と列挙体ConstHCMessageDialogLevelのメンバの対応づけ
        /// <summary>
        /// Maps each LogKind name to the level shown in the list; for example Fatal and
        /// InternalError appear as Error and Debug as Worning.
        /// </summary>
        private static Dictionary<string, MessageDialogLevel> LogKindToMessageDialogLevelDic
            = new Dictionary<string, MessageDialogLevel>
            {   {LogKind.Alarm.ToString(), MessageDialogLevel.Information},
                {LogKind.Caution.ToString(), MessageDialogLevel.Worning},
                {LogKind.Error.ToString(), MessageDialogLevel.Error},
                {LogKind.Fatal.ToString(), MessageDialogLevel.Error},
                {LogKind.InternalError.ToString(), MessageDialogLevel.Error},
                {LogKind.Information.ToString(), MessageDialogLevel.Information},
                {LogKind.Warning.ToString(), MessageDialogLevel.Worning},
                {LogKind.Debug.ToString(), MessageDialogLevel.Worning}
            };
        #endregion
    }
}
