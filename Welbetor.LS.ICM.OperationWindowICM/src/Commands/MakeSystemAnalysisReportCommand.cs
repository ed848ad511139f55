/*
 * Collects diagnostic files into two ZIP packages in a folder on the desktop, so a system's state
 * can be handed over for analysis. When the command runs, it lists the system log files in a
 * check-list dialog. A background task then turns the checked logs, the settings trees, the
 * calibration tree, matching post-processor logs, a screenshot, an msinfo32 report, minidumps and
 * the newest recording folder into PackContent entries. These entries are written with
 * PackageWriter2, and the output folder is then opened. IsBusy keeps the command disabled while
 * the task runs. PackageWriter is an older writer that stores each PackContent as a compressed
 * package part with a relationship.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.LocalizeResource;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// Command that builds the system analysis report; it can run only while the measurement is
    /// idle, in error or paused, and only when no report is already being built.
    /// </summary>
    public class MakeSystemAnalysisReportCommand : ICommand, ICanExecutUpdate
    {
        /// <summary>
        /// Measurement states in which CanExecute allows the report; any other status, such as a
        /// running measurement, disables it.
        /// </summary>
        List<EMeasurementStatus> ables = new List<EMeasurementStatus>()
        {
            EMeasurementStatus.Idle,
            EMeasurementStatus.Error,
            EMeasurementStatus.Paused
        };


        bool isBusy;
        /// <summary>
        /// Setting this raises CanExecuteChanged, so bound controls grey out as soon as a report
        /// starts and re-enable when it ends.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
            set
            {
                isBusy = value;
                RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Reads the live status from MainViewModel.Current each time it is asked, so the result
        /// changes only when someone calls RaiseCanExecuteChanged.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return ables.Any(stat => stat == MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status) && !IsBusy;
        }
        /// <summary>
        /// Because the event starts with an empty handler, it can be invoked here without a null
        /// check.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Starts with a no-op handler so RaiseCanExecuteChanged never fires on a null delegate.
        /// </summary>
        public event EventHandler CanExecuteChanged = (sender, arg) => { };
        /// <summary>
        /// Hands off to the async ExecuteA, so this returns as soon as the first await is reached
        /// and the dialog has closed.
        /// </summary>
        public void Execute(object parameter)
        {
            ExecuteA(parameter);
        }
        /// <summary>
        /// Maps file extensions (second item) to media types (first item), and lkFiles uses the
        /// first match. For "rtf", "application/rtf" wins because it comes before "text/richtext".
        /// </summary>
        List<Tuple<string, string>> mediatypeExts = new List<Tuple<string, string>>
        {
            new Tuple<string, string>("application/pdf", "pdf"  ),
            new Tuple<string, string>("application/rtf", "rtf"  ),
            new Tuple<string, string>("application/zip", "zip"  ),
            new Tuple<string, string>("image/gif", "gif"  ),
            new Tuple<string, string>("image/jpeg", "jpg"  ),
            new Tuple<string, string>("image/tiff", "tif"  ),
            new Tuple<string, string>("text/html", "html"  ),
            new Tuple<string, string>("text/html", "htm"  ),
            new Tuple<string, string>("text/plain", "txt"  ),
            new Tuple<string, string>("text/richtext", "rtf"  ),
            new Tuple<string, string>("text/xml", "xml"  ),
        };     
        
        /// <summary>
        /// Lists only the direct files of di2 and places each one under path in the package. For
        /// example, "a.JPG" found with path "UserSetting/Sub" becomes "UserSetting/Sub/a.JPG" with
        /// media type "image/jpeg". The query is lazy and is run when lookupDirRec adds it to the
        /// list.
        /// </summary>
        private IEnumerable<PackContent> lkFiles(DirectoryInfo di2, string path)
        {
            return di2.EnumerateFiles().Select(d =>
                {
                    var dest = path + "/" + d.Name;
                    // Compares without case and after removing the leading dot, so ".JPG" and
                    // ".jpg" both match "jpg".
                    var mediaType = mediatypeExts.FirstOrDefault(mt => string.Compare(mt.Item2, d.Extension.TrimStart('.'), true) == 0);
                    // Extensions missing from the table, such as ".log" or ".png", fall back to
                    // "text/xml".
                    var mtstr = mediaType != null ? mediaType.Item1 : "text/xml";
                    return new PackContent() { SourceFileNameAbs = d.FullName, PackageFileNameRelative = dest, MediaTypeName = mtstr };
                });
        }
        /// <summary>
        /// Depth-first walk that appends into the shared list: first the files of di, then each
        /// subfolder whose name does not match the excludeDir regex, with the subfolder name added
        /// to the package path.
        /// </summary>
        private IEnumerable<PackContent> lookupDirRec(DirectoryInfo di, string path, List<PackContent> list, string excludeDir)
        {
            var flist = lkFiles(di, path);
            list.AddRange(flist);
            foreach (var d in di.EnumerateDirectories())
            {
                // An empty or null pattern excludes nothing. Otherwise the regex is tested against
                // the bare folder name at every depth, so "Work" drops any folder whose name
                // contains it, while "^Tool$" drops only a folder named exactly "Tool".
                if (string.IsNullOrEmpty(excludeDir) || !Regex.IsMatch(d.Name, excludeDir))
                {
                    lookupDirRec(d, path + "/" + d.Name, list, excludeDir);
                }
            }
            return list;
        }
        /// <summary>
        /// Entry point for the recursive walk; it gives it a fresh list and returns every file
        /// found under di, each mapped to a path rooted at path.
        /// </summary>
        public IEnumerable<PackContent> lookupDir(DirectoryInfo di, string path, string excludeDir)
        {
            var list = new List<PackContent>();
            return lookupDirRec(di, path, list, excludeDir);
        }

        /// <summary>
        /// UI-thread part: logs the call, lets the user pick log files, then runs collection and
        /// packaging on a worker task. The output folder is opened only if that task finishes
        /// without an exception.
        /// </summary>
        public async void ExecuteA(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog() { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? (object)"").ToString() });

            string appWork = FolderUtil.GetSystemLog();
            var di = new DirectoryInfo(appWork);
            // Newest files come first, so the default selection below favours recent logs.
            var logfiles2 = from d in di.EnumerateFiles("*Log*.txt")
                            where d.Name != "PreviewSnap"
                            orderby d.CreationTime descending
                            select d.Name;

            var checkList = new CheckListViewModel() { AtionText = LocalizeResource.Properties.Resources.MSG_SelectLogFileMSG };
            // cnt starts at 1 and selection needs cnt < 8, so only the first seven files are
            // pre-checked. With ten logs, seven are checked and three are not.
            int cnt = 1;
            const int defcnt = 8;
            foreach (var f in logfiles2)
            {
                bool sel = cnt < defcnt;
                checkList.AddItem(f, sel);
                ++cnt;
            }

            // A false or null dialog result cancels here, before IsBusy is set, so the command
            // stays enabled.
            if (new CheckListWindow()
            {
                Owner = Application.Current.MainWindow,
                DataContext = checkList,
                Title = LocalizeResource.Properties.Resources.MSG_SelectLogFile
            }.ShowDialog().GetValueOrDefault() == false)
                return;

            // Set before the try so that the finally block always clears it again, whether
            // packaging succeeds or throws.
            IsBusy = true;
            //ファイル出力先
            string outputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "CVSysRep");
            try
            {
            // All file and process work runs off the UI thread. An exception inside it surfaces at
            // this await and is handled by the catch below.
            await Task.Run(() =>
            {

                Directory.CreateDirectory(outputFolder);


                var contents = new List<PackContent>();
                // Calibration files are kept apart from the rest because they go into their own
                // "_Calibration" archive.
                var calicontents = new List<PackContent>();

                //SystemInfo
                {
                    // Each checked log name is placed under "SystemLog/" in the package and read
                    // from the system log folder.
                    var itemsToAdd = checkList.SelectableItems
                    .Where(i => i.Checked.GetValueOrDefault())
                    .Select(i =>
                    {
                        var source = Path.Combine(appWork, i.Item);
                        var dest = "SystemLog/" + Path.GetFileName(source);
                        return new PackContent() { SourceFileNameAbs = source, PackageFileNameRelative = dest, MediaTypeName = "text/xml" };
                    });
                    foreach (var itemToAdd in itemsToAdd)
                        contents.Add(itemToAdd);
                }

                var dt = DateTime.Now;
                var dtStr = dt.ToString("yyyyMMddHHmmss");
                // The profile maker receives the list while it holds only the selected system
                // logs. Its ProductID and SerialNumber become part of the archive name, and dtStr
                // is reused there as well.
                var prof = CQ1SystemProfileMaker.MakeCQ1SystemProf(outputFolder, contents, dtStr);




                //UserSettings
                {
                    var userFolder = FolderUtil.GetUserSettingFolder();
                    var di2 = new DirectoryInfo(userFolder);
                    // User settings go under "UserSetting/", leaving out folders whose names
                    // contain "Work" and a folder named exactly "Tool".
                    var itemsToAdd = lookupDir(di2, "UserSetting", "Work|^Tool$");
                    foreach (var itemToAdd in itemsToAdd)
                        contents.Add(itemToAdd);
                }
                //SystemSettings
                {
                    var systemSettingFolder = FolderUtil.GetSystemSettingFolder(true);
                    var di3 = new DirectoryInfo(systemSettingFolder);
                    var itemsToAdd = lookupDir(di3, "SystemSetting", "SystemLog");
                    foreach (var itemToAdd in itemsToAdd)
                        contents.Add(itemToAdd);
                }
                //ShareSettings
                {
                    var shareSettingFolder = FolderUtil.GetCQ1ShareSettingFolder();
                    var di4 = new DirectoryInfo(shareSettingFolder);
                    // The exclusion pattern joins several subfolder names with "|". Any
                    // shared-setting subfolder whose name contains one of them is skipped, except
                    // "Calibration", which is skipped only on an exact match.
                    var itemsToAdd = lookupDir(di4, "ShareSetting", "SystemLog|" + FlatFieldCalibrationStartCommand.SubFolderName + "|" + DarkFrameAcquisitionStartCommand.SubFolderName + "|Temp|" + AffineParameterCalculationStartCommand.SubFolderName + "|^Calibration$|SelfDiagnosis|SimpleDiagnosis");
                    foreach (var itemToAdd in itemsToAdd)
                        contents.Add(itemToAdd);
                }


                //Calibration
                {
                    var calibrationSettingFolder = FolderUtil.GetCalibrationFolder();
                    var di3 = new DirectoryInfo(calibrationSettingFolder);
                    // An empty pattern means the whole calibration tree is taken.
                    var itemsToAdd = lookupDir(di3, "Calibration", "");
                    foreach (var itemToAdd in itemsToAdd)
                        calicontents.Add(itemToAdd);
                }


                // Post-processor logs are optional: any exception here is swallowed so the rest of
                // the report is still built.
                try
                {
                    AddPostProcessLog(contents, checkList);
                }
                catch { }

                {
                    var fileName = "ScreenCapture.png";
                    // The screenshot is written to the user work folder first and then stored at
                    // the package root as "ScreenCapture.png".
                    var screenCaptureFile = Path.Combine(FolderUtil.GetUserWork(), fileName);
                    //画面を取得する
                    SnapScreenCapture(screenCaptureFile);
                    var dest = fileName;
                    contents.Add(new PackContent() { SourceFileNameAbs = screenCaptureFile, PackageFileNameRelative = dest, MediaTypeName = "image/png" });
                }

                {
                    //補助情報
                    var fileName = "msInfo.nfo";
                    var nfoFile = Path.Combine(FolderUtil.GetUserWork(), fileName);
                    // Blocks this worker task until msinfo32 exits, which can take a while on
                    // large systems.
                    MakeMsInfo(nfoFile);
                    var dest = fileName;
                    contents.Add(new PackContent() { SourceFileNameAbs = nfoFile, PackageFileNameRelative = dest, MediaTypeName = "application/octet-stream" });
                }

                {
                    string winDir = null;
                    try
                    {
                        // Only an UnauthorizedAccessException is handled in this block; any other
                        // exception here reaches the outer catch and stops the whole report.
                        winDir = Path.Combine(Environment.GetEnvironmentVariable("windir"), @"minidump");
                        if (Directory.Exists(winDir))
                        {
                            foreach (var file in Directory.GetFiles(winDir, "*.dmp"))
                            {
                                var dest = "MiniDump/" + Path.GetFileName(file);
                                contents.Add(new PackContent()
                                {
                                    SourceFileNameAbs = file,
                                    PackageFileNameRelative = dest,
                                    MediaTypeName = "application/octet-stream"
                                });
                            }
                        }
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        //MiniDumpフォルダのディレクトリ読み取りに失敗。
                        Provider.Current.WriteLog(new HandledException() { Information = "UnauthorizedAccessException to MiniDump Folder", InnerException = ex });
                    }
                }

                {
                    //REC ファイル群  
                    try
                    {
                        var di7 = new DirectoryInfo(AppModel.CurrentInstance.Experiment.ExperimentFolderPath);
                        // Recording folders are those whose names match "^[0-9]*T[0-9]*_", such as
                        // "12T34_run". Because the digit runs may be empty, "T_x" matches too. The
                        // two preview folders are left out, and the rest are sorted oldest first.
                        var recList = from d in di7.EnumerateDirectories().AsParallel().Where(d => d.Name != "PreviewSnap" && d.Name != "Preview" && Regex.IsMatch(d.Name, "^[0-9]*T[0-9]*_")) orderby d.CreationTime select d;
                        if (recList.Count() > 0)
                        {
                            // Last after the ascending sort is the most recently created recording
                            // folder, and only that one is packaged.
                            var li = recList.Last();
                            var recDir = li.FullName;
                            var destFilesRec = from a in Directory.EnumerateFiles(recDir, "*.*") select a;
                            foreach (var f in destFilesRec)
                            {
                                var relDest = "Rec/" + li.Name + "/" + Path.GetFileName(f);
                                contents.Add(new PackContent()
                                {
                                    SourceFileNameAbs = f,
                                    PackageFileNameRelative = relDest,
                                    MediaTypeName = "text/xml"
                                });
                            }

                            // Only the top level of the recording folder and of its "Log"
                            // subfolder are taken; deeper folders are not walked.
                            var recLogDir = Path.Combine(recDir, "Log");
                            if (Directory.Exists(recLogDir))
                            {
                                var destRecLogFilesRec = from a in Directory.EnumerateFiles(recLogDir, "*.*") select a;
                                foreach (var f in destRecLogFilesRec)
                                {
                                    var relDest = "Rec/" + li.Name + "/" + "Log/" + Path.GetFileName(f);
                                    contents.Add(new PackContent()
                                    {
                                        SourceFileNameAbs = f,
                                        PackageFileNameRelative = relDest,
                                        MediaTypeName = "text/plain"
                                    });
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        Provider.Current.WriteLog(new HandledException() { Information = "Exception to get REC Folder", InnerException = ex });
                    }
                }
                // The archive name is the prefix, product ID, serial number and a 14-digit
                // timestamp, joined by underscores.
                var outFile = "CVSysRep" + "_" + prof.ProductID + "_" + prof.SerialNumber + "_" + dtStr;
                PackageWriter2.CreatePackage(outputFolder + Path.DirectorySeparatorChar + outFile + ".zip", contents.ToArray());
                // The calibration archive shares the base name with "_Calibration" appended and is
                // written even when calicontents is empty.
                PackageWriter2.CreatePackage(outputFolder + Path.DirectorySeparatorChar + outFile + "_Calibration.zip", calicontents.ToArray());


            });
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the return skips opening the output folder,
                // although finally still clears IsBusy.
                Provider.Current.WriteLog(new HandledException() { Information = "Exception to make system analysis report", InnerException = ex });
                return;
            }
            finally
            {
            // Re-enables the command through RaiseCanExecuteChanged on both the success and the
            // failure path.
            IsBusy = false;
            }

            //フォルダを開く

            ExplorerLauncher.Launch(outputFolder);
        }

        /// <summary>
        /// Captures only the primary screen, copying from screen coordinate (0,0) into a bitmap of
        /// the primary screen's size, and saves it as PNG to fileName.
        /// </summary>
        public static void SnapScreenCapture(string fileName)
        {
            // Determine the screen area to acquire.
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height);

            using (var graphics = System.Drawing.Graphics.FromImage(bmp))
            {
                // Source and destination origins are both (0,0), so the bitmap receives the
                // top-left area of the desktop, the size of the primary screen.
                graphics.CopyFromScreen(new System.Drawing.Point(0, 0), new System.Drawing.Point(0, 0), bmp.Size);

                bmp.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// Runs msinfo32 with "/nfo" and the quoted target path. The working directory is set to
        /// that path's folder. The caller waits until the process exits, so the file is complete
        /// before it is packaged.
        /// </summary>
        public static void MakeMsInfo(string dir)
        {
            // The shell is not used and no window is created, so the tool runs hidden from the
            // user.
            var p = new System.Diagnostics.Process
            {
                EnableRaisingEvents = true,
                StartInfo =
                {
                    UseShellExecute = false,
                    FileName = @"msinfo32.exe",
                    CreateNoWindow = true,
                    Arguments = "/nfo \"" + dir + "\"",
                    WorkingDirectory = System.IO.Path.GetDirectoryName(dir)
                }
            };

            //コードで実行する場合
            p.Start();
            //プロセス終了まで待機する
            p.WaitForExit();
            //プロセスを閉じる
            p.Close();
        }

        /// <summary>
        /// Finds post-processor logs that match the user's selection: each checked log name has
        /// "System" removed and is looked up in the post-processor log folder. For example,
        /// "SystemLog_1.txt" is searched as "Log_1.txt". Only files that exist are added, under
        /// "CVPostProcessorLog/".
        /// </summary>
        private void AddPostProcessLog(List<PackContent> contents, CheckListViewModel checkList)
        {
            var workFolder = FolderUtil.GetCVPostProcessSystemLogFolder(false);
            if (!Directory.Exists(workFolder))
            {
                return;
            }
            var itemsToAdd = checkList.SelectableItems
                .Where(i => i.Checked.GetValueOrDefault())
                .Select(i =>
                {
                    // Replace removes every occurrence of "System" in the name, not only a leading
                    // one.
                    var item = i.Item.Replace(@"System", "");
                    var source = Path.Combine(workFolder, item);
                    return source;
                }).Where(fileNameSource => File.Exists(fileNameSource))
                .Select(fileNameSource =>
                {
                    var destFileNameRel = "CVPostProcessorLog/" + Path.GetFileName(fileNameSource);
                    return new PackContent()
                    {
                        SourceFileNameAbs = fileNameSource,
                        PackageFileNameRelative = destFileNameRel,
                        MediaTypeName = "text/plain"
                    };
                });
            foreach (var itemToAdd in itemsToAdd)
                contents.Add(itemToAdd);
        }
    }

    /// <summary>
    /// One file to store: where it is read from, where it sits inside the package and the media
    /// type it is stored with.
    /// </summary>
    public class PackContent
    {
        /// <summary>
        ///格納するソースファイルの絶対パス
        /// </summary>
        public string SourceFileNameAbs { get; set; }

        /// <summary>
        ///生成されるファイル内での格納先の相対パス
        /// </summary>
        public string PackageFileNameRelative { get; set; }

        /// <summary>
        ///ファイルのMediaType
        ///  application/pdf
        ///  application/rtf
        ///  application/zip
        ///  image/gif
        ///  image/jpeg
        ///  image/tiff
        ///  text/html
        ///  text/plain
        ///  text/richtext
        ///  text/xml
        /// </summary>
        public string MediaTypeName { get; set; }
    }

    /// <summary>
    /// .Net4.0以前で使えるライブラリ。4.5以降はPackageWriter2を使用してください。
    /// </summary>
    [Obsolete(".Net4.0以前で使えるライブラリ。4.5以降はPackageWriter2を使用してください。")]
    public class PackageWriter
    {
        /// <summary>
        /// Relationship type given to every part this writer stores successfully.
        /// </summary>
        private const string PackageRelationshipType = "http://schemas.example/opc/2010/CV1000/document";

        /// <summary>
        /// Creates a ZIP package based on the specified input and output file names.  
        /// </summary>
        /// <param name="packageName">The file name of the package to be created.</param>
        /// <param name="fileInfos">ZIP item to be created.</param>
        public static void CreatePackage(string packageName, params PackContent[] fileInfos)
        {
            try
            {
                // Create the Package
                // (If the package file already exists, FileMode.Create will replace it.
                // To add parts to an existing package, use FileMode.Open instead.
                // Note that you can't change an existing part's CompressionOption attribute;
                // if you add a new part to an existing package, the option you specify in
                // your call to CreatePart will apply only to the one part,
                // not to the whole package.
                using (var package = Package.Open(packageName, FileMode.Create))
                {

                    //ファイル格納
                    foreach (PackContent fileInfo in fileInfos)
                    {
                        Uri packagePartUri;
                        try
                        {
                            // "#" is escaped to "%23" so it is not read as a URI fragment. For
                            // example, "Rec/x/a#1.bin" becomes the part "Rec/x/a%231.bin". Names
                            // that still fail are logged and skipped.
                            packagePartUri = PackUriHelper.CreatePartUri(new Uri(fileInfo.PackageFileNameRelative.Replace("#", "%23"), UriKind.Relative));
                        }
                        catch (ArgumentException ex)
                        {
                            //RESキャプチャファイルの＃ファイル名が該当する ＃はフロント扱いでＵＲＩ＃＃＃raw.binと解釈されてしまう。　ファイル名を置き換える等の処置を行うことで回避できる。
                            Provider.Current.WriteLog(new HandledException() { Information = "PackUriHelper.CreatePartUri throw ArgumentException :" + fileInfo.PackageFileNameRelative, InnerException = ex });
                            continue;
                        }
                        catch (Exception ex)
                        {
                            Provider.Current.WriteLog(new HandledException() { Information = "PackUriHelper.CreatePartUri throw Exception :" + fileInfo.PackageFileNameRelative, InnerException = ex });
                            continue;
                        }

                        // Add a Package Part
                        PackagePart packagePart;
                        try
                        {
                            // Parts are created with maximum compression. A second entry with the
                            // same relative path fails here and is skipped.
                            packagePart = package.CreatePart(packagePartUri, fileInfo.MediaTypeName, CompressionOption.Maximum);
                        }
                        catch (Exception ex)
                        {
                            Provider.Current.WriteLog(new HandledException() { Information = " Package.CreatePart throw Exception :" + fileInfo.PackageFileNameRelative, InnerException = ex });
                            continue;
                        }

                        try
                        {
                            // FileShare.ReadWrite lets files still open for writing elsewhere,
                            // such as active logs, be read.
                            using (FileStream fileStream = new FileStream(fileInfo.SourceFileNameAbs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                // The part already exists at this point, so if reading the source
                                // fails, the part stays in the package without its relationship
                                // and may be empty or partial.
                                CopyStream(fileStream, packagePart.GetStream());
                            }
                            // Add a Package Relationship to the Package Part
                            package.CreateRelationship(packagePart.Uri, TargetMode.Internal, PackageRelationshipType);
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            Provider.Current.WriteLog(new HandledException() { Information = "UnauthorizedAccessException on " + fileInfo.PackageFileNameRelative, InnerException = ex });
                        }
                        catch (System.IO.FileNotFoundException ex)
                        {
                            Provider.Current.WriteLog(new HandledException() { Information = "UnauthorizedAccessException on " + fileInfo.PackageFileNameRelative, InnerException = ex });
                        }
                        catch (Exception ex)
                        {
                            Provider.Current.WriteLog(new HandledException() { Information = "Exception on " + fileInfo.PackageFileNameRelative, InnerException = ex });
                        }
                        // Note: By convention, domain- or vendor-specific relationship types should be
                        // documented by their owners for the benefit of implementers.
                    } //foreach
                } //using
            } //try
            catch (Exception ex)
            {
                // Failure to create or write the package file is only logged; the caller gets no
                // exception and no result.
                Provider.Current.WriteLog(new HandledException() { Information = "Package.Open(  throw Exception :" + packageName, InnerException = ex });
            }
        }

        /// <summary> 
        /// Copies data from a source stream to a target stream.  
        /// </summary> 
        /// <param name="source">The source stream to copy from.</param> 
        /// <param name="target">The destination stream to copy to.</param> 
        private static void CopyStream(Stream source, Stream target)
        {
            // Copies in 4096-byte chunks.
            const int bufSize = 0x1000;
            byte[] buf = new byte[bufSize];
            int bytesRead = 0;
            // Read returns 0 only at end of stream. A short final read writes just bytesRead
            // bytes, so nothing past the real data is copied.
            while ((bytesRead = source.Read(buf, 0, bufSize)) > 0)
                target.Write(buf, 0, bytesRead);
        }
    }

}
