/*
 * Builds a system analysis report when no measurement is running. ExecuteA lists the system log
 * files, newest first, in a check-list dialog. If the user confirms, it gathers files on a
 * background task: the chosen logs, the user, system and shared setting folders, matching
 * post-processor logs, a fresh screenshot, msinfo32 output, Windows minidumps and the newest
 * record folder of the current experiment. The calibration folder goes into a second list. Each
 * list is written as its own zip through PackageWriter2 into a "CVSysRep" folder on the desktop,
 * and that folder is then opened in Explorer. The PackContent lists are shared only within one run
 * and passed to the helper methods in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows;
using System.Text.RegularExpressions;

using System.Threading.Tasks;

using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using ServiceCommunication;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.ActivationView.Views;

using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    public class MakeSystemAnalysisReportCommand : ICommand, ICanExecutUpdate
    {
        #region 実行可能状態判定

        /// <summary>
        /// Statuses in which the command is enabled. Any measurement status not listed here, such
        /// as an active measurement, disables it.
        /// </summary>
        private List<EMeasurementStatus> ables = new List<EMeasurementStatus>()
                {
                    EMeasurementStatus.MeasurementError,
                    EMeasurementStatus.UnMeasuring,
                    EMeasurementStatus.MeasurementAborted,
                    EMeasurementStatus.MeasurementCompleted,
                    EMeasurementStatus.MeasurementStopped,
                };

        // 初期実装：'非測定中'なら実行(ICommand実装)
        public bool CanExecute(object parameter)
        {
            // Reads the live status each time it is asked, so the UI only refreshes when
            // RaiseCanExecuteChanged is called after a status change.
            return ables.Any(stat => stat == MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status);
        }

        /// <summary>
        /// Invokes the event directly. The empty handler it is initialised with keeps the delegate
        /// from being null.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            #region ICanExecuteUpdate 用コード

            // 実行可能可否変更通知のイベント発生。
            CanExecuteChanged(this, EventArgs.Empty);

            #endregion
        }

        #endregion

        #region 実行主処理

        /// <summary>
        /// ExecuteA is async void, so Execute returns at its first await, while the archive work is
        /// still running on the background task.
        /// </summary>
        public void Execute(object parameter)
        {
            ExecuteA(parameter);
        }

        /// <summary>
        /// Pairs of media type and extension without the leading dot. "rtf" appears twice and
        /// "text/html" twice.
        /// </summary>
        private List<Tuple<string, string>> mediatypeExts = new List<Tuple<string, string>>()
                {
                    new Tuple<string, string>("application/pdf", "pdf"),
                    new Tuple<string, string>("application/rtf", "rtf"),
                    new Tuple<string, string>("application/zip", "zip"),
                    new Tuple<string, string>("image/gif", "gif"),
                    new Tuple<string, string>("image/jpeg", "jpg"),
                    new Tuple<string, string>("image/tiff", "tif"),
                    new Tuple<string, string>("text/html", "html"),
                    new Tuple<string, string>("text/html", "htm"),
                    new Tuple<string, string>("text/plain", "txt"),
                    new Tuple<string, string>("text/richtext", "rtf"),
                    new Tuple<string, string>("text/xml", "xml"),
                };

        /// <summary>
        /// Maps the files directly in di2 (not its subfolders) to package entries named path + "/"
        /// + file name. The media type is the first item of the pair whose second item matches
        /// FileInfo.Extension, ignoring case, with "text/xml" when nothing matches. The Select is
        /// deferred and only runs when the caller enumerates it.
        /// </summary>
        private IEnumerable<PackContent> lkFiles(DirectoryInfo di2, string path)
        {
            return di2.EnumerateFiles().Select(d =>
            {
                string p2 = path + "/" + d.Name;
                var mt = mediatypeExts.SingleOrDefault(mt2 => String.Compare(mt2.Item2, d.Extension, true) == 0);
                string name = (mt != null ? mt.Item1 : "text/xml");
                return new PackContent { SourceFileNameAbs = d.FullName, PackageFileNameRelative = p2, MediaTypeName = name };
            });
        }
        /// <summary>
        /// Depth-first walk that appends into the shared list: the files of a folder are added
        /// before those of its subfolders. The list passed in is the same one returned.
        /// </summary>
        private IEnumerable<PackContent> lookupDirRec(DirectoryInfo di, string path, List<PackContent> list, string excludeDir)
        {
            var contents = lkFiles(di, path);
            list.AddRange(contents);

            foreach (var dir in di.EnumerateDirectories())
            {
                // excludeDir is a regular expression tested against each subfolder's name only, at
                // every depth, and a match skips that whole subtree. For example, @"Work|^Tool$"
                // skips "Work" and "UserWork", because "Work" is unanchored, and skips "Tool" but
                // not "Tools". A null or empty pattern excludes nothing.
                if (String.IsNullOrEmpty(excludeDir) || Regex.IsMatch(dir.Name, excludeDir) == false)
                {
                    lookupDirRec(dir, path + "/" + dir.Name, list, excludeDir);
                }
            }
            return list;
        }

        /// <summary>
        /// Entry point for the walk. It starts a fresh list, so separate calls never share entries.
        /// </summary>
        public IEnumerable<PackContent> lookupDir(DirectoryInfo di, string path, string excludeDir)
        {
            List<PackContent> list = new List<PackContent>();

            return lookupDirRec(di, path, list, excludeDir);
        }

        /// <summary>
        /// Every step after the dialog runs inside one Task.Run. An exception there that is not
        /// handled locally ends the whole run at the catch below, so no archive is written and the
        /// folder is not opened.
        /// </summary>
        public async void ExecuteA(object parameter)
        {
            FrameWorkService.Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = "Execute()",
                Information = (parameter ?? "").ToString()
            });
            string appWork = FolderUtil.GetSystemLog();
            DirectoryInfo di0 = new DirectoryInfo(appWork);
            // Deferred query that is enumerated once, by the loop below. Newest creation time
            // comes first.
            var li = di0.EnumerateFiles("*Log*.txt").Where(d => d.Name != "PreviewSnap").OrderByDescending(d => d.CreationTime).Select(d => d.Name);

            CheckListViewModel cv0 = new CheckListViewModel { AtionText = "Select log files to contain the report (.zip):" };

            // count starts at 1 and items are checked while count < 8, so the seven newest logs
            // are preselected and the rest are listed unchecked.
            int count = 1;
            int max = 8;
            foreach (var fileName in li)
            {
                cv0.AddItem(fileName, count < max);
                count++;
            }

            CheckListWindow cw0 = new CheckListWindow()
            {
                Owner = System.Windows.Application.Current.MainWindow,
                DataContext = cv0,
                Title = "System Analysis Report",
            };
            // ShowDialog returns null or false when the dialog is cancelled, and then nothing is
            // collected.
            Nullable<bool> dr0 = cw0.ShowDialog();
            if (dr0 == true)
            {

                // Fixed output folder. CreateDirectory below does nothing if it already exists,
                // and archives from earlier runs remain because each zip name carries its own
                // timestamp.
                string outputFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "CVSysRep");
                try
                {
                // The cast to Action picks the Task.Run overload for a void lambda, so the await
                // only waits for completion.
                await Task.Run((Action)(() =>
                {
                    System.IO.Directory.CreateDirectory(outputFolder);
                    List<PackContent> packContents = new List<PackContent>();
                    List<PackContent> calContents = new List<PackContent>();

                    foreach (var item in cv0.SelectableItems.Where((CheckItem i) => { return i.Checked == true; } ))
                    {
                        string lgfile = Path.Combine(appWork, item.Item);
                        // Chosen system logs go under "SystemLog/" in the package, keeping their
                        // file names.
                        string rfilepath = "SystemLog/" + Path.GetFileName(lgfile);
                        packContents.Add(new PackContent { SourceFileNameAbs = lgfile, PackageFileNameRelative = rfilepath, MediaTypeName = "text/xml" });
                    }
                    var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                    // The 14-digit timestamp is computed once and used in the profile call and in
                    // both archive names. The profile is made after the logs are listed but before
                    // the setting folders are added, and its ProductID and SerialNumber name the
                    // archives.
                    CQ1SystemProf c1prof = Welbetor.LS.ICM.OperationWindowICM.Commands.CQ1SystemProfileMaker.MakeCQ1SystemProf(outputFolder, packContents, timestamp );

                    {
                        DirectoryInfo di = new DirectoryInfo(FolderUtil.GetUserSettingFolder());
                        // User settings are packed under "UserSetting", leaving out any folder
                        // whose name contains "Work" and any named exactly "Tool".
                        var files = lookupDir(di, "UserSetting", @"Work|^Tool$");
                        foreach (var p in files)
                        {
                            packContents.Add(p);
                        }
                    }
                    {
                        DirectoryInfo di2 = new DirectoryInfo(FolderUtil.GetSystemSettingFolder(true));
                        // The system setting folder is packed under "SystemSetting", leaving out
                        // any subfolder whose name contains "SystemLog".
                        var files = lookupDir(di2, "SystemSetting", @"SystemLog");
                        foreach (var p2 in files)
                        {
                            packContents.Add(p2);
                        }
                    }

                    {
                        DirectoryInfo di2 = new DirectoryInfo(FolderUtil.GetCQ1ShareSettingFolder());
                        // Leaves out system logs, the three calibration commands' sub-folders and
                        // any folder named exactly "Calibration". The names are joined into one
                        // alternation, so each one matches anywhere in a folder name unless it is
                        // anchored.
                        var excludeDirs = @"SystemLog" + "|" + FlatFieldCalibrationStartCommand.SubFolderName
                                                      + "|" + DarkFrameAcquisitionStartCommand.SubFolderName
                                                      + "|" + AffineParameterCalculationStartCommand.SubFolderName + "|^Calibration$";
                        var files = lookupDir(di2, "ShareSetting", excludeDirs);
                        foreach (var p2 in files)
                        {
                            packContents.Add(p2);
                        }
                    }

                    {
                        DirectoryInfo di3 = new DirectoryInfo(FolderUtil.GetCalibrationFolder());
                        // With an empty pattern the whole calibration folder is taken. It goes
                        // into calContents so it becomes the separate "_Calibration.zip".
                        var files = lookupDir(di3, "Calibration", "");
                        foreach (var p3 in files)
                        {
                            calContents.Add(p3);
                        }
                    }

                    try
                    {
                        // Post-processor logs are optional: any exception here is swallowed so the
                        // report still gets built.
                        AddPostProcessLog(packContents, cv0);
                    }
                    catch
                    {
                        ;
                    }

                    {
                        //screen shot
                        var fs = "ScreenCapture.png";
                        var si = System.IO.Path.Combine(FolderUtil.GetUserWork(), fs);
                        // Unlike the steps around it, the screenshot and msinfo steps have no
                        // local handler. A failure in either ends the run at the outer catch.
                        SnapScreenCapture(si);
                        var rel = fs;
                        packContents.Add(new PackContent { SourceFileNameAbs = si, PackageFileNameRelative = rel, MediaTypeName = "image/png" });
                    }

                    {
                        //get system information from msinfo32
                        var fs = "msInfo.nfo";
                        var si = System.IO.Path.Combine(FolderUtil.GetUserWork(), fs);
                        // Blocks this background thread until msinfo32 exits, which can take a
                        // while. The .nfo is then added at the package root.
                        MakeMsInfo(si);
                        var rel = fs;
                        packContents.Add(new PackContent { SourceFileNameAbs = si, PackageFileNameRelative = rel, MediaTypeName = "application/octet-stream" });
                    }

                    try
                    {
                        // Crash dumps from %windir%\minidump are added under "MiniDump/" when the
                        // folder exists. Only access denial is handled here, and other exceptions
                        // reach the outer handler.
                        var sfcdir = System.IO.Path.Combine(Environment.GetEnvironmentVariable("windir"), "minidump");
                        if (Directory.Exists(sfcdir))
                        {
                            foreach (var sfcfn in Directory.GetFiles(sfcdir, "*.dmp"))
                            {
                                string rel = "MiniDump/" + Path.GetFileName(sfcfn);
                                packContents.Add(new PackContent { SourceFileNameAbs = sfcfn, PackageFileNameRelative = rel, MediaTypeName = "application/octet-stream" });
                            }
                        }
                    }
                    catch (UnauthorizedAccessException ua)
                    {
                        
                        Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(
                            new Welbetor.LS.ICM.FrameWorkService.HandledException()
                            {
                                Information = "UnauthorizedAccessException to MiniDump Folder"
                                ,
                                InnerException = ua
                            }
                            );
                    }

                    {

                        {
                            // Record folder

                            try
                            {

                                DirectoryInfo recdi = new DirectoryInfo(AppModel.CurrentInstance.Experiment.ExperimentFolderPath);

                                // Record folders are the experiment's subfolders whose names start
                                // with digits, "T", digits and "_", for example "123T456_x".
                                // Ordering by creation time makes Last() the most recently created
                                // one.
                                var latestDir = recdi.EnumerateDirectories().AsParallel().Where(d =>
                                {
                                    return d.Name != "PreviewSnap" && d.Name != "Preview" && Regex.IsMatch(d.Name, @"^[0-9]*T[0-9]*_");
                                }
                                ).OrderBy(d => d.CreationTime);
                                if (latestDir.Count() > 0)
                                {
                                    // Only the newest record folder is packed. Its top-level files
                                    // go under "Rec/<name>/" and its "Log" subfolder under
                                    // "Rec/<name>/Log/". Deeper folders are not included.
                                    var dir = latestDir.Last();
                                    var recDir = dir.FullName;
                                    var reslist = Directory.EnumerateFiles(recDir, "*.*").Select(a => a);
                                    // record file list
                                    foreach (var fn in reslist)
                                    {
                                        string rel = "Rec/" + dir.Name + "/" + Path.GetFileName(fn);
                                        packContents.Add(new PackContent { SourceFileNameAbs = fn, PackageFileNameRelative = rel, MediaTypeName = "text/xml" });
                                    }

                                    // log file
                                    var reclog = Path.Combine(recDir, "Log");

                                    // The Log subfolder is optional, and its absence adds nothing.
                                    if (Directory.Exists(reclog))
                                    {
                                        var logfilelist = Directory.EnumerateFiles(reclog, "*.*").Select(a => a);
                                        foreach (var fn in logfilelist)
                                        {
                                            string rel = ("Rec/" + dir.Name + "/Log/" + Path.GetFileName(fn));
                                            packContents.Add(new PackContent { SourceFileNameAbs = fn, PackageFileNameRelative = rel, MediaTypeName = "text/plain" });
                                        }
                                    }
                                }
                            }
                            catch (Exception e0)
                            {
                                Welbetor.LS.ICM.FrameWorkService.Provider.Current.WriteLog(
                                    new Welbetor.LS.ICM.FrameWorkService.HandledException()
                                    {
                                        Information = "Exception to get REC Folder"
                                      ,
                                        InnerException = e0
                                    }
                                    );
                            }

                        }


                    }
                    //アーカイブの生成

                    //アーカイブの生成

                    string zipName1 = "CVSysRep_" + c1prof.ProductID + "_" + c1prof.SerialNumber + "_" + timestamp;
                    // Per-entry failures are handled inside the writer, so the main archive is
                    // still written when some collected paths, such as a locked log, cannot be
                    // read.
                    PackageWriter2.CreatePackage(outputFolder + System.IO.Path.DirectorySeparatorChar.ToString() + zipName1 + ".zip", packContents.ToArray());
                    // Written on every run, even when the calibration folder yields no files.
                    PackageWriter2.CreatePackage(outputFolder + System.IO.Path.DirectorySeparatorChar.ToString() + zipName1 + "_Calibration.zip", calContents.ToArray());
                    
                }
                )
                );
                }
                catch (Exception ex)
                {
                    // Returning here skips opening the output folder, so Explorer only appears
                    // after both archives were attempted without an unhandled error.
                    FrameWorkService.Provider.Current.WriteLog(new HandledException() { Information = "Exception to make system analysis report", InnerException = ex });
                    return;
                }
                // Runs back on the calling context after the await, once the background work has
                // finished.
                Welbetor.LS.ICM.Util.ExplorerLauncher.Launch(outputFolder);
            }
        }

        /// <summary>
        /// Captures a bitmap the size of the primary screen, copied from screen coordinate (0, 0),
        /// and saves it as PNG at fileName, replacing any existing file.
        /// </summary>
        public static void SnapScreenCapture(string fileName)
        {
            var bmp = new Bitmap(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
            using (var graphics = Graphics.FromImage(bmp))
            {
                graphics.CopyFromScreen(new System.Drawing.Point(0, 0), new System.Drawing.Point(0, 0), bmp.Size);
                bmp.Save(fileName, ImageFormat.Png);
            }
        }

        /// <summary>
        /// dir is the full path of the .nfo file to create. The path is quoted in the arguments so
        /// spaces survive, and the working directory is the file's folder.
        /// </summary>
        public static void MakeMsInfo(string dir)
        {
            var proc = new System.Diagnostics.Process
            {
                EnableRaisingEvents = true,
                StartInfo =
            {
                UseShellExecute = false,
                FileName = "msinfo32.exe",
                CreateNoWindow = true,
                Arguments = "/nfo \"" + dir + "\"",
                WorkingDirectory = Path.GetDirectoryName(dir)
            }
            };

            proc.Start();
            // Waits with no timeout. Close only releases the process handle once msinfo32 has
            // finished.
            proc.WaitForExit();
            proc.Close();
        }

        /// <summary>
        /// Looks in the post-processor's system log folder for a companion of each checked log and
        /// returns at once if that folder does not exist.
        /// </summary>
        private void AddPostProcessLog(List<PackContent> contents, CheckListViewModel checkList)
        {
            string postprocSyslogFolder = FolderUtil.GetCVPostProcessSystemLogFolder(false);
            if (!Directory.Exists(postprocSyslogFolder))
            {
                return;
            }


            foreach (var item in checkList.SelectableItems.Where((CheckItem i) => { return i.Checked == true; }))
            {
                // Every "System" substring is removed from the name, so "SystemLog_1.txt" is
                // looked up as "Log_1.txt". Checked names with no such file add nothing.
                string tag0 = item.Item.Replace("System", "");
                string postprocSyslogFile = System.IO.Path.Combine(postprocSyslogFolder, tag0);


                if (File.Exists(postprocSyslogFile))
                {
                    string rpath = "CVPostProcessorLog/" + Path.GetFileName(postprocSyslogFile);
                    contents.Add(new PackContent { SourceFileNameAbs = postprocSyslogFile, PackageFileNameRelative = rpath, MediaTypeName = "text/plain" });
                }
            }
        }

        #endregion 実行主処理

        #region Z剤変更イベント

        /// <summary>
        /// The empty initial handler lets RaiseCanExecuteChanged invoke the event without a null
        /// check.
        /// </summary>
        public event EventHandler CanExecuteChanged = (sender, arg) => { };      // ICommandの要件実装

        #endregion
    }

}
