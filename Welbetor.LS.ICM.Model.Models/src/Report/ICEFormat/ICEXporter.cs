/*
 * 説　明：各プロセスごとの ICE 形式出力を制御します。
 * 　　　　WPF サンプルアプリケーションのため、必ずしも各クラスにきれいに
 * 　　　　分割されているわけではないです。
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Models.ModelData.Data;


namespace Welbetor.LS.ICM.Model.Models.Report.ICEFormat
{
    /// <summary>
    /// 処理状況の情報を提供します。
    /// </summary>
    public class ICEXProgress
    {
        /// <summary>
        /// 進捗状況。0.0～1.0
        /// </summary>
        public double rate;

        /// <summary>
        /// メッセージ
        /// </summary>
        public string message;

        /// <summary>
        /// 詳細メッセージ
        /// </summary>
        public string detail;

        public ICEXProgress()
        {
            rate = 0;
            message = "";
            detail = "";
        }
    }


    /// <summary>
    /// 出力対象を示すインデックスです
    /// </summary>
    public class ICEXIndices
    {
        /// <summary>
        /// プレート ID
        /// </summary>
        public int plateID;

        /// <summary>
        /// プレートの行数
        /// </summary>
        public int rows;

        /// <summary>
        /// プレートの列数
        /// </summary>
        public int cols;

        /// <summary>
        /// Well の行
        /// </summary>
        public int row;

        /// <summary>
        /// Well の列
        /// </summary>
        public int col;

        /// <summary>
        /// フィールド番号
        /// </summary>
        public int fieldIndex;

        /// <summary>
        /// X 座標
        /// </summary>
        public double x;

        /// <summary>
        /// Y 座標
        /// </summary>
        public double y;

        /// <summary>
        /// サイト ID
        /// </summary>
        public string siteID;

        /// <summary>
        /// タイムポイント
        /// </summary>
        public int timeIndex;

        public override string ToString()
        {
            // Yields the row ID and column ID from Util, then the field and time indices padded to
            // four digits: fieldIndex 3 and timeIndex 12 give that prefix followed by
            // "_F0003_T0012". The per-field Run uses this string as both a folder name and a file
            // name.
            return string.Format("{0}{1}_F{2:d4}_T{3:d4}", Util.MakeRowID(row), Util.MakeColumnID(col), fieldIndex, timeIndex);
        }
    }



    /// <summary>
    /// 経過を通知するためのデリゲートです
    /// </summary>
    /// <param name="progress">処理状況</param>
    public delegate void ProgressChangedCallback(ICEXProgress progress);


    /// <summary>
    /// ICE 形式出力のパラメーターです
    /// </summary>
    public class ICEXParameter
    {
        /// <summary>
        /// 実験フォルダーのパス
        /// </summary>
        public string ExperimentFolderPath { get; set; }

        /// <summary>
        /// 入力フォルダーの情報
        /// </summary>
        public RecordingItems RecordingItems { get; set; }

        /// <summary>
        /// 出力フォルダーのパス
        /// </summary>
        public string OutputFolderPath { get; set; }

        /// <summary>
        /// 出力サブフォルダーのプレフィックス
        /// </summary>
        public string SubFolderPrefix { get; set; }

        /// <summary>
        /// 出力 Z 射影フォルダーのプレフィックス
        /// </summary>
        public string SelectedProjectionPrefix { get; set; }

        /// <summary>
        /// DataDirectoryFile のプレフィックス
        /// </summary>
        public string WholePlateFilePrefix { get; set; }

        /// <summary>
        /// Created once with the parameter object and exposed only through a getter. Callers can
        /// still add or clear entries through the returned list. Duplicate wells are kept, and each
        /// copy produces its own well element in MakePlateElement.
        /// </summary>
        private List<Well> _TargetWells = new List<Well>();

        /// <summary>
        /// 出力画像に含まれる Well の一覧
        /// </summary>
        public List<Well> TargetWells
        {
            get
            {
                return _TargetWells;
            }
        }

        /// <summary>
        /// 出力画像に含まれるタイムポイントのリスト
        /// </summary>
        public List<int> TargetTimepoints { get; set; }

        /// <summary>
        /// マスクファイル群を含むかどうかを指定します。
        /// </summary>
        public bool ContainsMaskFiles { get; set; }

        /// <summary>
        /// 選択 Z 射影フォルダーを含むかどうかを指定します。
        /// </summary>
        public bool ContainsSelectedProjection { get; set; }


        /// <summary>
        /// Called from MakeDataSetElement with the estimating flag, the selected projection folder
        /// and a file supplied by GenerateCompositeImages. The returned long is passed to
        /// ProgressFileSize and so is counted as bytes during estimation. The default returns 0, so
        /// it adds no size.
        /// </summary>
        public Func<bool, string, string, long> MakeSelectedProjection = delegate (bool a, string b, string c) { return (long) 0; };

        /// <summary>
        /// 対象となる Well を追加します
        /// </summary>
        /// <param name="row"></param>
        /// <param name="col"></param>
        public void AddTargetWell(int row, int col)
        {
            // No range or duplicate check is made here; the pair is stored as given.
            _TargetWells.Add(new Well(row, col));
        }

        /// <summary>
        /// A row and column pair that MakePlateElement turns into one well element per plate.
        /// </summary>
        public class Well
        {
            /// <summary>
            /// Row
            /// </summary>
            public int Row {get; set;}
            /// <summary>
            /// Column
            /// </summary>
            public int Column { get; set; }

            public Well(int row, int column)
            {
                Row = row;
                Column = column;
            }
        }
    }

    /// <summary>
    /// ICE 形式のエクスポーターです
    /// </summary>
    public class ICEXporter
    {
        /// <summary>
        /// 解析結果のファイルの名称
        /// </summary>
        public const string XML_ANALYSIS_RESULT = "AnalysisResult.xml";

        // 以下は max を 10000 としたときに 100% に達するようにする

        /// <summary>
        /// 個数の分子
        /// </summary>
        const long COUNT_NUMERATOR = 1000;

        /// <summary>
        /// 個数の分母
        /// </summary>
        const double COUNT_DENOMINATOR = 0.001; //  1 / (max / COUNT_NUMERATOR) 

        /// <summary>
        /// 出力の最低ディスク空き容量
        /// </summary>
        const long MIN_DRIVE_FREE_SPACE = 10 * 1024 * 1024;

        /// <summary>
        /// Checked at every progress step in both passes. A cancellation therefore surfaces as
        /// OperationCanceledException from whichever Progress method was running.
        /// </summary>
        CancellationToken cancellationToken;

        /// <summary>
        /// Never null after construction, because the constructor substitutes an empty delegate for
        /// a null callback.
        /// </summary>
        ProgressChangedCallback progressChangedCallback;

        /// <summary>
        /// Init swaps the body of this delegate between passes. In estimation it counts steps and
        /// sums sizes; in the real pass it turns the step count into a rate.
        /// </summary>
        delegate void ProgressFunction(ICEXProgress progress, long fileSize);
        ProgressFunction progressFunction;

        /// <summary>
        /// Grows by COUNT_NUMERATOR per step in the real pass and is reset to 0 by each Init.
        /// </summary>
        long count;
        /// <summary>
        /// Set only while estimating: it counts every progress step. The real pass divides by it,
        /// so both passes must make the same number of Progress, ProgressFileSize and
        /// ProgressMessage calls for the rate to end near 1.0.
        /// </summary>
        long totalCount;
        /// <summary>
        /// Sum of all sizes reported through ProgressFileSize during estimation. The static Run
        /// compares it with the drive's free space.
        /// </summary>
        long totalFileSize;
        /// <summary>
        /// Created only in Init(true). The Progress methods dereference it, so Init(true) must run
        /// before any progress call.
        /// </summary>
        ICEXProgress progress;

        ICEXParameter _Parameter;

        string _AnalysisDataDirectoryPath;

        ICMReader _ICMReader;

        /// <summary>
        /// Set by Init and read through IsEstimating. Writers and this class check it to skip
        /// creating directories and files while sizes are being estimated.
        /// </summary>
        bool _IsEstimating;

        /// <summary>
        /// ICE 形式エクスポーターのコンストラクターです
        /// </summary>
        /// <param name="parameter">Exporter で使用するパラメーター</param>
        /// <param name="ct">キャンセル対象のトークン</param>
        /// <remarks>ICEXporter.Run() あるいは ICEXporter.Run(ICEXParameter) のスタティックメソッドを用いて実行してください</remarks>
        ICEXporter(ICEXParameter parameter, CancellationToken ct, ProgressChangedCallback callback)
        {

            // The constructor is private; instances come only from the static Run, which drives
            // Init and the two passes.
            _Parameter = parameter;
            this.cancellationToken = ct;
            // Replacing a null callback with an empty delegate lets every later call invoke it
            // without a null check.
            progressChangedCallback = callback != null ? callback : delegate { };

            // Joins the experiment folder, the recording folder name and the analysis relative
            // path into the input analysis folder. The reader and the start message use this path.
            _AnalysisDataDirectoryPath = Util.MakeFullPath(parameter.ExperimentFolderPath, new string[] {
                    parameter.RecordingItems.FolderName,
                    parameter.RecordingItems.AnalysisRelativePath });

            // The reader receives this exporter, so it can see the parameters and the estimating
            // flag of the current pass.
            _ICMReader = new ICMReader(this);
        }

        #region 外部公開プロパティ

        /// <summary>
        /// ICE 形式を出力するときのパラメーターです
        /// </summary>
        public ICEXParameter Parameter
        {
            get
            {
                return _Parameter;
            }
        }

        /// <summary>
        /// 入力元の解析データのフォルダーパスです
        /// </summary>
        public string AnalysisDataDirectoryPath
        {
            get
            {
                return _AnalysisDataDirectoryPath;
            }
        }

        #endregion

        #region 外部公開可能なメソッド


        /// <summary>
        /// ICE 形式の出力を実行します。
        /// この処理の中で、サイズの見積もりを行い空き容量が不足しているときはエラーになります。
        /// </summary>
        /// <param name="parameter">ICEX の実行で使用するパラメーター</param>
        /// <param name="ct">中断のためのトークン</param>
        /// <remarks>キャンセル時は OperationCanceledException が投げられます。</remarks>
        public static void Run(ICEXParameter parameter, CancellationToken ct)
        {
            // Passing null selects the empty callback in the constructor.
            Run(parameter, ct, null);
        }

        /// <summary>
        /// ICE 形式の出力を実行します。
        /// この処理の中で、サイズの見積もりを行い空き容量が不足しているときはエラーになります。
        /// </summary>
        /// <param name="parameter">ICEX の実行で使用するパラメーター</param>
        /// <param name="ct">中断のためのトークン</param>
        /// <param name="callback">経過を通知するためのコールバック</param>
        public static void Run(ICEXParameter parameter, CancellationToken ct, ProgressChangedCallback callback)
        {
            // Each call builds a fresh exporter, so counters and reader state never carry over
            // between exports.
            ICEXporter exporter = new ICEXporter(parameter, ct, callback);

            exporter.progressChangedCallback(new ICEXProgress() { message = "Evaluating output file size ..."});

            // The first pass only walks the data. It counts progress steps into totalCount and
            // sums the reported file sizes into totalFileSize.
            exporter.Init(true);
            exporter.Run();

            // サイズチェック
            DriveInfo driveInfo = new DriveInfo(parameter.OutputFolderPath);
            // Requires room for the estimate plus a fixed 10 MiB margin. For example, an estimate
            // of 500 MiB needs at least 510 MiB free on the drive of the output folder, or nothing
            // is written.
            if (driveInfo.TotalFreeSpace < exporter.totalFileSize + MIN_DRIVE_FREE_SPACE)
            {
                throw new InvalidOperationException("Total amount of disk free space is not enough to export the ICE Format: " + driveInfo.Name);
            }

            // 実際の出力
            exporter.Init(false);
            // The real pass reuses totalCount from the estimate, so Init(false) resets only the
            // step counter.
            exporter.Run();
        }
        #endregion


        #region 処理の進捗を表すメソッド群

        /// <summary>
        /// Each call counts as one step in both passes. During estimation the detail set here is
        /// overwritten by the size summary.
        /// </summary>
        public void Progress(string detail)
        {
            DebugWriteLine("[Progress] Detail=" + detail);
            progress.detail = detail;
            progressFunction(progress, 0);
        }

        /// <summary>
        /// The size affects only the estimating pass; the real pass ignores it and only advances
        /// the rate.
        /// </summary>
        public void ProgressFileSize(long fileSize)
        {
            DebugWriteLine("[Progress] FileSize=" + fileSize);
            progressFunction(progress, fileSize);
        }

        /// <summary>
        /// 現在の処理状況を更新するメソッドです
        /// </summary>
        /// <param name="message">表示するメッセージ</param>
        public void ProgressMessage(string message)
        {
            DebugWriteLine("[Progress] Message=" + message);
            // The detail is cleared so a detail line from the previous stage is not shown under
            // the new message.
            progress.message = message;
            progress.detail = "";
            progressFunction(progress, 0);
        }

        #endregion


        void Init(bool isEstimating)
        {
            _IsEstimating = isEstimating;

            // Estimation resets every counter and the progress object. The real pass keeps
            // totalCount and totalFileSize because its rate needs them.
            if (isEstimating)
            {
                count = 0;
                totalCount = 0;
                totalFileSize = 0;

                this.progress = new ICEXProgress();
                // In estimation every step adds one to totalCount. The rate stays 0 because the
                // total is not yet known.
                progressFunction = delegate (ICEXProgress progress, long fileSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    totalCount++;
                    totalFileSize += fileSize;

                    progress.message = "Calculating output file size...";
                    progress.detail = "Total size of generating binary files: " + Util.GetDisplayBytes(totalFileSize);
                    progress.rate = 0;
                    progressChangedCallback(progress);
                };
            }
            else
            {
                count = 0;
                progressFunction = delegate (ICEXProgress progress, long fileSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Works in thousandths to keep the integer division below from truncating to 0
                    // or 1.
                    count += COUNT_NUMERATOR;

                    // count / totalCount is long division, truncated before the multiply. With
                    // totalCount 200, after 50 steps count is 50000, 50000 / 200 = 250, and 250 *
                    // 0.001 = 0.25. With totalCount 300 after one step, 1000 / 300 = 3, giving
                    // 0.003.
                    progress.rate = count / totalCount * COUNT_DENOMINATOR;
                    progressChangedCallback(progress);
                };

            }
        }


        void Run()
        {
            // This step is counted in both passes like every other, so it must stay in the same
            // place in each.
            Progress("Generating ICE Format for " + _AnalysisDataDirectoryPath + " is started.");
            // The reader is initialized again on each pass, so the estimate and the real output
            // read the same state from scratch.
            this.ICMReader.Init();

            // ICE format removes extra parameter. So this variable does not need to duplicate ICEXIndices.
            ICEXIndices currentIndices;

            // The output goes under OutputFolderPath/ICE/SubFolderPrefix.
            string dstPath = Util.MakeFullPath(_Parameter.OutputFolderPath, new string[]{
                "ICE",
                _Parameter.SubFolderPrefix,
            });

            if (!IsEstimating)
            {
                // The returned path replaces dstPath, so everything that follows, including the
                // cleanup in finally, uses the directory that was actually created.
                dstPath = Util.CreatePreferredDirectory(dstPath);

                // The selected projection folder is a sibling of the sub folder under ICE.
                // MakeDataSetElement points its image folder there when this option is set.
                if (_Parameter.ContainsSelectedProjection)
                {
                    Util.CreateDirectory(Util.MakeFullPath(_Parameter.OutputFolderPath, new string[]{
                        "ICE", _Parameter.SelectedProjectionPrefix
                    }));
                }
            }

            Progress("destination: " + Path.GetFileName(dstPath));

            // Stays false if anything below throws, including a cancellation, which triggers the
            // cleanup in finally.
            bool isSuccess = false;
            try
            {
                currentIndices = new ICEXIndices();

                SingleICEXporter exporter = new SingleICEXporter(this);
                // With no timepoint list the file is named "<prefix>DataDirectoryFile". Otherwise
                // the first listed timepoint is appended with four digits, e.g. 7 gives
                // "<prefix>DataDirectoryFile_T0007". First() throws on an empty list.
                if (_Parameter.TargetTimepoints == null)
                {
                    exporter.Run(dstPath,
                        _Parameter.WholePlateFilePrefix + "DataDirectoryFile",
                        _Parameter.ContainsMaskFiles);
                }
                else
                {
                    exporter.Run(dstPath, 
                        _Parameter.WholePlateFilePrefix + "DataDirectoryFile_T" + _Parameter.TargetTimepoints.First().ToString("0000"),
                        _Parameter.ContainsMaskFiles);
                }

                // Drops the writer and its XML tree and forces a collection, so their memory can
                // be reclaimed before the second pass or the return.
                exporter = null;
                GC.Collect();

                isSuccess = true;
            }
            finally
            {
                // Only the real pass deletes anything, since the estimating pass creates no
                // directories. The whole destination tree is removed, and the exception still
                // propagates after the callback reports the cancel.
                if (!isSuccess && !IsEstimating)
                {
                    progress.message = "Canceling ...";
                    progress.detail = "Deleting generated files ...";
                    progress.rate = 0;
                    progressChangedCallback(progress);

                    Directory.Delete(dstPath, true);
                }
            }
            // Reached only on success; it is also counted as a step, so the rate reaches its final
            // value here.
            ProgressMessage("All process has been completed.");
        }



        private void DebugWriteLine(string text)
        {
        }



        #region プロパティ

        /// <summary>
        /// ICE 形式エクスポーターは ICM のデータベースを読み出すためのオブジェクトを返します
        /// </summary>
        public ICMReader ICMReader
        {
            // The writer and the single exporter use this reader for channels, plates, fields,
            // timepoints, regions and feature values.
            get
            {
                return _ICMReader;
            }
        }

        /// <summary>
        /// 大きさを推計するモードの時 true になります。
        /// </summary>
        public bool IsEstimating
        {
            // The writer and the single exporter check this flag before touching the file system.
            get {
                return _IsEstimating;
            }
        }

        #endregion

    }

    /// <summary>
    /// Builds the ICE document through an ICEWriter for either the whole plate or one field. It
    /// sends every step back to the owning exporter for progress counting.
    /// </summary>
    internal class SingleICEXporter
    {
        ICEXporter exporter;
        bool containsBinaryFiles;
        bool containsMaskData;
        bool containsSelectedProjection;

        ICEWriter iceWriter;
        internal SingleICEXporter( ICEXporter exporter)
        {
            this.exporter = exporter;
        }



        internal void Run(string dirPath, string fileName, bool containsMask)
        {
            exporter.ProgressMessage("Generating ICE Format for whole plate");
            // Both Run overloads set this to true before any data set is built, so the binary
            // branch in MakeDataSetElement is taken on these paths.
            this.containsBinaryFiles = true;
            this.containsMaskData = containsMask;

            iceWriter = new ICEWriter(this.exporter);
            // The writer must be initialized before any Generate call. Finish must come last,
            // after all plates and wells are added.
            iceWriter.Init(dirPath, fileName);

            // Channel 一覧を出力する
            iceWriter.GenerateChannelDescriptions(exporter.ICMReader.GetChannels());

            double width, height;
            // The field size in pixels goes into the site map together with the field positions.
            exporter.ICMReader.GetFieldSize_pixel(out width, out height);

            // サイトマップを出力する
            iceWriter.GenerateSitemap_pixel(width, height, exporter.ICMReader.GetFields_pixel());

            // プレートごとに出力を実行
            foreach (var plate in exporter.ICMReader.GetPlates())
            {
                // Each plate tuple carries the plate ID, row count and column count, in that
                // order.
                MakePlateElement(plate.Item1, plate.Item2, plate.Item3);
            }

            iceWriter.Finish();

            exporter.ProgressMessage("ICE Format for whole plate has been generated.");
        }


        /// <summary>
        /// Writes one field into its own folder and file, both named by indices.ToString(). The
        /// folder is created only in the real pass.
        /// </summary>
        internal void Run(string dirPath, ICEXIndices indices,  bool containsMask)
        {

            string rowId = Util.MakeRowID(indices.row);
            string colId = Util.MakeColumnID(indices.col);

            exporter.ProgressMessage(string.Format("Generating ICE Format for field No. {0} of well {1}{2}", indices.fieldIndex, rowId, colId));
            
            this.containsBinaryFiles = true;
            this.containsMaskData = containsMask;

            {

                string la = Util.MakeFullPath(dirPath, new string[] {
                    indices.ToString()
                });

                exporter.Progress("Creating " + la);
                if(!exporter.IsEstimating)
                {
                    Util.CreateDirectory(la);
                }

                iceWriter = new ICEWriter(this.exporter);

                iceWriter.Init(la, indices.ToString());
                
                //  Channel 一覧を出力する
                iceWriter.GenerateChannelDescriptions(exporter.ICMReader.GetChannels());

            }

            var dataSetList = new List<XElement>();

            // One data set element per object table is collected and handed to Finish.
            foreach (var objectTable in exporter.ICMReader.ObjectDataList)
            {
                dataSetList.Add(MakeDataSetElement(objectTable, indices));
            }

            iceWriter.Finish(dataSetList);
            exporter.ProgressMessage("ICE Format for each field has been generated.");
        }


        /// <summary>
        /// プレート要素を出力します。
        /// </summary>
        /// <param name="plateID"></param>
        /// <param name="rows"></param>
        /// <param name="cols"></param>
        void MakePlateElement(int plateID, int rows, int cols)
        {
            // Every target well is written into every plate the reader returns.
            XElement plateElement = iceWriter.GeneratePlate(plateID, rows, cols);

            foreach (var well in exporter.Parameter.TargetWells)
            {
                MakeWellElement(plateElement, plateID, rows, cols, well.Row, well.Column);
            }
        }

        void MakeWellElement(XElement plateElement, int plateID, int rows, int cols, int row, int col)
        {
            XElement wellElement = iceWriter.GenerateWell(plateElement, row, col);

            // One indices object is overwritten for each time point and field, so its values are
            // current only during each MakeDataSetElement call.
            ICEXIndices indices = new ICEXIndices();
            indices.plateID = plateID;
            indices.rows = rows;
            indices.cols = cols;
            indices.row = row;
            indices.col = col;

            // A null timepoint list means every timepoint the reader enumerates. A given list is
            // used as is, in its own order.
            IEnumerable<int> timeRows = null;
            if (exporter.Parameter.TargetTimepoints == null)
            {
                timeRows = exporter.ICMReader.EnumTimePoint();
            }
            else
            {
                timeRows = exporter.Parameter.TargetTimepoints;
            }

            // Time is the outer loop, then field, then object table. For example, 2 timepoints, 3
            // fields and 2 tables give 12 data set elements in one well.
            foreach (int t in timeRows)
            {
                indices.timeIndex = t;

                foreach (var fi in exporter.ICMReader.GetFields_um(row, col))
                {
                    // The tuple holds the field index, X, Y and site ID, copied into the shared
                    // indices in that order.
                    indices.fieldIndex = fi.Item1;
                    indices.x = fi.Item2;
                    indices.y = fi.Item3;
                    indices.siteID = fi.Item4;

                    foreach (var objectTable in exporter.ICMReader.ObjectDataList)
                    {
                        // データセットの要素を作る
                        wellElement.Add(MakeDataSetElement(objectTable, indices));
                    }
                }
            }
        }

        XElement MakeDataSetElement(TableInfo objectTable, ICEXIndices indices)
        {
            string targetImageFolder;
            string dataFolder = "Data";
            // Binary files are referenced relative to a "Data" folder under the writer's ICE
            // directory. The folder is created on first need, and only in the real pass.
            string dataDir = Util.MakeFullPath(iceWriter.ICEDirectoryInfo.FullName, new string[] { dataFolder });

            if (!exporter.IsEstimating && !Directory.Exists(dataDir) )
            { 
                Util.CreateDirectory(dataDir);
            }

            {
                // Feature definitions for this table go into the writer's shared definitions
                // element on every call.
                iceWriter.GenerateGlobalFeatureDefinitions(iceWriter.FeatureDefinitionsElement, objectTable,
                    exporter.ICMReader.GetFeatureColumns(objectTable));
            }

            IList<ObjectData> objectDataList = exporter.ICMReader.GetFeatureValues(objectTable, indices);

            // ObjectData と YRegion の関連付けが容易に求まるようなインタフェースにした
            IEnumerable<Tuple<YRegions, Dictionary<long, YRegion>, string>> regionsList = exporter.ICMReader.EnumRegions(objectTable, indices);

            XElement analysisMaxProjImageElement = null;
            XElement analysisSumProjImageElement = null;
            XElement analysisWholeImageElement = null;

            List<string> fileNames = null;
            if (containsBinaryFiles)
            {
                // "AllData" or "CenterOne" read images from the reader's image folder. Any other
                // mode, including null, uses the projection folder.
                string zMode = exporter.ICMReader.GetZAnalysisMode();
                if(zMode == "AllData" || zMode == "CenterOne" )
                {
                    targetImageFolder = exporter.ICMReader.ImageDirectoryInfo.FullName;
                }
                else
                {
                    targetImageFolder = exporter.ICMReader.ProjectionDirectoryInfo.FullName;
                }

                Action<string> optActSp = delegate (string a) { };
                // A selected projection overrides the image folder with
                // OutputFolderPath/ICE/SelectedProjectionPrefix. Each composite file then triggers
                // MakeSelectedProjection, whose returned size is counted as progress.
                if (exporter.Parameter.ContainsSelectedProjection)
                {
                    targetImageFolder = Util.MakeFullPath(exporter.Parameter.OutputFolderPath, new string[]{
                        "ICE", exporter.Parameter.SelectedProjectionPrefix
                    });

                    optActSp = delegate (string a)
                    {
                        exporter.ProgressFileSize(exporter.Parameter.MakeSelectedProjection(exporter.IsEstimating, targetImageFolder, a));
                    };
                }

                // Without mask data the three image elements and fileNames stay null, and the
                // feature values and data set are built without image references.
                if(containsMaskData)
                {
                    // The image folder is referenced relative to the ICE directory so the output
                    // points to images by relative path.
                    string baseName = Util.GetRelativePath(iceWriter.ICEDirectoryInfo.FullName, targetImageFolder);

                    fileNames = iceWriter.GenerateCompositeImages(objectTable, objectDataList, indices, exporter.ICMReader.EnumAnalysisZ(), regionsList, baseName, dataFolder, containsBinaryFiles,
                            out analysisMaxProjImageElement,
                            out analysisSumProjImageElement,
                            out analysisWholeImageElement, 
                            p => optActSp(p)
                            );
                }
            }

            var assocIds = exporter.ICMReader.GetAssociationIDs(objectTable, indices);

            XElement featureValuesElement = iceWriter.GenerateFeatureValues(
                    objectTable, indices, exporter.ICMReader.GetFeatureColumns(objectTable), objectDataList, assocIds, fileNames,
                    dataFolder, containsBinaryFiles);

            // The object count for the data set comes from the feature value list read above.
            return iceWriter.GenerateDataSet(indices, objectDataList.Count, analysisMaxProjImageElement, analysisSumProjImageElement, analysisWholeImageElement, featureValuesElement);
        }
    }
}
