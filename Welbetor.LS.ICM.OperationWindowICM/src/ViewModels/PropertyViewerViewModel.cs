/*
 * Backs the property panel for either a measurement or a selected cell sample. SetMeasurement
 * stores both, then derives the protocol XML path, the report folder and images, and the log
 * folder, and fills the message list from the log files. These values flow through properties
 * whose setters raise change notices. TempHtmlFilePath passes the protocol XML, an XSLT name and
 * arguments to ProtocolInformationMaker each time it is read. Report images are wrapped in
 * ReportImgInfoViewModel items, and the wrapper list is rebuilt whenever the source collection
 * changes. BeginEdit, Modified and SaveDescription track and store description edits, and
 * DisableMeasurementResultView clears the whole view.
 */
using GalaSoft.MvvmLight;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.Tasks;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class PropertyViewerViewModel:ViewModelBase
    {

        #region コンストラクタ

        /// <summary>
        /// The flag has only a getter, so it is fixed for the object's lifetime. When set, it
        /// switches the header to "Result" and turns BeginEdit and SaveDescription into no-ops.
        /// </summary>
        public PropertyViewerViewModel(bool isCellSamplerInformation=false)
        {
            this.IsCellSamplerInformation = isCellSamplerInformation;
        }

        #endregion

        #region プロパティ

        /// <summary>
        /// セルサンプラー情報かどうか
        /// </summary>
        public bool IsCellSamplerInformation { get; }

        /// <summary>
        /// プロトコルパネルのヘッダーを取得する
        /// </summary>
        public string ProtocolHeader
        {
            get => IsCellSamplerInformation ? "Result" : "Protocol";
        }

        /// <summary>
        /// 表示データが有効か
        /// </summary>
        public bool HasViewData
        {
            // Both the Measurement and SelectedCellSampleData setters raise this notice, since
            // either one makes the panel show data.
            get => (this.Measurement != null || this.SelectedCellSampleData != null);
        }

        /// <summary>計測フォルダのパス</summary>
        private string measurementFolderPath;

        private Measurement measurement = null;
        public Measurement Measurement
        {
            get => this.measurement;
            set
            {
                this.measurement = value;
                // Caches the measurement folder for later path building. Example:
                // ExperimentFolderPath "Exp" and FolderName "M01" give "Exp\M01"; a null
                // measurement gives null.
                this.measurementFolderPath = (this.measurement == null) ? null : Path.Combine(this.measurement.ExperimentFolderPath, this.Measurement.RecordingItems.FolderName);
                this.RaisePropertyChanged(() => this.Measurement);
                this.RaisePropertyChanged(() => this.Description);
                this.RaisePropertyChanged(() => this.HasViewData);
            }
        }

        private CellSampleData _selectedCellSampleData=null;
        public CellSampleData SelectedCellSampleData
        {
            get=> this._selectedCellSampleData;
            set
            {
                this._selectedCellSampleData = value;
                // Only HasViewData is re-announced here; CellSampleDataEnabled is read directly by
                // the update methods and not bound through a notice.
                this.RaisePropertyChanged(() => this.HasViewData);
            }
        }

        public bool CellSampleDataEnabled
        {
            get => this.SelectedCellSampleData != null;
        }
        private bool isEnabled = false;
        /// <summary>
        /// Set true at the end of SetMeasurement and false by DisableMeasurementResultView.
        /// </summary>
        public bool IsEnabled
        {
            get => this.isEnabled;
            set
            {
                this.isEnabled = value;
                this.RaisePropertyChanged(() => this.IsEnabled);
            }
        }

        private string protocolFileNameFullPath;
        public string ProtocolFileNameFullPath
        {
            get => this.protocolFileNameFullPath;
            set
            {
                this.protocolFileNameFullPath = value;
                this.RaisePropertyChanged(() => this.ProtocolFileNameFullPath);
                // TempHtmlFilePath is computed from this path, so bindings must re-read it
                // whenever the path changes.
                this.RaisePropertyChanged(() => this.TempHtmlFilePath);
            }
        }

        public string TempHtmlFilePath
        {
            get
            {
                // A new maker is built on every read, so each read of the property calls
                // CreateInfo again.
                var xsltMaker= new ProtocolInformationMaker
                {
                    XMLpath = ProtocolFileNameFullPath,
                    
                };
                // Example: with no cell sample selected the name is "MeasurementProtocol.xslt";
                // with one selected, the CellSamplingInfoName from MainViewModel plus ".xslt".
                xsltMaker.XSLTName = (this.CellSampleDataEnabled ? MainViewModel.Current.CellSamplingInfoName: "MeasurementProtocol") + ".xslt";
                xsltMaker.TempFileExtension = ".html";
                xsltMaker.Arguments = new Dictionary<string, string>();
                // bool.ToString gives "True" or "False", so it is lower-cased to pass "true" or
                // "false" as the XSLT argument.
                xsltMaker.Arguments.Add("IsAnalysisEnabled", MainViewModel.Current.MenuCommands.IsAnalysisEnabled.ToString().ToLower());
                xsltMaker.Arguments.Add("Manufacturer", MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.Manufacturer);
                return xsltMaker.CreateInfo();
            }
        }

        public string Description
        {
            // Without a measurement the getter returns "", and the setter drops the value but
            // still raises the notice.
            get => (Measurement!= null) ? Measurement.CurerntDescription:"";
            set
            {
                if (Measurement != null)
                {
                    Measurement.CurerntDescription = value;
                }
                RaisePropertyChanged(() => Description);
            }
        }

        /// <summary>編集開始時の状態</summary>
        private string previous;

        /// <summary>
        /// 編集開始の初期化 (FormMainから呼び出される)
        /// </summary>
        internal void BeginEdit()
        {
            if (IsCellSamplerInformation)
            {
                return;
            }
            // Snapshot of the description taken when editing starts; Modified compares against it.
            this.previous = this.Description;
        }

        /// <summary>
        /// 変更があったかどうかのメソッド
        /// </summary>
        /// <returns>true:ModifiedFlagを有効化したい場合</returns>
        public bool Modified()
        {
            // Plain string comparison against the BeginEdit snapshot, so typing a change and then
            // undoing it counts as unmodified.
            return this.previous != this.Description;
        }
        
        public void SaveDescription()
        {
            if (IsCellSamplerInformation)
            {
                return;
            }
            // Storing is left to the measurement itself; without a measurement, or for cell
            // sampler information, nothing is saved.
            if(this.Measurement != null)
            {
                this.Measurement.SaveDescription();
            }
        }

        private string reportFolder = null;

        /// <summary>
        /// レポートファイルが保存されているフォルダ名
        /// </summary>
        public string ReportFolder
        {
            get => this.reportFolder;
            set
            {
                this.reportFolder = value;
                RaisePropertyChanged(() => this.ReportFolder);
                RaisePropertyChanged(() => this.IsExistsReportFolder);
            }
        }

        /// <summary>
        /// レポートフォルダーが存在しているかどうかのプロパティ
        /// </summary>
        public bool IsExistsReportFolder
        {
            // Checks the file system on each read, so it is re-announced both when the folder is
            // set and after the report collection changes.
            get => this.reportFolder != null && Directory.Exists(this.reportFolder);
        }
        /// <summary>
        /// レポート画像情報のリストまたは、編集不可情報
        /// </summary>
        private ObservableCollection<ReportImgInfoViewModel> reportImages;
        public ObservableCollection<ReportImgInfoViewModel> ReportImages
        {
            get => this.reportImages;
            set
            {
                this.reportImages = value;
                this.RaisePropertyChanged(() => this.ReportImages);
            }
        }

        /// <summary>
        /// レポート画像情報のリストまたは、編集不可情報のソース
        /// </summary>
        private ObservableCollection<ReportImgInfo> sourceReportImages = null;
        private ObservableCollection<ReportImgInfo> SourceReportImages
        {
            get => this.sourceReportImages;
            set
            { 
                // The handler is moved from the old collection to the new one, so only the
                // collection now shown triggers rebuilds.
                if(this.sourceReportImages != null)
                {
                    this.sourceReportImages.CollectionChanged -= this.ReportImages_CollectionChanged;
                }

                this.sourceReportImages = value;

                if (this.sourceReportImages!= null)
                {
                    this.sourceReportImages.CollectionChanged += this.ReportImages_CollectionChanged;
                }
            }
        }

        private bool canReportData;
        public bool CanReportData
        {
            get => this.canReportData;
            set
            {
                this.canReportData = value;
                this.RaisePropertyChanged(() => this.CanReportData);
            }
        }

        private string logFolderPath;
        public string LogFolderPath
        {
            get => this.logFolderPath;
            set
            {
                // No change notice is raised; the value is only read by UpdateLogViewer during
                // SetMeasurement.
                this.logFolderPath = value;
            }
        }

        private MessageListViewModel messageListViewModel = new MessageListViewModel();
        public MessageListViewModel MessageListViewModel
        {
            get => this.messageListViewModel;
            set
            {
                this.messageListViewModel = value;
            }
        }
        #endregion


        #region メソッド

        /// <summary>表示を無効化する</summary>
        public void DisableMeasurementResultView()
        {
            // Clearing Measurement also resets the cached measurement folder to null.
            this.Measurement = null;
            this.SelectedCellSampleData = null;
            this.ProtocolFileNameFullPath = "";
            this.ReportFolder = null;
            this.ReportImages = null;
            this.CanReportData = false;
            this.MessageListViewModel.MessageList.Clear();
            this.IsEnabled = false;
        }
        /// <summary>
        /// 表示する計測を設定する(MainViewModel,ExperimentPanelViewModelから呼び出される)
        /// </summary>
        /// <param name="measurement">計測</param>
        public void SetMeasurement(Measurement measurement,CellSampleData cellSampleData=null)
        {
            // Order matters: the Measurement setter computes the folder path, and
            // SelectedCellSampleData decides CellSampleDataEnabled. UpdateProtocolFile,
            // UpdateReport and the log path all read both, and LogFolderPath must be set before
            // UpdateLogViewer.
            this.Measurement = measurement;
            this.SelectedCellSampleData = cellSampleData;
            UpdateProtocolFile();
            UpdateReport();
            // Example: a selected cell sample uses its own directory; otherwise folder "Exp\M01"
            // gives "Exp\M01\Log", and an empty or null folder gives "".
            this.LogFolderPath = CellSampleDataEnabled ? SelectedCellSampleData.Directory.FullName : (string.IsNullOrEmpty(this.measurementFolderPath) ? string.Empty : Path.Combine(this.measurementFolderPath, "Log"));
            this.UpdateLogViewer();
            this.IsEnabled = true;
        }

        /// <summary>Measurementから対応するプロトコルファイルのURLを更新する</summary>
        private void UpdateProtocolFile()
        {
            if(CellSampleDataEnabled)
            {
                // A selected cell sample takes priority over the measurement, the same as in
                // UpdateReport.
                this.ProtocolFileNameFullPath = this.SelectedCellSampleData.XmlFile.FullName;
            }
            else if(this.measurement != null)
            {
                // Example: folder "Exp\M01" with AnalysisRelativePath "Analysis" gives
                // "Exp\M01\Analysis\MeasurementProtocol.xml"; with a null relative path it gives
                // "Exp\M01\MeasurementProtocol.xml".
                var xmlRelativePath = 
                    (this.Measurement.RecordingItems.AnalysisRelativePath == null) ?
                       null : Path.Combine(measurementFolderPath, this.Measurement.RecordingItems.AnalysisRelativePath);

                var xmlTargetFolder = (xmlRelativePath == null) ? measurementFolderPath : xmlRelativePath;
                this.ProtocolFileNameFullPath = Path.Combine(xmlTargetFolder, "MeasurementProtocol.xml");
            }
            else
            {
                this.ProtocolFileNameFullPath = "";
            }
        }
        /// <summary>
        /// レポート表示の更新
        /// </summary>
        private void UpdateReport()
        {
            if (CellSampleDataEnabled)
            {
                this.ReportFolder = SelectedCellSampleData.Directory.FullName;
                UpdateReportImages(SelectedCellSampleData.ReportImages);
            }
            else if (this.measurement != null)
            {
                // The measurement returns the image collection and reports the folder it came from
                // through the out parameter.
                var viewFolderName = this.measurement.GetReportImages(out string folderName);
                this.ReportFolder = folderName;
                UpdateReportImages(viewFolderName);
            }
            else
            {
                this.ReportFolder = null;
                this.ReportImages = null;
            }
            // Report data is available only when at least one image wrapper exists; a null list
            // counts as none.
            this.CanReportData = this.ReportImages!=null && this.ReportImages.Count > 0;
        }

        private void UpdateReportImages(ObservableCollection<ReportImgInfo> sourceList)
        {
            //前とは違う Conllectionのため変更イベントが複数回発生。このため、すべて削除してイベントを過多に発生させないようにするため
            this.SourceReportImages = sourceList;
            if (sourceList == null)
            {
                this.ReportImages = null;
                return;
            }

            // A fresh wrapper list is assigned instead of editing the old one, so the view gets a
            // single ReportImages notice.
            var viewList = new ObservableCollection<ReportImgInfoViewModel>();
            foreach (var item in sourceList)
            {
                var viewItem = new ReportImgInfoViewModel { Source = item };
                viewList.Add(viewItem);
            }
            this.ReportImages = viewList;
        }
        /// <summary>レポート情報に対する変更イベントのハンドル</summary>
        /// <param name="sender">inoreされる(リストの再生成を行うのでなにもしない)</param>
        /// <param name="e">inoreされる(リストの再生成を行うのでなにもしない)</param>
        private void ReportImages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The change arguments are ignored; the whole wrapper list is rebuilt from the current
            // source, and the derived flags and folder notices are refreshed to match.
            UpdateReportImages(this.sourceReportImages);
            this.CanReportData = this.ReportImages!=null && this.ReportImages.Count > 0;
            this.RaisePropertyChanged(() => this.ReportFolder);
            this.RaisePropertyChanged(() => this.IsExistsReportFolder);
        }


        /// <summary>
        /// The Kind attribute in the log files is text, so the enum names are used as string keys.
        /// Eight log kinds map onto three dialog levels, and a kind not listed here makes the
        /// lookup throw.
        /// </summary>
        private static readonly Dictionary<string, MessageDialogLevel> LogKindToMessageDialogLevelDic =
            new Dictionary<string, MessageDialogLevel>
            {
                {LogKind.Infomation.ToString(), MessageDialogLevel.Information },
                {LogKind.Warning.ToString(), MessageDialogLevel.Worning },
                {LogKind.Error.ToString(), MessageDialogLevel.Error },
                {LogKind.SoftwareException.ToString(), MessageDialogLevel.Error },
                {LogKind.NonHandledException.ToString(), MessageDialogLevel.Error },
                {LogKind.DebugInfo.ToString(), MessageDialogLevel.Information },
                {LogKind.Caution.ToString(), MessageDialogLevel.Worning },
                {LogKind.Alarm.ToString(), MessageDialogLevel.Worning }
            };
        /// <summary>
        /// ログビューの更新を行います
        /// </summary>
        private void UpdateLogViewer()
        {
            // Clearing comes first, so old rows disappear even when one of the early returns below
            // is taken.
            this.MessageListViewModel.MessageList.Clear();
            // Log rows are read only when a measurement is set, even when a cell sample supplies
            // the log folder.
            if (this.measurement == null)
            {
                return;
            }
            if (!Directory.Exists(this.LogFolderPath))
            {
                return;
            }
            // Cell sampling logs are searched in all subfolders; measurement logs only in the
            // folder itself.
            var enumerator = ExtractMeasurementLog(
                CellSampleDataEnabled ? 
                Directory.EnumerateFiles(this.LogFolderPath, "SamplingLog*.txt", SearchOption.AllDirectories) : 
                Directory.EnumerateFiles(this.LogFolderPath, "MeasurementLog*.txt"));
            
            // The extractor is lazy, so each file is opened and read only as this loop pulls its
            // rows.
            foreach (var item in enumerator)
            {
                this.MessageListViewModel.MessageList.Add(item);
            }
        }

        /// <summary>
        /// 計測ログからメッセージデータを抽出する
        /// </summary>
        /// <param name="logFiles">計測ログのファイル一覧</param>
        private static IEnumerable<MessageListRow> ExtractMeasurementLog(IEnumerable<string> logFiles)
        {
            // Maps an element's local name to a function that turns the parsed element into a row.
            var lvDic = new Dictionary<string, Func<XElement, MessageListRow>>
            {
                {
                    "OperationLog",
                    x => {
                        // TimeStamp is read without a null check, so OperationLog records must
                        // carry it. A missing Kind defaults to Information.
                        var timeText = x.Attribute("TimeStamp").Value;
                        var kindAttr = x.Attribute("Kind");
                        var kind = (kindAttr==null)? MessageDialogLevel.Information : LogKindToMessageDialogLevelDic[kindAttr.Value];
                        var info = (x.Element("Information") == null) ? "" : x.Element("Information").Value;
                        return new MessageListRow
                        {
                            TimeStamp = DateTime.Parse(timeText),
                            Level =  kind,
                            Title = x.Name.LocalName,
                            Message = info
                        };
                    }
                },
                {
                    "HandledException",
                    x => {
                        var timeText = x.Attribute("TimeStamp").Value;
                        // A missing Information element gives the fixed text "Unhandled
                        // Exception", and a missing InnerException gives an empty detail.
                        var mainMessage = (x.Element("Information") == null) ? "Unhandled Exception" : x.Element("Information").Value;
                        var detail = (x.Element("InnerException") == null) ? "" : x.Element("InnerException").Value;
                        return new MessageListRow
                        {
                            TimeStamp = DateTime.Parse(timeText),
                            Level =  MessageDialogLevel.Error,
                            Title = "Internal error",
                            Message = mainMessage,
                            Detail = detail
                        };
                    }
                },
                {
                    "Alarm",
                    x => {
                        // The Alarm, Caution and Error handlers use TimeStamp when present and
                        // otherwise fall back to the Occurred attribute.
                        var timeText = (x.Attribute("TimeStamp")==null)? x.Attribute("Occurred").Value : x.Attribute("TimeStamp").Value;
                        var content = (x.Element("Message") != null) ? x.Element("Message").Value : "";
                        return new MessageListRow
                        {
                            TimeStamp = DateTime.Parse(timeText),
                            Level =  MessageDialogLevel.Worning,
                            Title = x.Name.LocalName,
                            Message = content
                        };
                    }
                },
                {
                    "Caution",
                    x =>
                    {
                        var timeText = (x.Attribute("TimeStamp") == null) ? x.Attribute("Occurred").Value : x.Attribute("TimeStamp").Value;
                        var content = (x.Element("Message") != null) ? x.Element("Message").Value : "";
                        return new MessageListRow
                        {
                            TimeStamp = DateTime.Parse(timeText),
                            Level = MessageDialogLevel.Worning,
                            Title = x.Name.LocalName,
                            Message = content
                        };
                    }
                },
                {
                    "Error",
                    x =>
                    {
                        var timeText = (x.Attribute("TimeStamp") == null) ? x.Attribute("Occurred").Value : x.Attribute("TimeStamp").Value;
                        var content = (x.Element("Message") != null) ? x.Element("Message").Value : "";
                        return new MessageListRow
                        {
                            TimeStamp = DateTime.Parse(timeText),
                            Level = MessageDialogLevel.Error,
                            Title = x.Name.LocalName,
                            Message = content
                        };
                    }
                },
                {
                    "TraceLog",
                    x => {
                        // TraceLog and ComLog records produce a null row instead of a message.
                        return null;
                    }
                },
                { "ComLog", x => null }
            };

            foreach (var file in logFiles)
            {
                using (var stream = new FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                using (var sr = new StreamReader(stream))
                {
                    while (!sr.EndOfStream)
                    {
                        // Each outer pass starts a new record from the next physical line.
                        var text = sr.ReadLine();
                        var textB = new StringBuilder(text);
                        // && binds tighter than ||. Lines are joined until one holds a closing tag
                        // and ends with '>'. Lines are joined without separators, and a record
                        // left open at end of file is skipped.
                        while(text != null && (!text.Contains("</") && !text.Contains("/>") || text.Last()!='>'))
                        {
                            text = sr.ReadLine();
                            textB.Append(text);
                        }
                        if (text == null)
                        {
                            break;
                        }
                        // The joined text must form one well-formed XML element, or XElement.Parse
                        // throws and ends the enumeration.
                        var element = XElement.Parse(textB.ToString());
                        // An element name not in the table throws KeyNotFoundException.
                        var row = lvDic[element.Name.LocalName].Invoke(element);
                        yield return row;
                    }
                }
            }
        }

        #endregion
    }
}
