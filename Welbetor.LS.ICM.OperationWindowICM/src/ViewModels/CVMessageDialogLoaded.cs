/*
 * A trigger action run from a CVMessageDialog view's routed event. It shows the log-output button
 * only for warning and error levels and, for those, builds a diagnostic bundle in vm.USER_WORK on
 * a background task. CreateOutput writes a trace entry, saves a main-screen capture and writes the
 * alarm fields as tagged text. It then regenerates the system profile and copies a byte-limited
 * slice of the system log, together with the previous or next day's log where present, into a
 * working file. On success it enables btnOutputLog through the dialog's dispatcher; on failure it
 * logs the exception and returns without enabling the button.
 */
using Microsoft.Xaml.Behaviors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    internal class CVMessageDialogLoaded : TriggerAction<FrameworkElement>
    {
        private CVMessageDialog md;
        private CVMessageDialogViewModel vm;
        private AlarmBase alarmBase;

        /// <summary>
        /// Sets md, vm and alarmBase, which CreateOutput reads, so Invoke has to run first. The
        /// parameter must be a RoutedEventArgs whose OriginalSource has a CVMessageDialog as its
        /// DataContext.
        /// </summary>
        protected async override void Invoke(object parameter)
        {
            var routedEventArgs = parameter as RoutedEventArgs;
            var frameworkElement = routedEventArgs.OriginalSource as FrameworkElement;
            md = frameworkElement.DataContext as CVMessageDialog;
            vm = md.ViewModel;
            alarmBase = (md.Tag as AlarmBase);

            switch (md.worningLevel)
            {
                case CVMessageDialog.Level.Information:
                case CVMessageDialog.Level.Question:
                case CVMessageDialog.Level.FileCopy:
                case CVMessageDialog.Level.FolderDeleting:
                    md.btnOutputLog.Visibility = Visibility.Hidden;
                    break;
                case CVMessageDialog.Level.Worning:
                case CVMessageDialog.Level.Error:
                    md.btnOutputLog.Visibility = Visibility.Visible;
                    break;
                default:
                    break;
            }

            // Only the warning and error levels go on to build output; every other level stops
            // here.
            if(!(md.worningLevel == CVMessageDialog.Level.Worning) && !(md.worningLevel ==CVMessageDialog.Level.Error))
            {
                return;
            }

            // Runs on the default scheduler, which is the thread pool, so the file work stays off
            // the UI thread; this is why CreateOutput uses the dispatcher to touch the button.
            await System.Threading.Tasks.Task.Factory.StartNew(() =>
             {
                 CreateOutput();
             },
             System.Threading.CancellationToken.None,
             System.Threading.Tasks.TaskCreationOptions.None,
             System.Threading.Tasks.TaskScheduler.Default);
        }

        /// <summary>
        /// fs, FSCurrent and FSOther are tracked separately so that the finally block can close
        /// whatever was opened; fs can be the same object as FSCurrent or FSOther.
        /// </summary>
        internal void CreateOutput()
        {
            FileStream fs = null;

            FileStream FSCurrent = null; FileStream FSOther = null;

            try
            {
                Provider.Current.WriteLog(new TraceLog()
                {
                    ClassName = typeof(CVMessageDialogViewModel).ToString(),
                    MethodName = "CreateOutput()",
                    Information = alarmBase.Title
                });

                //出力ファイルデータの用意

                //メイン画面のスクリーンショット採取
                string fileName = vm.SCREENSHOT_FILEPREFIX + vm.MAIN_SCREEN_PNG;
                MakeSystemAnalysisReportCommand.SnapScreenCapture(Path.Combine(vm.USER_WORK, fileName));

                //アラームデータ
                 using (var wf = new StreamWriter(Path.Combine(vm.USER_WORK,
                        vm.OUTPUTLOG_FILEPREFIX + vm.ALARM_CONTENT_TXT), false, Encoding.UTF8))
                {
                    // Each field becomes a tag line, so Code 12 is written as "<Code>12</Code>"
                    // followed by a newline.
                    string xmlText = "<{0}>{1}</{0}>" + Environment.NewLine;

                    wf?.WriteLine(string.Format(xmlText, "Occurred", alarmBase.Occurred.ToString(FrameWorkService.CV1000DateFormat.DateTimeFormat)) +
                        string.Format(xmlText, "Code", alarmBase.Info.Code.ToString()) +
                        string.Format(xmlText, "AlarmDefines", Enum.GetName(typeof(AlarmDefines), alarmBase.Info.Code)) +
                        string.Format(xmlText, "EAlarmKind", alarmBase.GetAlarmKind.ToString()) +
                        string.Format(xmlText, "WorningLevel", alarmBase.GetAlarmKind.ToString()) +
                        string.Format(xmlText, "CausedCommand", alarmBase.CausedCommand) +
                        string.Format(xmlText, "Title", alarmBase.Title) +
                        string.Format(xmlText, "Message", Environment.NewLine + alarmBase.ArengedMessage + Environment.NewLine) +
                        string.Format(xmlText, "Action", Environment.NewLine + alarmBase.ArengedAction + Environment.NewLine));
                }

                //システムプロファイルの採取

                //とりあえずフォルダ内にシステム過去情報ファイルが存在していたら削除する
                foreach (var item in Directory.EnumerateFileSystemEntries(vm.USER_WORK, $"*{vm.SYSTEM_INFOMATION_NAME}*", SearchOption.TopDirectoryOnly))
                {
                    // Removes earlier profile entries whose names contain SYSTEM_INFOMATION_NAME
                    // from the top level of the work folder, so only the newly made profile
                    // remains.
                    File.Delete(item);
                }
                // The returned UserName becomes part of every log file name built below.
                string fileName1 = CQ1SystemProfileMaker.MakeCQ1SystemProf(vm.USER_WORK, new List<PackContent>(), vm.SYSTEM_INFOMATION_NAME).UserName;

                //システムログデータ
                string filePattern = Provider.Current.SystemLogPrefix + "{0}_" + fileName1 + ".txt";

                // filePattern keeps a {0} slot for the date; here it is filled with the alarm's
                // date to name that day's log.
                vm.TargetLogName = string.Format(filePattern, alarmBase.Occurred.ToString(FrameWorkService.CV1000DateFormat.DateFormat));
                vm.TargetPathLog = Path.Combine(FolderUtil.GetSystemLog(), vm.TargetLogName);
                // The working copy uses ALARM_TEMPORARY in the date slot.
                vm.WorkSyslogPathFile = Path.Combine(vm.USER_WORK, vm.OUTPUTLOG_FILEPREFIX + string.Format(filePattern, vm.ALARM_TEMPORARY));

                // targetPath keeps {0} open so the previous and next day's log paths can be built
                // from it.
                string targetPath = Path.Combine(FolderUtil.GetSystemLog(), filePattern);

                // FileShare.ReadWrite lets the log be read while it is still being written; a
                // missing file throws and ends in the catch block.
                fs = new FileStream(vm.TargetPathLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // Case 1 applies when the day's log is longer than LOG_EXTRACT_BYTE. Otherwise, if
                // there is no next-day log, case 3 applies when a previous-day log exists and case
                // 2 when it does not; case 4 applies when a next-day log exists. For example, with
                // a limit of 100000, a 40000-byte log, a previous-day log and no next-day log give
                // case 3.
                int caseNumber;
                if (fs.Length > vm.LOG_EXTRACT_BYTE)
                {
                    caseNumber = 1;
                }
                else if (!File.Exists(string.Format(targetPath, alarmBase.Occurred.AddDays(1).ToString(FrameWorkService.CV1000DateFormat.DateFormat))))
                {
                    if (!File.Exists(string.Format(targetPath, alarmBase.Occurred.AddDays(-1).ToString(FrameWorkService.CV1000DateFormat.DateFormat))))
                    {
                        caseNumber = 2;
                    }
                    else
                    {
                        caseNumber = 3;
                    }
                }
                else
                {
                    caseNumber = 4;
                }
                switch (caseNumber)
                {
                    case 1:
                        FSCurrent = fs;
                        // Case 1 reads only the last LOG_EXTRACT_BYTE bytes, so reading can start
                        // in the middle of a line.
                        FSCurrent.Seek(-vm.LOG_EXTRACT_BYTE, SeekOrigin.End);
                        break;
                    case 2:
                        FSCurrent = fs;
                        break;
                    case 3:
                        // Case 3 reads the tail of the previous day's log, capped at
                        // LOG_EXTRACT_BYTE, followed by all of the day's log.
                        FSCurrent = new FileStream(string.Format(targetPath, alarmBase.Occurred.AddDays(-1).ToString(FrameWorkService.CV1000DateFormat.DateFormat)), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        if (FSCurrent.Length > vm.LOG_EXTRACT_BYTE)
                        {
                            FSCurrent.Seek(-vm.LOG_EXTRACT_BYTE, SeekOrigin.End);
                        }
                        FSOther = fs;
                        break;
                    case 4:
                        // Case 4 reads the whole day's log, followed by the start of the next
                        // day's log.
                        FSCurrent = fs;
                        FSOther = new FileStream(string.Format(targetPath, alarmBase.Occurred.AddDays(1).ToString(FrameWorkService.CV1000DateFormat.DateFormat)), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        break;
                    default:
                        return;
                }

                using (var writeFile = new StreamWriter(vm.WorkSyslogPathFile, false, Encoding.UTF8))
                {
                    using (TextReader textReader = new StreamReader(FSCurrent, Encoding.UTF8))
                    {
                        //抽出したログファイルの頭が不完全なので、1行跳ばす
                        textReader?.ReadLine();

                        string line;
                        while ((line = textReader?.ReadLine()) != null)
                        {
                            writeFile?.WriteLine(line);
                        }
                    }

                    if (null != FSOther)
                    {
                        using (TextReader textReader = new StreamReader(FSOther, Encoding.UTF8))
                        {
                            string line;

                            long bt = 0;
                            // The limit is checked before each line and counts UTF-8 bytes without
                            // line breaks. With a limit of 100, lines of 60 and 50 bytes are both
                            // copied, because the count is still 60 when the second line is
                            // tested.
                            while ((line = textReader?.ReadLine()) != null && bt <= vm.LOG_EXTRACT_BYTE)
                            {
                                writeFile?.WriteLine(line);
                                bt = bt + Encoding.UTF8.GetByteCount(line);
                            }
                        }
                    }
                }

                // The method runs on a pool thread, so the button is changed through the dialog's
                // dispatcher.
                md.Dispatcher.Invoke(() =>
                {
                    md.btnOutputLog.IsEnabled = true;
                });

                return;
            }
            catch (Exception e)
            {
                // Any failure is logged and not rethrown, and the output button is not enabled.
                Provider.Current.WriteLog(new HandledException()
                {
                    Information = $"Failed CreateOutput()",
                    InnerException = e
                });
            }
            finally
            {
                // logファイルretract
                if (null != FSCurrent)
                    FSCurrent.Close();

                if (null != FSOther)
                    FSOther.Close();

                // Also releases fs when it was opened but an exception came before the switch gave
                // it to FSCurrent or FSOther.
                fs?.Dispose();
            }
        }
    }
}
